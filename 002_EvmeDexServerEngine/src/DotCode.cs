/*
 * Removes «.code» markup, or turns some of it into flags, for output that cannot show it; the two
 * delegate fields pick the processor. PassDotCodesThrough handles plain text by deleting style
 * codes. It handles outline text by deleting them and turning net-open bold, italic and underline
 * into font flags for the whole node. It returns any other mode's text unchanged.
 */
using System;
using System.Text.RegularExpressions;

namespace EvmeDex.Server.Engine
{
	public static partial class DotCode
	{
		public delegate string ProcessorDelegate(string inputString, FormattingContext mode,  out InterviewNodeOutlineFontFlags outlineFontFlags) ;

		private static string PassDotCodesThrough(string inputString, FormattingContext mode, out InterviewNodeOutlineFontFlags outlineFontFlags)
		{
			outlineFontFlags = InterviewNodeOutlineFontFlags.None;
			if (string.IsNullOrEmpty(inputString)) return string.Empty;
			// Null and empty input both give an empty string, and text without '«' is returned
			// before any regex work.
			if (inputString.IndexOf('«') < 0) return inputString;

			if (mode == FormattingContext.PlainText)
				inputString = PreProcessForPlainText(inputString);
			else if (mode == FormattingContext.OutlineText)
				inputString = PreProcessForOutlineText(inputString, out outlineFontFlags);
			return inputString;
		}

		public static ProcessorDelegate DefaultProcessor = PassDotCodesThrough;
		public static ProcessorDelegate HTMLProcessor = ProcessDotCodesForHTML;


		public static string PreProcessForPlainText(string inputString)
		{
			// Matches a chevron, optional spaces, a dot, a one- or two-character code ending at a
			// word boundary, then everything up to '»' as parameters, so « .Z +20» matches with
			// code "Z".
			string codePattern = @"«\s*\.(?<code>\w{1,2})\b\s*(?<params>[^»]*)»";
			Regex reg = new Regex(codePattern);
			MatchCollection matches = reg.Matches(inputString);
			bool bFoundCode;
			foreach (Match match in matches)
			{
				bFoundCode = true;
				// Codes are compared in lower case, so «.B» is removed like «.b»; unlisted codes
				// such as «.p» or «.tc» stay in the text.
				switch (match.Groups["code"].ToString().ToLower())
				{
					// remove these
					case "b":
					case "be":
					case "i":
					case "ie":
					case "u":
					case "ue":
					case "f":
					case "fe":
					case "h":
					case "he":
					case "s":
					case "se":
					case "w":
					case "we":
					case "x":
					case "xe":
					case "z":
					case "ze":
						break;
					default:
						bFoundCode = false;
						break;
				}
				if (bFoundCode)
				{
					// Replace removes every identical occurrence at once, which is harmless
					// because the match list was built before any removal.
					inputString = inputString.Replace(match.Value, "");
				}
			}

			return inputString;
		}

		public static string PreProcessForOutlineText(string inputString, out InterviewNodeOutlineFontFlags outlineFontFlags)
		{
			// Net balances: each opener adds one and each closer subtracts one, so «.b»a«.be»
			// «.b»b ends at 1 and sets Bold, while a balanced pair ends at 0 and sets nothing.
			int numBolds = 0, numItalics = 0, numUnderlines = 0;

			string codePattern = @"«\s*\.(?<code>\w{1,2})\b\s*(?<params>[^»]*)»";
			Regex reg = new Regex(codePattern);
			MatchCollection matches = reg.Matches(inputString);
			bool bFoundCode;
			foreach (Match match in matches)
			{
				bFoundCode = true;
				switch (match.Groups["code"].ToString().ToLower())
				{
					case "b":
						++numBolds;
						break;
					case "be":
						--numBolds;
						break;
					case "i":
						++numItalics;
						break;
					case "ie":
						--numItalics;
						break;
					case "u":
						++numUnderlines;
						break;
					case "ue":
						--numUnderlines;
						break;
					// remove these
					case "f":
					case "fe":
					case "h":
					case "he":
					case "s":
					case "se":
					case "w":
					case "we":
					case "x":
					case "xe":
					case "z":
					case "ze":
						break;
					default:
						bFoundCode = false;
						break;
				}
				if (bFoundCode)
				{
					inputString = inputString.Replace(match.Value, "");
				}
			}

			outlineFontFlags = InterviewNodeOutlineFontFlags.None;
			if (numBolds > 0)
				outlineFontFlags = outlineFontFlags | InterviewNodeOutlineFontFlags.Bold;
			if (numItalics > 0)
				outlineFontFlags = outlineFontFlags | InterviewNodeOutlineFontFlags.Italic;
			if (numUnderlines > 0)
				outlineFontFlags = outlineFontFlags | InterviewNodeOutlineFontFlags.Underline;

			return inputString;
		}
	}
}
