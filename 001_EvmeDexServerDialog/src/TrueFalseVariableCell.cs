/*
 * Cell for a true/false answer, where an unset node answer reads as false.
 */
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog
{
	public class TrueFalseVariableCell : VariableCell
	{
		internal TrueFalseVariableCell(DialogItemNode dialogItemNode)
			: base(dialogItemNode)
		{
		}

		public override object Answer
		{
			get { return this.DialogItemNode.BoolAnswer.GetValueOrDefault(); }
			set { this.DialogItemNode.BoolAnswer = (bool)value; }
		}

		internal override void SaveAnswer()
		{
			// No action needed because this one doesn't use the _editControl.
		}

		/// <summary>
		/// Notifications always name Answer, not DisplayAnswer as in the base class, even when no
		/// edit control is active.
		/// </summary>
		protected override string AnswerPropertyName
		{
			get { return "Answer"; }
		}
	}
}
