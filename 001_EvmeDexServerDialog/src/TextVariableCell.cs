/*
 * Text cell bound to the node's StringAnswer. While editing, a TextVariable without a Validation
 * pattern gets its MaxLength applied to the TextBox. One with a pattern has each text change
 * forced to fit it. EndEdit undoes whichever of the two BeginEdit set up.
 */
using System.Windows.Controls;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog
{
	public class TextVariableCell : VariableCell
	{
		internal TextVariableCell(DialogItemNode dialogItemNode)
			: base(dialogItemNode)
		{
		}

		public override object Answer
		{
			get { return this.DialogItemNode.StringAnswer; }
			set { this.DialogItemNode.StringAnswer = value as string; }
		}

		internal override void SaveAnswer()
		{
			this.Answer = (this._editControl as TextBox).Text;
		}

		internal override void BeginEdit(Control control, string optionName)
		{
			base.BeginEdit(control, optionName);

			TextVariable textVar = this.DialogItemNode.DialogItem as TextVariable;

			if (string.IsNullOrEmpty(textVar.Validation))
			{
				if (textVar.MaxLength > 0)
					(this._editControl as TextBox).MaxLength = textVar.MaxLength;
			}
			else
			{
				// Clears a flag that may be left set from an earlier edit session, so the first
				// change is checked.
				this._skipNextTextChange = false;
				(this._editControl as TextBox).TextChanged += textBox_TextChanged;
			}
		}

		internal override void EndEdit()
		{
			if (this._editControl != null)
			{
				TextVariable textVar = this.DialogItemNode.DialogItem as TextVariable;

				if (string.IsNullOrEmpty(textVar.Validation))
				{
					// Zero removes the limit, so the shared TextBox does not keep this variable's
					// length.
					if (textVar.MaxLength > 0)
						(this._editControl as TextBox).MaxLength = 0;
				}
				else
				{
					(this._editControl as TextBox).TextChanged -= textBox_TextChanged;
				}
			}

			base.EndEdit();
		}

		private void textBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Setting Text below raises TextChanged again; the flag skips that one event so
			// already fitted text is not processed twice.
			if (this._skipNextTextChange)
				this._skipNextTextChange = false;
			else
			{
				TextBox textBox = sender as TextBox;
				int selectionStart = textBox.SelectionStart;

				// selectionStart is passed by reference so FitTextToPattern can move the caret to
				// match the new text.
				string newText = TextVariable.FitTextToPattern(textBox.Text, (this.DialogItemNode.DialogItem as TextVariable).Validation, ref selectionStart);

				// The comparison is ordinal, so a change only in letter case still replaces the
				// text.
				if (string.Compare(newText, textBox.Text, System.StringComparison.Ordinal) != 0)
				{
					this._skipNextTextChange = true;
					textBox.Text = newText;
					textBox.SelectionStart = selectionStart;
				}
			}
		}

		private bool _skipNextTextChange = false;
	}
}
