using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog
{
	/// <summary>
	/// Bindable wrapper around one DialogItemNode for a spreadsheet cell; it reports changes
	/// through INotifyPropertyChanged and looks after the control currently editing it.
	/// </summary>
	public abstract class VariableCell : INotifyPropertyChanged
	{
		protected VariableCell(DialogItemNode dialogItemNode)
			: base()
		{
			_dialogItemNode = dialogItemNode;
		}

		public abstract object Answer
		{
			get;
			set;
		}

		internal abstract void SaveAnswer();

		/// <summary>
		/// Reads the default text brush once from the SpreadsheetTextStyle resource; this needs
		/// Application.Current to exist before any cell is first used.
		/// </summary>
		static VariableCell()
		{
			TextBlock TextForegroundBlock = new TextBlock { Style = Application.Current.Resources["SpreadsheetTextStyle"] as System.Windows.Style };
			s_textForegroundBrush = TextForegroundBlock.Foreground;
		}

		private static Brush s_textForegroundBrush;

		#region Binding Support

		public event PropertyChangedEventHandler PropertyChanged;

		private DialogItemNode _dialogItemNode;

		protected Control _editControl;

		// This property is the string that is displayed in the text area of the cell. Normally this will simply return the answer as a string,
		// however some cell types may override this to return a different string than the answer (see MultipleChoiceVariableCell).
		public virtual string DisplayAnswer
		{
			get { return this.Answer.ToString(); }
		}

		public Brush Foreground
		{
			get
			{
				// The checks run in priority order: gray first, then set by script, then
				// read-only. A node with more than one flag gets the colour of the first match.
				if (this._dialogItemNode.Gray)
					return Application.Current.Resources["SpreadsheetTextGrayForeground"] as Brush;

				if (this._dialogItemNode.SetByDialogScript)
					return Application.Current.Resources["SpreadsheetTextSetByDialogScriptForeground"] as Brush;

				if (this._dialogItemNode.ReadOnly)
					return Application.Current.Resources["SpreadsheetTextReadOnlyForeground"] as Brush;

				return s_textForegroundBrush;
			}
		}

		public Brush Background
		{
			get
			{
				if (this._dialogItemNode.Gray)
					return Application.Current.Resources["SpreadsheetTextGrayBackground"] as Brush;

				if (this._dialogItemNode.SetByDialogScript)
					return Application.Current.Resources["SpreadsheetTextSetByDialogScriptBackground"] as Brush;

				if (this._dialogItemNode.ReadOnly)
					return Application.Current.Resources["SpreadsheetTextReadOnlyBackground"] as Brush;

				// A new transparent brush is made on every read rather than shared.
				return new SolidColorBrush(Colors.Transparent);
			}
		}

		public virtual bool IsEnabled
		{
			// Kept in step with Foreground and Background: any state that gives a special colour
			// also disables editing.
			get { return !(this._dialogItemNode.Gray || this._dialogItemNode.SetByDialogScript || this._dialogItemNode.ReadOnly); }
		}

		public AnsweredStatus AnsweredStatus
		{
			get { return this._dialogItemNode.AnsweredStatus; }
		}

		// Returns the DialogItemNode this cell is for
		internal DialogItemNode DialogItemNode
		{
			get { return this._dialogItemNode; }
		}

		// This method checks whether various properties need to be updated due to changes in the DialogItemNode.
		// (After it is called, notifies listeners of changed properties.)
		// The forceUpdate flag is to force the update and notification that normally only occurs when it is determined that a property has changed.
		// (This is needed, for example, in the super tables to refresh the display after a row has been added/deleted.)
		internal virtual void Update(bool forceUpdate)
		{
			// Check whether the answer changed
			if (forceUpdate || (this._dialogItemNode.UpdateFlags & DialogUpdateFlags.AnswerRelated) != 0)
			{
				// Cached answers are dropped before listeners are told, so a rebinding reads the
				// new value from the node.
				this.OnScriptAnswerChange();
				this.NotifyPropertyChanged(AnswerPropertyName);
			}

			// Check whether it's enabled or not and should therefore be grayed out
			if (forceUpdate || (this._dialogItemNode.UpdateFlags & (DialogUpdateFlags.Gray | DialogUpdateFlags.SetByDialogScript)) != DialogUpdateFlags.None)
			{
				// All three are raised together because each one depends on the same three flags.
				this.NotifyPropertyChanged("Foreground");
				this.NotifyPropertyChanged("Background");
				this.NotifyPropertyChanged("IsEnabled");
			}
		}

		internal virtual void BeginEdit(Control control, string optionName)
		{
			control.Focus();

			DialogControl.ScrollIntoView(control);

			this._editControl = control;

			// While a control is editing, the raw Answer is reported instead of DisplayAnswer, so
			// the editor binds to the value itself.
			this.NotifyPropertyChanged(AnswerPropertyName);
		}

		internal virtual void EndEdit()
		{
			this._editControl = null;
		}

		internal Control EditControl
		{
			get { return this._editControl; }
		}

		#region Private Methods

		protected void NotifyPropertyChanged(string propertyName)
		{
			if (this.PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		protected virtual void OnScriptAnswerChange()
		{
			// By default, we don't cache the answers. Derived classes must override this if they do cache answers.
		}

		/// <summary>
		/// Without an editor the display text is what changes; with one, the answer itself changes.
		/// </summary>
		protected virtual string AnswerPropertyName
		{
			get
			{
				if (this._editControl == null)
					return "DisplayAnswer";
				else
					return "Answer";
			}
		}

		#endregion

		#endregion
	}
}
