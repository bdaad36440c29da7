/*
 * Collects dot-code parser output as plain text in a StringBuilder supplied by the caller, which
 * reads the finished string from it after parsing. Text and link labels are appended, and link
 * targets are dropped.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using EvmeDex.Server.Engine;


namespace EvmeDex.Server.Dialog
{
	/// <summary>
	/// Dot code formatter for plain strings.
	/// </summary>
	public class StringFormatter : IDotCodeFormatter
	{
		private StringBuilder _text;
		private TextWrapping _textWrapping;

		public StringFormatter(StringBuilder text, TextWrapping textWrapping)
		{
			_text = text;
			_textWrapping = textWrapping;
		}

		#region IDotCodeFormatter Members

		public void PreParse(IDotCodeParser parser)
		{
		}

		public void PostParse(IDotCodeParser parser)
		{
		}

		public void WriteText(IDotCodeParser parser, string text)
		{
			_text.Append(text);
		}

		public void WriteLineBreak()
		{
			// With TextWrapping.Wrap, a line break becomes a space so the display can reflow the
			// text; any other wrapping mode keeps it as a newline.
			_text.Append(this._textWrapping == TextWrapping.Wrap ? ' ' : '\n');
		}

		public void WriteWebLink(IDotCodeParser parser, string linkUrl, string text)
		{
			_text.Append(text);
		}

		#endregion
	}
}
