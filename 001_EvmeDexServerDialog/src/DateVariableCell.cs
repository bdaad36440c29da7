/*
 * Date cell whose answer is a string in the DialogItemNode. Text the node rejects is kept in
 * _cachedAnswer and shown instead of the stored answer until the script changes the answer.
 */
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog
{
	public class DateVariableCell : VariableCell
	{
		private string _cachedAnswer;

		internal DateVariableCell(DialogItemNode dialogItemNode)
			: base(dialogItemNode)
		{
		}

		public override object Answer
		{
			get
			{
				if (string.IsNullOrEmpty(this._cachedAnswer))
					return this.DialogItemNode.StringAnswer;
				else
					return this._cachedAnswer;
			}
			set
			{
				string errorMsg;
				string stringAnswer = value as string;
				if (this.DialogItemNode.SetAnswerString(stringAnswer, out errorMsg) == SetAnswerResult.AnswerWasSet)
					this._cachedAnswer = null;
				else
					this._cachedAnswer = stringAnswer;
			}
		}

		/// <summary>
		/// Reads RawText rather than SelectedDate, so text that is not a date still reaches
		/// SetAnswerString and may be cached.
		/// </summary>
		internal override void SaveAnswer()
		{
			this.Answer = (this._editControl as AnswerDatePicker).RawText;
		}

		protected override void OnScriptAnswerChange()
		{
			this._cachedAnswer = null;
		}
	}
}
