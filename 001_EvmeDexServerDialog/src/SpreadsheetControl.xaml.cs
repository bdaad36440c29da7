using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog
{
	public partial class SpreadsheetControl : UserControl, IDialogItemNodeControl, INodeControl, IDisposable
	{
		// Some private static fields we'll use to cache some stuff.
		static ImageSource s_resourceEnabledBitmap = SpriteCache.GetImage("hd-rsrc", ImageState.Enabled);
		static ImageSource s_resourceDisabledBitmap = SpriteCache.GetImage("hd-rsrc", ImageState.Disabled);
		static ITextMetrics s_textMetrics = new TextBlockMetrics("SpreadsheetTextStyle");
		
		DialogItemNode _dialogItemNode; // a reference to the Spreadsheet (DialogItemNode in RepeatNode parent)
		RepeatNode _repeatNode; // a reference to the Spreadsheet's associated RepeatNode
		List<TextBlock> _columnHeaders; // tracks created headers
		List<ErrorStateChangeEventArgs>[] _spreadsheetErrors;
		string _resourceOptionName;
		bool _hasResource; // determines whether the resource button is shown
		bool _inUpdate; // prevents DataGrid events from causing race conditions...
		bool _ignoreNextKeyDown; // we need to ignore some keys...
		bool _isMouseOver;
		bool _hasFocus;
		Fader _resourceFade;
		Fader _clearAnswerFade;
		private Action<InterviewNode> _selectAction;

		// =====================================================
		// C O N S T R U C T O R  A N D
		// P U B L I C   M E M B E R   V A R I A B L E S
		// =====================================================

		/// <summary>
		/// Determines whether a dialog item is shown as a column of the spreadsheet.
		/// </summary>
		/// <param name="dialogItemNode"></param>
		private static bool IsSpreadsheetColumn(DialogItemNode dialogItemNode)
		{
			switch (dialogItemNode.DialogItem.Type)
			{
				case DialogItemType.TextVariable:
				case DialogItemType.NumberVariable:
				case DialogItemType.DateVariable:
				case DialogItemType.TrueFalseVariable:
				case DialogItemType.MultipleChoiceVariable:
				case DialogItemType.Dialog:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Gets the dialog item nodes of an iteration that are shown as spreadsheet columns.
		/// </summary>
		/// <param name="iterationNode"></param>
		public static IEnumerable<DialogItemNode> GetColumnItemNodes(IterationNode iterationNode)
		{
			return iterationNode.ItemNodes.Where(dialogItemNode => IsSpreadsheetColumn(dialogItemNode));
		}

		/// <summary>
		/// Constructor for the Spreadsheet control.
		/// </summary>
		/// <param name="spreadsheetDialogItemNode"></param>
		/// <param name="selectCallback"></param>
		public SpreadsheetControl(DialogItemNode spreadsheetDialogItemNode, Action<InterviewNode> selectCallback)
		{
			InitializeComponent();

			// Register these event handlers so that they're the first to get them
			LayoutRoot.MouseLeftButtonDown += LayoutRoot_MouseLeftButtonDown;
			_selectAction = selectCallback;

			// Initialize the member variables
			_dialogItemNode = spreadsheetDialogItemNode;
			_dialogItemNode.FocusEntering += _dialogItemNode_FocusEntering;
			_dialogItemNode.FocusLeaving += _dialogItemNode_FocusLeaving;

			// A resource on the dialog itself makes the resource button available whatever the
			// columns hold.
			if (_dialogItemNode.IsDialogOnParent && _dialogItemNode.Resource != null) _hasResource = true;

			// Get the RepeatNode form the DialogItemNode
			_repeatNode = _dialogItemNode.SpreadsheetNode;

			// Initialize the spreadsheet control
			object o = Application.Current.Resources["SpreadsheetRowHeight"];
			// The application resource is used only when it is at least 18; otherwise rows are 23
			// high.
			if (o != null && (double)o >= 18.0)
				Spreadsheet.RowHeight = (double)o;
			else
				Spreadsheet.RowHeight = 23.0;
			Spreadsheet.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
			Spreadsheet.BeginningEdit += Spreadsheet_BeginningEdit;
			Spreadsheet.PreparingCellForEdit += Spreadsheet_PreparingCellForEdit;

			// Register handlers for adding and removing rows.
			Spreadsheet.LoadingRow += Spreadsheet_LoadingRow;
			Spreadsheet.UnloadingRow += Spreadsheet_UnloadingRow;
			Spreadsheet.CurrentCellChanged += Spreadsheet_CurrentCellChanged;
			// Registered with handledEventsToo so keys the DataGrid already handled still arrive
			// here.
			Spreadsheet.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(Spreadheet_KeyDown), true);

			// Mouse-enter and Mouse-leave events help us determine whether or not to show the resource button
			MouseEnter += SpreadsheetControl_MouseEnter;
			MouseLeave += SpreadsheetControl_MouseLeave;

			// Now create columns for each DialogItemNode associated with the RepeatNode, depending on the question type
			IEnumerable<DialogItemNode> columnNodes = GetColumnItemNodes(_repeatNode.Children[0] as IterationNode);
			int colNum;
			foreach (DialogItemNode node in columnNodes)
			{
				VariableColumn column;
				switch (node.DialogItem.Type)
				{
					case DialogItemType.TextVariable: column = new TextVariableColumn(Spreadsheet.Columns.Count); break;
					case DialogItemType.NumberVariable: column = new NumberVariableColumn(Spreadsheet.Columns.Count); break;
					case DialogItemType.DateVariable: column = new DateVariableColumn(Spreadsheet.Columns.Count); break;
					case DialogItemType.TrueFalseVariable: column = new TrueFalseVariableColumn(Spreadsheet.Columns.Count, node.Parent.Dialog.GroupType); break;
					case DialogItemType.MultipleChoiceVariable: column = new MultipleChoiceVariableColumn(Spreadsheet.Columns.Count, node.DialogItem as MultipleChoiceVariable); break;
					case DialogItemType.Dialog: column = new ChildDialogColumn(Spreadsheet.Columns.Count, node.Parent.Dialog.GroupType); break;
					default: throw new Exception("Invalid spreadsheet column type.");
				}
				// The column index becomes the header content, which the header template binds to
				// its Tag for ColumnHeader_Loaded.
				colNum = Spreadsheet.Columns.Count;
				column.Header = colNum;
				Spreadsheet.Columns.Add(column);
				
				// This is used for showing the resource icon. We only need it if one of the node's items has a resource.
				if (node.Resource != null)
					_hasResource = true;
				else if (node.DialogItem.Type == DialogItemType.MultipleChoiceVariable)
				{
					// A multiple-choice column also counts when any one of its options has a
					// resource.
					if (node.GetOptions().FirstOrDefault(option => option.Resource != null) != null)
						_hasResource = true;
				}
			}

			// We'll use this ObservableCollection as the data source paired with the Spreadsheet DataGrid
			Spreadsheet.ItemsSource = new ObservableCollection<IterationRow>();

			// Set up fader objects
			_resourceFade = new Fader(ResourceImage);
			_clearAnswerFade = new Fader(ClearAnswerImage);

			// Set the button states appropriately
			UpdateResourceAndClearAnswerButtons();
			// Set after the button update; the setter still turns it on when the dialog has its
			// own resource.
			IsResourceEnabled = false;

			if (_repeatNode.Dialog.HideSpreadsheetButtons)
				ToolbarGrid.Visibility = Visibility.Collapsed;
			else
				UpdateSpreadsheetButtons();

			// Setup Tooltips
			ToolTipService.SetToolTip(ClearAnswerImage, _repeatNode.GetResourceString("hdmnuClearAns"));
			ToolTipService.SetToolTip(ResourceImage, _repeatNode.GetResourceButtonCaption());
			ToolTipService.SetToolTip(SelectCmd, _repeatNode.GetResourceString("ui_selectcaption"));
			ToolTipService.SetToolTip(EditRowCmd, _repeatNode.GetResourceString("uitt_ssbedit"));
			ToolTipService.SetToolTip(InsertRowCmd, _repeatNode.GetResourceString("uitt_ssbins"));
			ToolTipService.SetToolTip(DeleteRowCmd, _repeatNode.GetResourceString("uitt_ssbdel"));
			ToolTipService.SetToolTip(MoveRowUpCmd, _repeatNode.GetResourceString("hdmnuMoveRowUp"));
			ToolTipService.SetToolTip(MoveRowDownCmd, _repeatNode.GetResourceString("hdmnuMoveRowDn"));

			// Only show the select button if the dialog has a data source of a supported type
			DataSource dataSource = ((Engine.Dialog)DialogItemNode.DialogItem).DataSource;
			// Select is shown only for CurrentAnswerFile, AnswerFile and Custom data
			// sources.
			if (dataSource == null
				|| (dataSource.Type != DataSourceType.CurrentAnswerFile && dataSource.Type != DataSourceType.AnswerFile && dataSource.Type != DataSourceType.Custom))
			{
				SelectCmd.Visibility = SelectCmdSeparator.Visibility = Visibility.Collapsed;
			}
		}

		private void UpdateResourceButton()
		{
			if (_hasResource)
			{
				ResourceVisibility = Visibility.Visible;

				if (_dialogItemNode.ShowAllResourceButtons)
				{
					ResourceImage.Opacity = 1.0;
				}
				else
				{
					// Without ShowAllResourceButtons the button fades in only while the mouse is
					// over the control or it has focus.
					_resourceFade.Fade(_isMouseOver || _hasFocus);
				}
			}
			else
			{
				ResourceVisibility = Visibility.Collapsed;
			}
		}

		private void UpdateClearAnswerButton()
		{
			// Update the Clear Answer
			if (Spreadsheet.SelectedItem != null)
			{
				IterationRow iterRow = (IterationRow)Spreadsheet.SelectedItem;
				// Cells are indexed by the current column's display index, so display order must
				// match cell order.
				var editCell = iterRow.Cells[Spreadsheet.CurrentColumn.DisplayIndex];
				// A child-dialog cell uses the state of its button rather than the cell's enabled
				// state.
				if (editCell is ChildDialogCell cdCell ? cdCell.IsButtonEnabled : editCell.IsEnabled)
				{
					ClearAnswerVisibility = Visibility.Visible;
					_clearAnswerFade.Fade(_isMouseOver || _hasFocus);
				}
				else
				{
					ClearAnswerVisibility = Visibility.Collapsed;
				}
			}
		}

		private void UpdateResourceAndClearAnswerButtons()
		{
			UpdateResourceButton();
			UpdateClearAnswerButton();
		}

		private void SpreadsheetControl_MouseEnter(object sender, MouseEventArgs e)
		{
			_isMouseOver = true;
			UpdateResourceAndClearAnswerButtons();
		}

		private void SpreadsheetControl_MouseLeave(object sender, MouseEventArgs e)
		{
			_isMouseOver = false;
			UpdateResourceAndClearAnswerButtons();
		}


		// =====================================================
		// P U B L I C   M E T H O D S
		// =====================================================

		/// <summary>
		/// IDisposable 
		/// </summary>
		public void Dispose()
		{
			// This object will be cleaned up by the Dispose method.
			// Therefore, you should call GC.SupressFinalize to
			// take this object off the finalization queue
			// and prevent finalization code for this object
			// from executing a second time.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Tells the renderer if it needs to update the visual representation of the data in this Spreadsheet's DialogItemNode.
		/// </summary>
		/// <param name="forceUpdate"></param>
		public void Update(bool forceUpdate)
		{
			// Guards Spreadsheet_CurrentCellChanged so that rows being added or removed here do
			// not move the engine's current dialog item.
			_inUpdate = true;

			// Check if we need to update the header text or the column visibility
			if (forceUpdate || (_dialogItemNode.UpdateFlags & DialogUpdateFlags.Hidden) == DialogUpdateFlags.Hidden)
				Visibility = _dialogItemNode.Hidden ? Visibility.Collapsed : Visibility.Visible;
			if (forceUpdate || (_dialogItemNode.UpdateFlags & DialogUpdateFlags.Gray) == DialogUpdateFlags.Gray)
				IsEnabled = !_dialogItemNode.Gray;

			if (_columnHeaders != null
				&& (forceUpdate || (_repeatNode.DescendantUpdateflags & (DialogUpdateFlags.Hidden | DialogUpdateFlags.Gray)) != 0))
			{
				// Columns are matched to the first iteration's items by index, so column order
				// must follow GetColumnItemNodes.
				DialogItemNode[] columnNodes = GetColumnItemNodes(_repeatNode.Children[0] as IterationNode).ToArray();

				for (int i = 0; i < Spreadsheet.Columns.Count; i++)
				{
					DialogItemNode columnNode = columnNodes[i];

					if (forceUpdate || (columnNode.UpdateFlags & DialogUpdateFlags.Hidden) == DialogUpdateFlags.Hidden)
						Spreadsheet.Columns[i].Visibility = columnNode.Hidden ? Visibility.Collapsed : Visibility.Visible;
					if (forceUpdate || (columnNode.UpdateFlags & (DialogUpdateFlags.Gray | DialogUpdateFlags.Prompt)) != 0) {
						var textBlock = _columnHeaders[i];
						// A prompt of exactly "NONE" leaves the header text unchanged.
						if (String.CompareOrdinal(columnNode.Prompt, "NONE") != 0) {
							var promptSource = new PromptParserSource(columnNode);
							DialogControl.DotCodeParser.Parse(promptSource, new TextBlockFormatter(textBlock, textBlock.FontSize, Colors.Black, promptSource.Required), false);
							textBlock.Text = InterviewNode.TrimForUseAsTitle(textBlock.Text);
						}
						// Sizing happens only on a forced update and only for columns whose width
						// is not already absolute, so a width set here is never recomputed.
						if (forceUpdate && !Spreadsheet.Columns[i].Width.IsAbsolute) {
							double fixedCharWidth=0.0;
							if (columnNode.DialogItem is Variable vble)
							{
								if (vble.ColumnWidth == ColumnWidth.AtLeast)
									fixedCharWidth = vble.ColumnWidthValue;
								else
									switch (columnNode.DialogItem.Type) {
										case DialogItemType.TextVariable:
											fixedCharWidth=24.0; break;
										case DialogItemType.NumberVariable:
											fixedCharWidth=12.0; break;
										case DialogItemType.DateVariable:
											fixedCharWidth=10.0; break;
										case DialogItemType.MultipleChoiceVariable:
											fixedCharWidth=16.0; break;
										// We let everything else default to natural width.
										default: break;
									}
							}
							// Width is the larger of the header text plus 22 and the character
							// count times QuixelFactor plus 12. Example: a Number column with
							// factor 7 gets at least 12 * 7 + 12 = 96.
							Spreadsheet.Columns[i].Width = new DataGridLength(Math.Max(textBlock.Margin.Left + textBlock.Padding.Left + textBlock.ActualWidth + textBlock.Padding.Right + textBlock.Margin.Right + 22, fixedCharWidth * s_textMetrics.QuixelFactor + 12));
						}
					}
				}
			}

			if (forceUpdate || (_repeatNode.DescendantUpdateflags & (DialogUpdateFlags.ChildCount | DialogUpdateFlags.RepeatAnswer)) != 0)
			{
				// Update the iterations.
				ObservableCollection<IterationRow> data = Spreadsheet.ItemsSource as ObservableCollection<IterationRow>;
				int prevRowCount = data.Count;

				int i = 0;
				for (; i < _repeatNode.Children.Count; i++)
				{
					IterationNode node = _repeatNode.Children[i] as IterationNode;
					IterationRow iterationRow = null;

					// Update the iteration row if it wasn't newly added.
					if ((node.UpdateFlags & DialogUpdateFlags.NewlyAdded) != DialogUpdateFlags.NewlyAdded) // Was not newly added
					{
						int j = i;
						// Scan forward from row i for the row holding this node's ID; rows in
						// between belong to iterations no longer at this position.
						for (; j < data.Count && data[j].IterationNode.ID != node.ID; j++) { }
						if (j < data.Count) // Row is present.
						{
							// Always remove at index i, since each removal shifts the next stale
							// row down into i; after the loop the found row sits at i.
							for (int k = i; k < j; k++) // Delete any rows between where it was and where we found it now.
								RemoveIteration(i);

							iterationRow = data[i];
							iterationRow.RowNumber = i + 1;
							iterationRow.Update(false);
						}
					}

					if (iterationRow is null) // Insert an iteration row
					{
						iterationRow = new IterationRow(Spreadsheet, node);
						iterationRow.RowNumber = i + 1;
						iterationRow.ErrorStateChanged += iterationRow_ErrorStateChanged;
						iterationRow.CellEditStarted += iterationRow_CellEditStarted;
						iterationRow.CellEditEnded += iterationRow_CellEditEnded;
						iterationRow.OptionSelected += iterationRow_OptionSelected;
						iterationRow.NavigateToChild += iterationRow_NavigateToChild;
						data.Insert(i, iterationRow);
					}
				}

				// Delete extraneous data
				while (i < data.Count)
					RemoveIteration(i);

				// Specify height of data grid.
				if (_columnHeaders != null && (forceUpdate || data.Count != prevRowCount)) // not forceUpdate => headers and rows are already there
				{
					DialogItemNode[] columnNodes = GetColumnItemNodes(_repeatNode.Children[0] as IterationNode).ToArray();

					double columnHeaderHeight = 0;
					for (i = 0; i < Spreadsheet.Columns.Count; i++)
						if (!columnNodes[i].Hidden)
							columnHeaderHeight = Math.Max(_columnHeaders[i].ActualHeight, columnHeaderHeight);
					// Rows beyond MaxSpreadsheetRows are reached by scrolling, so the height only
					// covers that many rows.
					int realRowCount = Math.Min(data.Count, (_dialogItemNode.DialogItem as Engine.Dialog).MaxSpreadsheetRows);
					double horzScrollBarHeight = Spreadsheet.HorizontalScrollBar.Visibility == Visibility.Visible ? Spreadsheet.HorizontalScrollBar.Height : 0;
					// Example: header 20, row height 23 and 3 rows, scrollbar 17, no margins,
					// border or padding give 8 + 20 + 69 + 17 = 114.
					Spreadsheet.Height = 
						8 + columnHeaderHeight + Math.Ceiling(Spreadsheet.RowHeight) * realRowCount + horzScrollBarHeight
						+ Spreadsheet.Margin.Top + Spreadsheet.BorderThickness.Top + Spreadsheet.Padding.Top
						+ Spreadsheet.Padding.Bottom + Spreadsheet.BorderThickness.Bottom + Spreadsheet.Margin.Bottom;
				}
			}

			// The flag is only cleared here, so an exception partway through leaves it set.
			_inUpdate = false;
		}

		// =====================================================
		// E V E N T S
		// =====================================================

		public event EventHandler<KeyEventArgs> NavigationKeyPress;

		private void FireNavigationKeyPress(KeyEventArgs e)
		{
			if (NavigationKeyPress != null)
				NavigationKeyPress(this, e);
		}

		public event EventHandler<ResourceUpdateEventArgs> ResourceUpdate;

		protected void FireResourceUpdate(DialogItemNode dialogItemNode, string resourceOptionName)
		{
			if (ResourceUpdate != null)
				ResourceUpdate(this, new ResourceUpdateEventArgs(dialogItemNode, resourceOptionName));
		}

		// =====================================================
		// P R O P E R T I E S
		// =====================================================

		public DialogItemNode DialogItemNode
		{
			get { return _dialogItemNode; }
		}

		// =====================================================
		// P R O T E C T E D   M E T H O D S
		// =====================================================

		/// <summary>
		/// Dispose(bool disposing) executes in two distinct scenarios.
		/// If disposing equals true, the method has been called directly
		/// or indirectly by a user's code. Managed and unmanaged resources
		/// can be disposed.
		/// If disposing equals false, the method has been called by the
		/// runtime from inside the finalizer and you should not reference
		/// other objects. Only unmanaged resources can be disposed.
		/// </summary>
		/// <param name="disposing"></param>
		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// -- Managed Resources
				_dialogItemNode.FocusEntering -= _dialogItemNode_FocusEntering;
				_dialogItemNode.FocusLeaving -= _dialogItemNode_FocusLeaving;

				// Remove Iterations from Datagrid
				_inUpdate = true;
				// Removes every row through RemoveIteration so each row's handlers and errors are
				// released as well.
				ObservableCollection<IterationRow> data = Spreadsheet.ItemsSource as ObservableCollection<IterationRow>;
				while (data.Count > 0)
					RemoveIteration(0);
				_inUpdate = false;
			}
		}

		// ======================================
		// P R I V A T E   M E T H O D S

		/// <summary>
		/// Event handler when a new textblock has been rendered by data grid one time
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void ColumnHeader_Loaded(object sender, RoutedEventArgs e)
		{
			TextBlock textBlock = sender as TextBlock;

			if (textBlock.Tag != null)
			{
				if (_columnHeaders == null)
					_columnHeaders = new List<TextBlock>();

				// The header Tag is the column index assigned as Header in the constructor.
				int columnIndex = (int)textBlock.Tag;
				// Headers can load out of order; an index past the end is appended, otherwise it
				// is inserted at its index.
				if (columnIndex > _columnHeaders.Count)
					_columnHeaders.Add(textBlock);
				else
					_columnHeaders.Insert(columnIndex, textBlock);

				// The first forced update waits until every header exists, because Update indexes
				// _columnHeaders by column.
				if (_columnHeaders.Count == Spreadsheet.Columns.Count)
				{
					// All the columns have been loaded
					Update(true);
				}
			}
		}


		/// <summary>
		/// Removes an iteration at the given row.
		/// </summary>
		/// <param name="childIndex"></param>
		private void RemoveIteration(int childIndex)
		{
			ObservableCollection<IterationRow> data = Spreadsheet.ItemsSource as ObservableCollection<IterationRow>;

			// Handlers are detached and errors discarded before Dispose and RemoveAt so the row
			// raises nothing into this control while it is being removed.
			IterationRow iterationRow = data[childIndex];
			iterationRow.ErrorStateChanged -= iterationRow_ErrorStateChanged;
			iterationRow.CellEditStarted -= iterationRow_CellEditStarted;
			iterationRow.CellEditEnded -= iterationRow_CellEditEnded;
			iterationRow.OptionSelected -= iterationRow_OptionSelected;
			iterationRow.NavigateToChild -= iterationRow_NavigateToChild;

			// Remove iteration errors
			DiscardRowErrors(iterationRow);

			iterationRow.Dispose();
			data.RemoveAt(childIndex);
		}

		private void InsertError(ErrorStateChangeEventArgs e)
		{
			// Create error control with message and image
			ValidationErrorControl validationErrorControl = new ValidationErrorControl();
			validationErrorControl.Tag = e;
			validationErrorControl.Message.Text = e.Message;
			validationErrorControl.Margin = new Thickness(0, 5, 0, 0);
			ToolTipService.SetToolTip(validationErrorControl.Image, _repeatNode.GetResourceString("ui_err"));

			// Add a row definition and add the error to the grid
			validationErrorControl.SetValue(Grid.RowProperty, ValidationErrorGrid.RowDefinitions.Count);
			ValidationErrorGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
			ValidationErrorGrid.Children.Add(validationErrorControl);
		}

		/// <summary>
		/// Removes an error message from the errors grid at the bottom of the Spreadsheet.
		/// </summary>
		/// <param name="validationErrorControl"></param>
		private void RemoveError(ValidationErrorControl validationErrorControl)
		{
			// Remove the error message from the validation error panel
			int index = ValidationErrorGrid.Children.IndexOf(validationErrorControl);
			ValidationErrorGrid.Children.RemoveAt(index);
			ValidationErrorGrid.RowDefinitions.RemoveAt(index);

			// All the message need to be updated to reflect the new correct row
			for (; index < ValidationErrorGrid.Children.Count; index++)
				((ValidationErrorControl)ValidationErrorGrid.Children[index]).SetValue(Grid.RowProperty, index);

			// Check which column this error was on and whether there are
			// more errors from this column to be displayed. If so display the first one.
			int column = (validationErrorControl.Tag as ErrorStateChangeEventArgs).Column;
			List<ErrorStateChangeEventArgs> errors = _spreadsheetErrors[column];
			if (errors.Count > 0)
			{
				InsertError(errors[0]);
				return;
			}
		}

		/// <summary>
		/// Event handler to the ErrorStateChange event thrown from the VariableCell class.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void iterationRow_ErrorStateChanged(object sender, ErrorStateChangeEventArgs e)
		{
			// Created lazily with one slot per column; each slot's list is created on the first
			// error for that column.
			if (_spreadsheetErrors == null)
				_spreadsheetErrors = new List<ErrorStateChangeEventArgs>[Spreadsheet.Columns.Count];

			// Check for the existence of an error queue for the column...
			List<ErrorStateChangeEventArgs> errors = _spreadsheetErrors[e.Column];
			if (errors == null)
			{
				// If not, create it.
				errors = new List<ErrorStateChangeEventArgs>();
				_spreadsheetErrors[e.Column] = errors;
			}

			// Is the changed data Iteration an error?
			if (e.IsError)
			{
				errors.Add(e);

				// Is someone currently showing the error?
				if (errors.Count == 1)
					InsertError(e);

			}
			else // Cell was removed from the error state...
			{
				// Relies on ErrorStateChangeEventArgs equality to find the matching queued error
				// and the control showing it.
				errors.Remove(e);

				// See if this cell is being displayed in the errors
				ValidationErrorControl validationErrorControl = ValidationErrorGrid.Children.Cast<ValidationErrorControl>().FirstOrDefault(control => (control.Tag as ErrorStateChangeEventArgs).Equals(e));

				// Found error being displayed, remove it
				if (validationErrorControl != null)
					RemoveError(validationErrorControl);
			}
		}

		/// <summary>
		/// Call this method when deleting rows to cleanup the errors stored for each column.  THIS OPERATION WILL BE SLOW
		/// </summary>
		/// <param name="iterationRow"></param>
		private void DiscardRowErrors(IterationRow iterationRow)
		{
			if (_spreadsheetErrors != null)
			{
				// Find spreadsheetErrors iteration rows to be deleted
				int iterationId = iterationRow.IterationNode.IterationId;
				for (int column = 0; column < _spreadsheetErrors.Length; column++)
				{
					if (_spreadsheetErrors[column] != null)
					{
						List<ErrorStateChangeEventArgs> errors = _spreadsheetErrors[column];
						// Index advances only when nothing is removed, so consecutive matches are
						// all removed.
						for (var i = 0; i < errors.Count;)
						{
							if (errors[i].IterationId == iterationId)
								errors.RemoveAt(i);
							else i++;
						}
					}
				}

				// Now find error messages to be removed
				ValidationErrorControl[] invalidErrors = ValidationErrorGrid.Children.Cast<ValidationErrorControl>().Where(control => (control.Tag as ErrorStateChangeEventArgs).IterationId == iterationId).ToArray();

				// Remove each error one by one
				foreach (ValidationErrorControl error in invalidErrors)
					RemoveError(error);
			}
		}

		/// <summary>
		/// This method is fired when the datagrid changes focus.  It will update the dialogitem with the
		/// new focus so the engine will update correctly.
		/// </summary>
		/// <param name="e"></param>
		private void Spreadsheet_CurrentCellChanged(object sender, EventArgs e)
		{
			if (!_inUpdate && Spreadsheet.SelectedItem != null)
				(Spreadsheet.SelectedItem as IterationRow).SetCurrentDialogItem(Spreadsheet.CurrentColumn.DisplayIndex);
		}


		/// <summary>
		/// Fired when each cell in each row is about to edit the cell. Cancels the edit
		/// when the cell is not enabled.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Spreadsheet_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
		{
			IterationRow iterationRow = (IterationRow)((FrameworkElement)e.Row).DataContext;
			if (!iterationRow.Cells[e.Column.DisplayIndex].IsEnabled)
				e.Cancel = true;
		}

		private void Spreadsheet_PreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
		{
		   // I just call this for readability.  This officially fires when the cell has finished
		   // rendering the default edit control.  DataGridTextColumn does not have anything to do
		   // let alone call this method is only called from DataGridBoundColumn (which makes sense).
			(e.Row.DataContext as IterationRow).BeginCellEdit(e.Column.DisplayIndex, e.EditingElement);
		}

		/// <summary>
		/// Since we cannot render row headers from the XAML template, we must
		/// render then in the code behind of the SpreadsheetControl.  It simply
		/// binds the header text to the DataContext of the row (the IterationRow object).
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Spreadsheet_LoadingRow(object sender, DataGridRowEventArgs e)
		{
			TraceHelper.WriteLine("LoadingRow");
			IterationRow data = e.Row.DataContext as IterationRow;
			e.Row.Header = data;
			e.Row.KeyDown += Row_KeyDown;
		}

		/// <summary>
		/// Simply for clean up.  Also helps avoid memory leaks.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Spreadsheet_UnloadingRow(object sender, DataGridRowEventArgs e)
		{
			e.Row.KeyDown -= Row_KeyDown;
		}

		private void LayoutRoot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			e.Handled = true;
		}

		private void Spreadheet_KeyDown(object sender, KeyEventArgs e)
		{
			// Row_KeyDown has already handled this key, so the bubbled copy is skipped once to
			// avoid running the action twice.
			if (_ignoreNextKeyDown)
			{
				_ignoreNextKeyDown = false;
				return;
			}
			// We need to do this for some keys that wouldn't normally get handled
			if (e.Key == Key.PageUp || e.Key == Key.PageDown || e.Key == Key.Home ||
				 e.Key == Key.End)
			{
				FireNavigationKeyPress(e);
			}
			// Handle spreadsheet commands
			else if (e.Key == Key.Enter || e.Key == Key.Insert || e.Key == Key.Delete)
				OnSpreadsheetKeyPress(e);
			else if (e.Key == Key.Down)
			{
				// Moving down while editing the last row: save the answer and end the edit,
				// and if a new row was added, continue in the same column of that row.
				ObservableCollection<IterationRow> itemsSource = this.Spreadsheet.ItemsSource as ObservableCollection<IterationRow>;
				IterationRow iterationRow = this.Spreadsheet.SelectedItem as IterationRow;
				// Only applies when the last row is selected and one of its cells is being edited.
				if (iterationRow != null && object.ReferenceEquals(iterationRow, itemsSource.Last()) &&
					 iterationRow.EditColumnNumber >= 0)
				{
					int col = iterationRow.EditColumnNumber;
					int row = iterationRow.RowNumber;

					VariableCell cell = iterationRow.Cells[col];
					if (cell is TextVariableCell || cell is NumberVariableCell ||
						 cell is DateVariableCell)
					{
						// Save whatever the user was editing
						cell.SaveAnswer();
						// The edit ends only if saving produced an answer, which may add a new
						// last row.
						if (cell.DialogItemNode.IsAnswered)
						{
							iterationRow.EndCellEdit();

							// Deferred so the new row exists first; it moves on only when exactly
							// one row was added after the edited one.
							Dispatcher.BeginInvoke(new Action(() =>
							{
								if (itemsSource.Count == row + 1)
								{
									iterationRow = itemsSource.Last();
									iterationRow.SetCurrentCell(col, true, null);
								}
							}));
						}
					}
				}
			}
		}

		private void Row_KeyDown(object sender, KeyEventArgs e)
		{
			// We need to do this for some keys that wouldn't normally get handled
			if (e.Key == Key.Tab || e.Key == Key.PageUp || e.Key == Key.PageDown || e.Key == Key.Home ||
				 e.Key == Key.End)
			{
				FireNavigationKeyPress(e);
				_ignoreNextKeyDown = true;
			}
			else if (e.Key == Key.Enter || e.Key == Key.Insert || e.Key == Key.Delete)
			{
				OnSpreadsheetKeyPress(e);
				_ignoreNextKeyDown = true;
			}
		}

		/// <summary>
		/// Called when a key that deals with spreadsheets is pressed.
		/// </summary>
		/// <param name="e"></param>
		private void OnSpreadsheetKeyPress(KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Enter:
					if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
					{
						// Might need to open a child dialog here
						ExecuteCommand(Command.EditIteration);
						e.Handled = true;
					}
					else if (Keyboard.Modifiers == ModifierKeys.None)
						e.Handled = true;
					break;
				case Key.Insert:
					if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
					{
						ExecuteCommand(Command.InsertIteration);
						e.Handled = true;
					}
					break;
				case Key.Delete:
					if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
					{
						ExecuteCommand(Command.DeleteIteration);
						e.Handled = true;
					}
					break;
				default: break;
			}
		}

		private void TopFocusCatcher_GotFocus(object sender, RoutedEventArgs e)
		{
			ObservableCollection<IterationRow> itemsSource = this.Spreadsheet.ItemsSource as ObservableCollection<IterationRow>;
			if (itemsSource != null && itemsSource.Count > 0)
			{
				IterationRow iterationRow = itemsSource[0];
				if (iterationRow.Cells.Count > 0)
				{
					// A child-dialog cell in the first column is entered with the option name
					// "$00GROUPED".
					string optionName = iterationRow.Cells[0].DialogItemNode.DialogItem.Type == DialogItemType.Dialog
						? "$00GROUPED"
						: null;
					// Deferred until the focus change that raised this event is done.
					this.Dispatcher.BeginInvoke(new Action(() => iterationRow.SetCurrentCell(0, true, optionName)));
				}
			}
		}

		private void BottonFocusCatcher_GotFocus(object sender, RoutedEventArgs e)
		{
			ObservableCollection<IterationRow> itemsSource = this.Spreadsheet.ItemsSource as ObservableCollection<IterationRow>;
			if (itemsSource != null && itemsSource.Count > 0)
				this.Dispatcher.BeginInvoke(new Action(() => { if (itemsSource.Count > 0) itemsSource[itemsSource.Count - 1].SetCurrentCell(Spreadsheet.Columns.Count - 1, true, null); }));
		}

		private void _dialogItemNode_FocusEntering(object sender, MoveFocusEventArgs e)
		{
			if (!_repeatNode.Dialog.HideSpreadsheetButtons)
				ToolbarGrid.Visibility = Visibility.Visible;

			_hasFocus = true;
			UpdateResourceAndClearAnswerButtons();
		}

		private void _dialogItemNode_FocusLeaving(object sender, EventArgs e)
		{
			// The toolbar is always hidden on leaving focus, and shown on entering only if
			// spreadsheet buttons are not hidden.
			ToolbarGrid.Visibility = Visibility.Collapsed;
			_hasFocus = false;
			UpdateResourceAndClearAnswerButtons();
		}

		bool IsCommandEnabled(Command command)
		{
			// Without a selected row every command is disabled.
			if (Spreadsheet.SelectedItem == null)
				return false;
			return CommandHandler.IsRepeatCommandEnabled(command, _repeatNode, (Spreadsheet.SelectedItem as IterationRow).IterationNode.IterationNumber);
		}

		private void ExecuteCommand(Command command)
		{
			if (IsCommandEnabled(command))
			{
				IterationNode currIterationNode = (Spreadsheet.SelectedItem as IterationRow).IterationNode;
				if (command == Command.SelectFromAnswerSource)
					_selectAction(currIterationNode);
				else
					CommandHandler.ExecuteRepeatCommand(command, _repeatNode, currIterationNode.IterationNumber);
				// Normally, executing a command that minpulates the iterations (Insert/Delete/MoveUp/MoveDown)
				// will advance the focus outside the spreadsheet. However, these commands DO NOT cause that to
				// happen if the repeat node is inside a conditional or recode text area, so we force the focus
				// to leave the spreadsheet.
				if (command != Command.EditIteration)
					_repeatNode.AdvanceFocus(false, FocusDirection.Forward);
			}
		}

		// Sets the resource option name and updates the resource button
		private void SetResourceOptionName(IterationRow iterationRow, string resourceOptionName)
		{
			// Resource Stuff
			if (_hasResource)
			{
				// Assumes a cell is being edited; EditColumnNumber must be valid here.
				DialogItemNode node = iterationRow.Cells[iterationRow.EditColumnNumber].DialogItemNode;

				Option option;
				bool fireResourceEvent;
				if (!string.IsNullOrEmpty(resourceOptionName))
					option = node.GetOptions().FirstOrDefault(o => o.Name == resourceOptionName && o.Resource != null);
				else option = null;
				if (option != null)
				{
					_resourceOptionName = resourceOptionName;
					fireResourceEvent = true;
				}
				else
				{
					_resourceOptionName = null;
					fireResourceEvent = false;
				}

				// If the selected option doesn't have a resource or if the option was blank, check the dialog item
				if (!fireResourceEvent && node.Resource != null)
					fireResourceEvent = true;

				IsResourceEnabled = fireResourceEvent;

				FireResourceUpdate(node, _resourceOptionName);
			}
		}

		private void UpdateSpreadsheetButtons()
		{
			(EditRowCmd.Child as Image).Source = CommandHandler.GetRepeatCommandImage(Command.EditIteration, IsCommandEnabled(Command.EditIteration));
			(SelectCmd.Child as Image).Source = CommandHandler.GetRepeatCommandImage(Command.SelectFromAnswerSource, IsCommandEnabled(Command.SelectFromAnswerSource));
			(InsertRowCmd.Child as Image).Source = CommandHandler.GetRepeatCommandImage(Command.InsertIteration, IsCommandEnabled(Command.InsertIteration));
			(DeleteRowCmd.Child as Image).Source = CommandHandler.GetRepeatCommandImage(Command.DeleteIteration, IsCommandEnabled(Command.DeleteIteration));
			(MoveRowUpCmd.Child as Image).Source = CommandHandler.GetRepeatCommandImage(Command.MoveIterationUp, IsCommandEnabled(Command.MoveIterationUp));
			(MoveRowDownCmd.Child as Image).Source = CommandHandler.GetRepeatCommandImage(Command.MoveIterationDown, IsCommandEnabled(Command.MoveIterationDown));
		}

		/// <summary>
		/// Updates the spreadsheet buttons and the resource button when a cell starts editing.
		/// </summary>
		private void iterationRow_CellEditStarted(object sender, EventArgs e)
		{
			UpdateSpreadsheetButtons();

			if (_hasResource)
			{
				IterationRow iterationRow = (IterationRow)sender;
				if (iterationRow.EditColumnNumber >= 0)
				{
					VariableCell variableCell = iterationRow.Cells[iterationRow.EditColumnNumber];
					DialogItemNode node = variableCell.DialogItemNode;

					// Do these two tasks for multiple choices...
					if (node.DialogItem.Type == DialogItemType.MultipleChoiceVariable)
					{
						// Get the proper ResourceOptionName...
						Control control = iterationRow.EditControl;
						// Multiple-choice cells use either an editable combo box or a plain combo
						// box, and the selected option name is read from whichever one is present.
						if (control is MultChoiceEditableComboBoxControl mcecb)
							SetResourceOptionName(iterationRow, mcecb.SelectedOption != null ? mcecb.SelectedOption.Name : null);
						else
						{
							MultChoiceComboBox mccb = control as MultChoiceComboBox;
							SetResourceOptionName(iterationRow, mccb.SelectedItem != null ? (mccb.SelectedItem as OptionPrompt).Name : null);
						}
					}
					else
					{
						IsResourceEnabled = node.Resource != null;
						_resourceOptionName = null;
						FireResourceUpdate(node, null);
					}
				}
			}
		}

		private void iterationRow_OptionSelected(object sender, OptionSelectedEventArgs e)
		{
			SetResourceOptionName(sender as IterationRow, e.OptionName);
		}

		private void iterationRow_NavigateToChild(object sender, NavigateToChildEventArgs e)
		{
			// Determine if we're navigating into a Yes/No dialog
			DialogItemNode node = e.ChildDialogCell.DialogItemNode;
			// Entering a child of a grouped true/false dialog also sets that cell's answer to
			// true.
			if (node.Parent.Dialog.GroupType != TrueFalseGroupType.None)
				e.ChildDialogCell.Answer = true;

			// Find the child node that corresponds to the link just clicked
			InterviewNode childNode = node.Parent.Children[(node.DialogItem as Engine.Dialog).Name, node.Parent.TemplateOfOrigin];

			// Navigate to the interview node, which will expand it as necessary.
			// Doesn't do anything if it's already displayed.
			if (childNode != null)
				childNode.NavigateTo(true, "", delegate(bool proceed, string message)
				{
					if (!proceed)
						Engine.Engine.Alert(message);
				});
		}

		private void iterationRow_CellEditEnded(object sender, EventArgs e)
		{
			IsResourceEnabled = false;
		}

		#region Spreadsheet UI Events

		private void Border_MouseEnter(object sender, MouseEventArgs e)
		{
			Border border = sender as Border;
			// The Border Tag must be a Command name; the parse ignores case.
			Command command = (Command)Enum.Parse(typeof(Command), border.Tag as string, true);
			if (IsCommandEnabled(command))
			{
				// Hover highlight is shown only for enabled commands.
				border.BorderBrush = new SolidColorBrush(Color.FromArgb(255, 69, 214, 250));
				border.Background = new SolidColorBrush(Color.FromArgb(255, 186, 221, 233));
			}
		}

		private void Border_MouseLeave(object sender, MouseEventArgs e)
		{
			Border border = sender as Border;
			border.BorderBrush = new SolidColorBrush(Colors.Transparent);
			border.Background = new SolidColorBrush(Colors.Transparent);
		}

		private void Border_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			Command command = (Command)Enum.Parse(typeof(Command), (sender as Border).Tag as string, true);
			ExecuteCommand(command);
			e.Handled = true;
		}

		#endregion Spreadsheet UI Events

		#region Cell Edit UI Events and Helper Methods

		// Gets/sets whether or not Clear Answer button is visible.
		private Visibility ClearAnswerVisibility
		{
			get { return ClearAnswerImage.Visibility; }
			set
			{
				// The click handler is attached only on a change to visible and detached on a
				// change away, so it is never attached twice.
				if (ClearAnswerImage.Visibility != value)
				{
					if (value == Visibility.Visible)
					{
						ClearAnswerImage.Visibility = Visibility.Visible;
						ClearAnswerImage.MouseLeftButtonUp += ClearAnswerImage_MouseLeftButtonUp;
					}
					else
					{
						ClearAnswerImage.Visibility = Visibility.Collapsed;
						ClearAnswerImage.MouseLeftButtonUp -= ClearAnswerImage_MouseLeftButtonUp;
					}
					ClearAnswerImage.Visibility = value;
				}
			}
		}

		private void ClearAnswerImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			IterationRow iterationRow = Spreadsheet.SelectedItem as IterationRow;
			if (iterationRow == null || iterationRow.EditColumnNumber < 0)
				return;

			DialogItemNode node = iterationRow.Cells[iterationRow.EditColumnNumber].DialogItemNode;

			// Clear the answer
			node.ClearAnswer();

			if (node.DialogItem.Type == DialogItemType.MultipleChoiceVariable)
			{
				// Deselect the selected item
				MultipleChoiceVariable varx = node.DialogItem as MultipleChoiceVariable;
				// A single-select list that allows other answers uses the editable combo box;
				// every other kind uses the plain combo box.
				if (!varx.MultipleSelect && varx.OtherAllowed)
				{
					MultChoiceEditableComboBoxControl combobox = iterationRow.EditControl as MultChoiceEditableComboBoxControl;
					combobox.Text = null;
				}
				else
				{
					MultChoiceComboBox combobox = iterationRow.EditControl as MultChoiceComboBox;
					combobox.SelectedItem = null;
				}
			}
			e.Handled = true;
		}

		// Gets/sets resource button visibility.
		protected Visibility ResourceVisibility
		{
			get { return ResourceImage.Visibility; }
			set { ResourceImage.Visibility = value; }
		}

		protected bool IsResourceEnabled
		{
			get { return ResourceImage.Source == s_resourceEnabledBitmap; }
			set
			{
				// When the dialog on the parent has its own resource, the button stays enabled
				// whatever value is given.
				bool resourceEnabled = _dialogItemNode.IsDialogOnParent && _dialogItemNode.Resource != null ? true : value;

				// The click handler is tied to the bitmap swap, so it is attached exactly once
				// while enabled.
				if (resourceEnabled && ResourceImage.Source != s_resourceEnabledBitmap)
				{
					ResourceImage.Source = s_resourceEnabledBitmap;
					ResourceImage.MouseLeftButtonUp += ResourceImage_MouseLeftButtonUp;
				}
				else if (!resourceEnabled && ResourceImage.Source != s_resourceDisabledBitmap)
				{
					ResourceImage.Source = s_resourceDisabledBitmap;
					ResourceImage.MouseLeftButtonUp -= ResourceImage_MouseLeftButtonUp;
				}
			}
		}

		// Displays the resource HTML
		private void ResourceImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			string resourceText = null;
			string resourceCaption = string.Empty;
			IterationRow iterationRow = Spreadsheet.SelectedItem as IterationRow;
			if (iterationRow != null && iterationRow.EditColumnNumber >= 0)
			{
				DialogItemNode node = iterationRow.Cells[iterationRow.EditColumnNumber].DialogItemNode;
				if (node.Resource != null || _resourceOptionName != null)
				{
					resourceText = DialogControl.GetResourceText(node, _resourceOptionName, false);
					resourceCaption = node.Parent.GetResourceButtonCaption();
				}
			}

			// Falls back to the dialog's own resource when the cell has no resource text.
			if (string.IsNullOrEmpty(resourceText) && _dialogItemNode.Resource != null)
			{
				resourceText = DialogControl.GetResourceText(_dialogItemNode, null, false);
				resourceCaption = _dialogItemNode.Parent.GetResourceButtonCaption();
			}

			if (!string.IsNullOrEmpty(resourceText))
				DialogControl.DisplayResourceWindow(resourceText, resourceCaption);
		}

		#endregion Cell Edit UI Events and Helper Methods

	}
}
