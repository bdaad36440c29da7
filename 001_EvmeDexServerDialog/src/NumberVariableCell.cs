using System.Windows.Controls;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog
{
	/// <summary>
	/// A number cell that keeps rejected text so the user still sees what they typed.
	/// </summary>
	public class NumberVariableCell : VariableCell
	{
		private string _cachedAnswer;

		internal NumberVariableCell(DialogItemNode dialogItemNode)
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
				// Text the node accepts (result AnswerWasSet) clears the cache. Rejected text is cached
				// and shown in place of the stored answer until the script changes the answer.
				if (this.DialogItemNode.SetAnswerString(stringAnswer, out errorMsg) == SetAnswerResult.AnswerWasSet)
					this._cachedAnswer = null;
				else
					this._cachedAnswer = stringAnswer;
			}
		}

		internal override void SaveAnswer()
		{
			this.Answer = (this._editControl as TextBox).Text;
		}

		protected override void OnScriptAnswerChange()
		{
			this._cachedAnswer = null;
		}
	}
}
