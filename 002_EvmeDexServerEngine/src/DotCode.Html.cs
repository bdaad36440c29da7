using System;
using System.Text;

namespace EvmeDex.Server.Engine
{
	public static partial class DotCode
	{
		/// <summary>
		/// Turns the dot codes of the text into HTML, as Engine.ResolveDotCodes does. Captions come
		/// with their text already escaped (InterviewNode.HDEscQuots), and HtmlFormatter encodes it,
		/// so the escapes are undone first. The outline font flags are not used for HTML output.
		/// </summary>
		private static string ProcessDotCodesForHTML(string inputString, FormattingContext mode, out InterviewNodeOutlineFontFlags outlineFontFlags)
		{
			outlineFontFlags = InterviewNodeOutlineFontFlags.None;
			if (string.IsNullOrEmpty(inputString)) return string.Empty;
			StringBuilder answer = new StringBuilder();
			new DotCodeParser().Parse(new StringParserSource(InterviewNode.HDEscQuots(inputString, false, false)), new HtmlFormatter(answer), false);
			return answer.ToString();
		}
	}
}
