using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog {
	//---------------------------------------------------------------------------------------
	// IterationRow class
	//---------------------------------------------------------------------------------------

	/// <summary>A <c>IterationRow</c> represents a single row in the <c>Spreadsheet</c>.</summary>
	public class IterationRow : INotifyPropertyChanged, IDisposable {
		//-----------------------------------------------------------------------------------
		// IterationRow Fields
		//-----------------------------------------------------------------------------------

		#region IterationRow Fields

		private bool _inSettingCell;

		/// <summary>
		/// Set for the span of SetCurrentCell so that focus events it triggers cannot re-enter
		/// SetCurrentCell or SetCurrentDialogItem for the same row.
		/// </summary>
		private Spreadsheet _spreadsheet;
		private IterationNode _iterationNode;
		private ReadOnlyCollection<VariableCell> _cells;
		/// <summary>
		/// Index into _cells of the cell being edited, or -1 when no edit is open; EditControl,
		/// AnswerSync and AnswerReformatted do nothing while it is -1.
		/// </summary>
		private int _editColumnNumber;
		/// <summary>
		/// Option name handed to the next BeginCellEdit; that call consumes it and resets it to
		/// null, so it applies to one edit only.
		/// </summary>
		private string _editOptionName;
		private int _rowNumber;
		#endregion

		#region IterationRow Constructors

		//-----------------------------------------------------------------------------------
		// IterationRow Constructors
		//-----------------------------------------------------------------------------------

		/// <summary>Constructor.</summary>
		/// <param name="spreadsheet">The spreadsheet the row belongs to</param>
		/// <param name="iterationNode">The iteration node this row represents</param>
		public IterationRow(Spreadsheet spreadsheet, IterationNode iterationNode) {
			System.Collections.Generic.List<VariableCell> cells;
			VariableCell cell;
			MultipleChoiceVariableCell mcvc;
			ChildDialogCell cdc;

			_spreadsheet = spreadsheet;
			_iterationNode = iterationNode;
			cells = new System.Collections.Generic.List<VariableCell>();
			// Add VariableCells
			foreach (DialogItemNode dialogItemNode in SpreadsheetControl.GetColumnItemNodes(_iterationNode)) {
				// Every handler attached here is detached in Dispose(bool); a handler added here
				// without a matching removal there keeps this row alive through the node.
				dialogItemNode.FocusEntering += dialogItemNode_FocusEntering;
				dialogItemNode.FocusLeaving += dialogItemNode_FocusLeaving;
				dialogItemNode.AnswerSync += dialogItemNode_AnswerSync;
				dialogItemNode.ChangeErrorState += dialogItemNode_ChangeErrorState;
				dialogItemNode.AnswerReformatted += dialogItemNode_AnswerReformatted;
				// Cell order follows GetColumnItemNodes, so a cell's index in _cells is also its
				// spreadsheet column number.
				switch (dialogItemNode.DialogItem.Type) {
					case DialogItemType.TextVariable: cell = new TextVariableCell(dialogItemNode); break;
					case DialogItemType.NumberVariable: cell = new NumberVariableCell(dialogItemNode); break;
					case DialogItemType.DateVariable: cell = new DateVariableCell(dialogItemNode); break;
					case DialogItemType.TrueFalseVariable: cell = new TrueFalseVariableCell(dialogItemNode); break;
					case DialogItemType.MultipleChoiceVariable:
						mcvc = new MultipleChoiceVariableCell(dialogItemNode);
						mcvc.OptionSelected += mcVarCell_OptionSelected;
						cell = mcvc;
						break;
					case DialogItemType.Dialog:
						cdc = new ChildDialogCell(dialogItemNode);
						cdc.NavigateToChild += childDialogCell_NavigateToChild;
						cell = cdc;
						break;
					default:
						// Any item type with no cell class fails construction of the whole row,
						// not just that column.
						throw new Exception("Invalid spreadsheet column type.");
				}
				cells.Add(cell);
			}
			_cells = new ReadOnlyCollection<VariableCell>(cells);
			// No cell is in edit when the row is created.
			_editColumnNumber = -1;
		}

		#endregion

		#region IterationRow Properties

		//-----------------------------------------------------------------------------------
		// IterationRow Properties
		//-----------------------------------------------------------------------------------

		/// <summary>Gets the cells in the row.</summary>
		public ReadOnlyCollection<VariableCell> Cells {
			get { return _cells; }
		}

		/// <summary>Gets or sets the step number for this row.</summary>
		/// <value>The row step number</value>
		/// <remarks>The getter currently isn't overly useful in this class, but it is used by reflection from outside the class.
		/// The PropertyChanged event here is used to force the UI to update the row step number.</remarks>
		public int RowNumber {
			get { return _rowNumber; }
			set {
				// Raises PropertyChanged only on a real change, so setting the same step number
				// again does not refresh the UI.
				if (value != _rowNumber) {
					_rowNumber = value;
					OnPropertyChanged("RowNumber");
				}
			}
		}

		#endregion

		#region IterationRow Methods

		//-----------------------------------------------------------------------------------
		// IterationRow Methods
		//-----------------------------------------------------------------------------------

		//--------------------------------------------
		// IterationRow.Dispose Method
		//--------------------------------------------

		/// <summary>Releases the resources used by the iteration row.</summary>
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion

		#region IterationRow Events

		//-----------------------------------------------------------------------------------
		// IterationRow Events
		//-----------------------------------------------------------------------------------

		//--------------------------------------------
		// IterationRow.PropertyChanged Event
		//--------------------------------------------

		/// <summary>Occurs when the value of a property is changed. Only <see cref="RowNumber"/> uses this.</summary>
		public event PropertyChangedEventHandler PropertyChanged;

		//--------------------------------------------
		// IterationRow.CellEditStarted Event
		//--------------------------------------------

		/// <summary>Occurs when a cell edit is started.</summary>
		internal event EventHandler CellEditStarted;

		//--------------------------------------------
		// IterationRow.CellEditEnded Event
		//--------------------------------------------

		/// <summary>Occurs when a cell edit is completed.</summary>
		internal event EventHandler CellEditEnded;

		//--------------------------------------------
		// IterationRow.ErrorStateChanged Event
		//--------------------------------------------

		/// <summary>Occurs when the error state of a cell changes.</summary>
		/// <remarks>The event is triggered when the <see cref="DialogItemNode.ChangeErrorState"/> event of a cell's
		/// <c>DialogItemNode</c> occurs.</remarks>
		internal event EventHandler<ErrorStateChangeEventArgs> ErrorStateChanged;

		//--------------------------------------------
		// IterationRow.OptionSelected Event
		//--------------------------------------------

		/// <summary>Occurs when an option of the MultipleChoice cell is selected.</summary>
		internal event EventHandler<OptionSelectedEventArgs> OptionSelected;

		//--------------------------------------------
		// IterationRow.NavigateToChild Event
		//--------------------------------------------

		/// <summary>Occurs when the interview pushes into a child, e.g. when a child repeater cell is clicked.</summary>
		internal event EventHandler<NavigateToChildEventArgs> NavigateToChild;

		#endregion

		#region IterationRow Internal Properties

		//-----------------------------------------------------------------------------------
		// IterationRow Internal Properties
		//-----------------------------------------------------------------------------------

		//--------------------------------------------
		// IterationRow.IterationNode Internal Property
		//--------------------------------------------

		/// <summary>Gets the iteration node the row belongs to.</summary>
		internal IterationNode IterationNode {
			get { return _iterationNode; }
		}

		//--------------------------------------------
		// IterationRow.EditColumnNumber Internal Property
		//--------------------------------------------

		/// <summary>Gets the number of the column that is being edited.</summary>
		internal int EditColumnNumber {
			get { return _editColumnNumber; }
		}

		//--------------------------------------------
		// IterationRow.EditControl Internal Property
		//--------------------------------------------

		/// <summary>Gets the <c>Control</c> used to edit the current cell.</summary>
		internal Control EditControl {
			get {
				if (_editColumnNumber < 0) {
					return null;
				}
				// Assumes _editColumnNumber is within the range of _cells whenever it is not
				// negative.
				return _cells[_editColumnNumber].EditControl;
			}
		}

		#endregion

		#region IterationRow Internal Methods

		//-----------------------------------------------------------------------------------
		// IterationRow Internal Methods
		//-----------------------------------------------------------------------------------

		//--------------------------------------------
		// IterationRow.Update Method
		//--------------------------------------------

		/// <summary>Updates the controls in the row.</summary>
		/// <param name="forceUpdate">If <c>true</c>, updates the controls regardless of whether the update flags are set to trigger
		/// it</param>
		internal void Update(bool forceUpdate) {
			// Without forceUpdate, the cells are refreshed only when the iteration node reports
			// one of these update flags; other flags leave the row untouched.
			if (forceUpdate || (_iterationNode.UpdateFlags & (DialogUpdateFlags.NodeEnabled | DialogUpdateFlags.Required |
					DialogUpdateFlags.HasError | DialogUpdateFlags.Prompt | DialogUpdateFlags.AnswerRelated)) != 0) {
				// Update VariableCells
				foreach (VariableCell cell in _cells) {
					cell.Update(forceUpdate);
				}
			}
		}

		//--------------------------------------------
		// IterationRow.SetCurrentDialogItem Method
		//--------------------------------------------

		/// <summary>Sets the dialog item node focus to that of a specific column in the row.</summary>
		/// <param name="columnNumber">The column number</param>
		/// <remarks>This method is called by custom code</remarks>
		internal void SetCurrentDialogItem(int columnNumber) {
			DialogItemNode dialogItemNode;

			// Ignored while SetCurrentCell is running, so focus moved by that method is not
			// handled a second time here.
			if (_inSettingCell) {
				return;
			}
			dialogItemNode = _cells[columnNumber].DialogItemNode;
			TraceHelper.Focus(dialogItemNode, "SetCurrentDialogItem");
			// Child repeater cells take focus with the fixed option name "$00GROUPED"; every other
			// type passes null.
			_editOptionName = dialogItemNode.DialogItem.Type == DialogItemType.Dialog ? "$00GROUPED" : null;
			dialogItemNode.SetFocus(_editOptionName);
			// The edit is opened only in the callback of AssertFocus, once the engine has accepted
			// focus entering the item; the proceed flag is not consulted.
			dialogItemNode.AssertFocus(FocusOperation.ReassertOnly, FocusDirection.Forward,
				delegate(bool proceed, string message) {
					// TrueFalse and child repeater cells open their edit directly on the cell
					// content; all other columns go through the grid's own BeginEdit, which in
					// turn calls BeginCellEdit.
					if (_spreadsheet.Columns[columnNumber] is TrueFalseVariableColumn ||
							_spreadsheet.Columns[columnNumber] is ChildDialogColumn) {
						BeginCellEdit(columnNumber, _spreadsheet.Columns[columnNumber].GetCellContent(this as object));
					} else {
						_spreadsheet.BeginEdit();
					}
				});
		}

		//--------------------------------------------
		// IterationRow.SetCurrentCell Method
		//--------------------------------------------

		/// <summary>Sets the cell selected in the row.</summary>
		/// <param name="columnNumber">The column number</param>
		/// <param name="setFocus">If <c>true</c>, the focus is set</param>
		/// <param name="optionName">Option name used for setting focus of a multiple choice cell</param>
		/// <remarks>This method is called by the <see cref="Spreadsheet"/> when the current cell has changed.</remarks>
		internal void SetCurrentCell(int columnNumber, bool setFocus, string optionName) {
			if (_inSettingCell) {
				return;
			}
			// The flag is cleared at the end with no try/finally, so an exception in between
			// leaves the row ignoring all later SetCurrentCell and SetCurrentDialogItem calls.
			_inSettingCell = true;
			// When the requested cell is already being edited, only a ChildDialogControl is given
			// the option focus; the grid selection is left as it is.
			if (_editColumnNumber >= 0 && columnNumber == _editColumnNumber) {
				Control control;
				// If current cell is being edited, set focus in control
				control = _cells[_editColumnNumber].EditControl;
				if (control is ChildDialogControl) {
					(control as ChildDialogControl).SetFocus(optionName);
				}
			}
			else {
				DialogItemNode dialogItemNode = _cells[columnNumber].DialogItemNode;
				TraceHelper.Focus(dialogItemNode, "SetCurrentCell");
				// Selection, current column and scrolling are set before BeginEdit, since the grid
				// edits its current cell.
				_spreadsheet.SelectedItem = this;
				_spreadsheet.CurrentColumn = _spreadsheet.Columns[columnNumber];
				_spreadsheet.ScrollIntoView(this, _spreadsheet.Columns[columnNumber]);
				// setFocus is false when the call comes from the engine's own FocusEntering, where
				// the node already holds focus.
				if (setFocus) {
					dialogItemNode.SetFocus(optionName);
				}
				// Kept for BeginCellEdit, which may run later from the grid's BeginningEdit rather
				// than from the call below.
				_editOptionName = optionName;
				// Only the TrueFalse cells and child repeater cells use this form to set focus 
				if (_spreadsheet.Columns[columnNumber] is TrueFalseVariableColumn ||
							_spreadsheet.Columns[columnNumber] is ChildDialogColumn) {
					BeginCellEdit(columnNumber, _spreadsheet.Columns[columnNumber].GetCellContent(this as object));
				} else {
					_spreadsheet.BeginEdit();
				}
			}
			_inSettingCell = false;
		}

		//--------------------------------------------
		// IterationRow.BeginCellEdit Method
		//--------------------------------------------

		/// <summary>Begins editing a specific cell in the row.</summary>
		/// <param name="columnNumber">The column number</param>
		/// <param name="element">The <c>FrameworkElement</c></param>
		/// <remarks>This method is called by the <see cref="Spreadsheet"/> when the <see cref="Spreadsheet.BeginningEdit"/> event of
		/// the <see cref="Spreadsheet"/> occurs.</remarks>
		internal void BeginCellEdit(int columnNumber, FrameworkElement element) {
			Grid grid;

			_editColumnNumber = columnNumber;
			// Expects the cell content to be a Grid whose first child is the edit control; other
			// content fails with a null reference.
			grid = element as Grid;
			VariableCell variableCell = _cells[_editColumnNumber];
			TraceHelper.Focus(variableCell.DialogItemNode, "BeginCellEdit");
			variableCell.DialogItemNode.SetFocus(_editOptionName);
			variableCell.BeginEdit(grid.Children[0] as Control, _editOptionName);
			// Consumed here so a later edit started by the grid does not reuse this option name.
			_editOptionName = null;
			if (CellEditStarted != null) {
				CellEditStarted(this, new EventArgs());
			}
		}

		//--------------------------------------------
		// IterationRow.EndCellEdit Method
		//--------------------------------------------

		/// <summary>Ends editing the cell.</summary>
		/// <remarks>This method is called by the <see cref="Spreadsheet"/> when the <see cref="Spreadsheet.CellEditEnded"/> event
		/// of the <see cref="Spreadsheet"/> occurs.</remarks>
		internal void EndCellEdit() {
			// Safe to call with no edit open: only CellEditEnded is raised then.
			if (_editColumnNumber >= 0) {
				VariableCell variableCell = _cells[_editColumnNumber];
				TraceHelper.Focus(variableCell.DialogItemNode, "EndCellEdit");
				variableCell.EndEdit();
				// The cell saves its edit before the grid commits the cell, so the grid commit
				// sees the saved value.
				_spreadsheet.CommitEdit(DataGridEditingUnit.Cell, true);
				// Reset after CommitEdit so that any re-entrant EndCellEdit call during the commit
				// finds the edit still open.
				_editColumnNumber = -1;
			}
			if (CellEditEnded != null) {
				CellEditEnded(this, new EventArgs());
			}
		}

		#endregion

		#region IterationRow Protected & Private Methods

		//-----------------------------------------------------------------------------------
		// IterationRow Protected & Private Methods
		//-----------------------------------------------------------------------------------

		//--------------------------------------------
		// IterationRow.Dispose Method
		//--------------------------------------------

		/// <summary>Releases the unmanaged resources used by the iteration row, and optionally releases the managed resources.
		/// </summary>
		/// <param name="disposing">If <c>true</c>, the method has been called directly or indirectly by a user's code; managed and
		/// unmanaged resources can be disposed. Otherwise, disposing has been called by the runtime from inside the finalizer, and
		/// you should not reference other objects.</param>
		protected virtual void Dispose(bool disposing) {
			if (disposing) {
				// Open edits are ended first, while the handlers below are still attached.
				EndCellEdit();
				foreach (VariableCell cell in _cells) {
					DialogItemNode dialogItemNode = cell.DialogItemNode;
					dialogItemNode.FocusEntering -= dialogItemNode_FocusEntering;
					dialogItemNode.FocusLeaving -= dialogItemNode_FocusLeaving;
					dialogItemNode.AnswerSync -= dialogItemNode_AnswerSync;
					dialogItemNode.ChangeErrorState -= dialogItemNode_ChangeErrorState;
					dialogItemNode.AnswerReformatted -= dialogItemNode_AnswerReformatted;
					if (cell is MultipleChoiceVariableCell) {
						MultipleChoiceVariableCell mcVarCell = (MultipleChoiceVariableCell)cell;
						mcVarCell.OptionSelected -= mcVarCell_OptionSelected;
					} else if (cell is ChildDialogCell) {
						ChildDialogCell childRepCell = (ChildDialogCell)cell;
						childRepCell.NavigateToChild -= childDialogCell_NavigateToChild;
					}
				}
			}
		}

		//--------------------------------------------
		// IterationRow.DialogItemNodeToColumnNumber Method
		//--------------------------------------------

		/// <summary>Converts a <c>DialogItemNode</c> to a column number.</summary>
		/// <param name="dialogItemNode">The dialog item node</param>
		/// <returns>The column number</returns>
		private int DialogItemNodeToColumnNumber(DialogItemNode dialogItemNode) {
			int columnNumber = 0;

			// Has no upper bound: a node that is not one of this row's cells runs past the end of
			// _cells and throws ArgumentOutOfRangeException.
			while (_cells[columnNumber].DialogItemNode != dialogItemNode) {
				columnNumber++;
			}
			return columnNumber;
		}

		//--------------------------------------------
		// IterationRow.dialogItemNode_FocusEntering Method
		//--------------------------------------------

		/// <summary>Handler for <see cref="DialogItemNode.FocusEntering"/> event of the <c>DialogItemNode</c> objects that
		/// represent the row's cells.</summary>
		private void dialogItemNode_FocusEntering(object sender, MoveFocusEventArgs e) {
			DialogItemNode dialogItemNode;

			dialogItemNode = sender as DialogItemNode;
			TraceHelper.Focus(dialogItemNode, "FocusEntering");
			// Focus goes to the grid before the cell is selected, so that BeginEdit in
			// SetCurrentCell works on a focused grid.
			if (FocusManager.GetFocusedElement() != _spreadsheet) {
				_spreadsheet.Focus();
			}
			SetCurrentCell(DialogItemNodeToColumnNumber(dialogItemNode), false, e.OptionName);
		}

		//--------------------------------------------
		// IterationRow.dialogItemNode_FocusLeaving Method
		//--------------------------------------------

		/// <summary>Handler for <see cref="DialogItemNode.FocusLeaving"/> event of the <c>DialogItemNode</c> objects that represent
		/// the row's cells.</summary>
		private void dialogItemNode_FocusLeaving(object sender, EventArgs e) {
			TraceHelper.Focus(sender as DialogItemNode, "FocusLeaving");
			EndCellEdit();
		}

		//--------------------------------------------
		// IterationRow.dialogItemNode_AnswerSync Method
		//--------------------------------------------

		/// <summary>Handler for <see cref="DialogItemNode.AnswerSync"/> event of the <c>DialogItemNode</c> objects that represent
		/// the row's cells.</summary>
		private void dialogItemNode_AnswerSync(object sender, EventArgs e) {
			// Saves the cell being edited, whichever node raised the event.
			if (_editColumnNumber >= 0) {
				VariableCell variableCell = _cells[_editColumnNumber];
				TraceHelper.Focus(variableCell.DialogItemNode, "AnswerSync");
				variableCell.SaveAnswer();
			}
		}

		//--------------------------------------------
		// IterationRow.dialogItemNode_ChangeErrorState Method
		//--------------------------------------------

		/// <summary>Handler for <see cref="DialogItemNode.ChangeErrorState"/> event of the <c>DialogItemNode</c> objects that
		/// represent the row's cells.</summary>
		private void dialogItemNode_ChangeErrorState(object sender, ChangeErrorStateEventArgs e) {
			if (ErrorStateChanged != null) {
				// The column lookup runs only when someone is listening, which avoids the linear
				// search otherwise.
				int column = DialogItemNodeToColumnNumber(sender as DialogItemNode);
				ErrorStateChanged(this, new ErrorStateChangeEventArgs(column, _iterationNode.IterationId, e.IsError, e.ErrorMessage));
			}
		}

		//--------------------------------------------
		// IterationRow.dialogItemNode_AnswerReformatted Method
		//--------------------------------------------

		/// <summary>Handler for <see cref="DialogItemNode.AnswerReformatted"/> event of the <c>DialogItemNode</c> objects that
		/// represent the row's cells.</summary>
		private void dialogItemNode_AnswerReformatted(object sender, AnswerReformattedEventArgs e) {
			// Refreshes only the cell being edited, with forceUpdate set so it shows the
			// reformatted answer.
			if (_editColumnNumber >= 0) {
				VariableCell variableCell = _cells[_editColumnNumber];
				TraceHelper.Focus(variableCell.DialogItemNode, "AnswerReformatted");
				variableCell.Update(true);
			}
		}

		//--------------------------------------------
		// IterationRow.OnPropertyChanged Method
		//--------------------------------------------

		/// <summary>Trigger the <see cref="PropertyChanged"/> event.</summary>
		/// <param name="propertyName">The name of the property</param>
		private void OnPropertyChanged(string propertyName) {
			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		//--------------------------------------------
		// IterationRow.mcVarCell_OptionSelected Method
		//--------------------------------------------

		/// <summary>Handler for <see cref="MultipleChoiceVariableCell.OptionSelected"/> event. When the <c>
		/// MultipleChoiceVariableCell</c> raises the event, this raises it for the spreadsheet.</summary>
		private void mcVarCell_OptionSelected(object sender, OptionSelectedEventArgs e) {
			if (OptionSelected != null) {
				OptionSelected(this, e);
			}
		}

		//--------------------------------------------
		// IterationRow.childDialogCell_NavigateToChild Method
		//--------------------------------------------

		/// <summary>Handler for <see cref="ChildDialogCell.NavigateToChild"/> event.
		/// When the <see cref="ChildDialogCell"/> raises the event, this raises it to the Spreadsheet.</summary>
		private void childDialogCell_NavigateToChild(object sender, EventArgs e) {
			if (NavigateToChild != null) {
				// The sender is cast directly; this handler is attached only to ChildDialogCell
				// instances.
				NavigateToChild(this, new NavigateToChildEventArgs((ChildDialogCell)sender));
			}
		}

		#endregion
	}
}
