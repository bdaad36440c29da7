using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using EvmeDex.Server.Engine;


namespace EvmeDex.Server.Dialog
{
	/// <summary>
	/// Dot code formatter for WPF TextBlock.
	/// </summary>
	class TextBlockFormatter : IDotCodeFormatter
	{
		private TextBlock _textBlock;
		private double _fontSize;
		private Color _textColor;
		private bool _required;

		internal TextBlockFormatter(TextBlock textBlock, double fontSize, Color textColor, bool required)
		{
			_textBlock = textBlock;
			_fontSize = fontSize;
			_textColor = textColor;
			_required = required;
		}

		#region IDotCodeFormatter Members

		public void PreParse(IDotCodeParser parser)
		{
			// Each parse rebuilds the block from scratch, so inlines from an earlier parse are
			// cleared before the marker and new runs are added.
			_textBlock.Inlines.Clear();
			_textBlock.Foreground = new SolidColorBrush(_textColor);

			// Add * if required
			if (_required)
				WriteText(parser, "*");
		}

		public void PostParse(IDotCodeParser parser)
		{
		}

		public void WriteText(IDotCodeParser parser, string text)
		{
			Run run = new Run();
			// Each run gets its own absolute size, worked out from the base size and not
			// inherited. For example, a base of 16 with SmallCaps enabled gives 12.
			double fontSize = _fontSize; // must compute an absolute font size

			if (parser.IsCodeEnabled(PairedCode.Bold))
				run.FontWeight = FontWeights.Bold;
			if (parser.IsCodeEnabled(PairedCode.Italic))
				run.FontStyle = FontStyles.Italic;

			if (parser.IsCodeEnabled(PairedCode.Underline))
				run.TextDecorations = TextDecorations.Underline;

			// Compute font size
			if (parser.IsCodeEnabled(PairedCode.SmallCaps))
				fontSize *= 0.75;
			// The FontSizeChange size is applied after the SmallCaps reduction, so the parser receives
			// the already-reduced value.
			if (parser.IsCodeEnabled(PairedCode.FontSizeChange))
				fontSize = parser.ChangeFontSize(fontSize);

			run.FontSize = fontSize;
			run.Text = text;
			_textBlock.Inlines.Add(run);
		}

		public void WriteLineBreak()
		{
			_textBlock.Inlines.Add(new LineBreak());
		}

		/// <summary>
		/// Only the link text is shown, as a plain inline; the URL is dropped.
		/// </summary>
		public void WriteWebLink(IDotCodeParser parser, string linkUrl, string text)
		{
			// We can't jump to hyperlinks. They are not supported.
			_textBlock.Inlines.Add(text);
		}

		#endregion
	}
}
