/*
 * Feeds a DialogItemNode's prompt and color to a dot-code parser. An empty prompt falls back to
 * the variable name, or to empty text for items that are not variables. Colors come from
 * application resources read once, with red as the fallback.
 */
using System.Windows;
using System.Windows.Media;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog
{
	internal class PromptParserSource : IDotCodeParserSource
	{
		internal PromptParserSource(DialogItemNode dialogItemNode)
		{
			this._dialogItemNode = dialogItemNode;
		}

		#region IDotCodeParserSource Members

		public string SourceString
		{
			get
			{
				// Both branches pass the text through FixAmpersands with false.
				if (string.IsNullOrEmpty(this._dialogItemNode.Prompt))
				{
					if (this._dialogItemNode.DialogItem is Variable)
						return InterviewNode.FixAmpersands(this._dialogItemNode.DialogItem.Name, false);
					else
						return string.Empty;
				}
				else
				{
					return InterviewNode.FixAmpersands(this._dialogItemNode.Prompt, false);
				}
			}
		}

		internal Color TextColor
		{
			get
			{
				// Order sets priority: a gray item is gray even if it is required and unanswered,
				// and a required unanswered item beats a marked one.
				if (this._dialogItemNode.Gray)
				{
					return Colors.Gray;
				}
				else if (this._dialogItemNode.Required && !this._dialogItemNode.IsAnswered)
				{
					return s_RequiredColor;
				}
				else if (this._dialogItemNode.Marked)
				{
					return s_MarkedColor;
				}
				else
				{
					return Colors.Black;
				}
			}
		}

		internal bool Required
		{
			// The asterisk shows only when the item is required and its parent also has
			// RequiredAsterisk set.
			get { return this._dialogItemNode.Required && this._dialogItemNode.Parent.RequiredAsterisk; }
		}

		#endregion

		#region Private Fields

		private DialogItemNode _dialogItemNode;
		private static readonly Color s_RequiredColor;
		private static readonly Color s_MarkedColor;

		#endregion

		#region Constructor

		/// <summary>
		/// Runs once, on first use of the class, and reads Application.Current.Resources.
		/// </summary>
		static PromptParserSource()
		{
			object required = Application.Current.Resources["RequiredVariableColor"];

			if (required != null && required is Color)
				s_RequiredColor = (Color)required;
			else
				s_RequiredColor = Colors.Red;

			object marked = Application.Current.Resources["MarkedVariableColor"];

			if (marked != null && marked is Color)
				s_MarkedColor = (Color)marked;
			else
				s_MarkedColor = Colors.Red;
		}

		#endregion
	}
}
