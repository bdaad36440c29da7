/*
 * Turns text marked up with «.code» chevron codes into calls on an IDotCodeFormatter. Parse walks
 * the source once and buffers plain text in a shared StringBuilder. It flushes that text to the
 * formatter before each style change or line break. Paired codes such as bold or hidden are
 * tracked as nesting counters that the formatter can query through the parser it is handed.
 * Character codes append symbols directly, «.w» collects link text for WriteWebLink, and «.p»
 * lists use ListPunctuation to supply separators between items. All parser state is static and
 * reset at the start of each Parse.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics.CodeAnalysis;

namespace EvmeDex.Server.Engine
{
	/// <summary>
	/// Splits a list format at the letters A, B and C (case-insensitive, in that order) into text
	/// before the first item, two separators, and text after the last item. GetPunctuation picks
	/// the piece due after each item; "A, B and C." gives "", ", ", " and ", ".".
	/// </summary>
	internal class ListPunctuation
	{
		private const string _formatCodes = "ABC";
		private const string _groupSeparators = ",;:/.-";
		private const int ListFormatPartCount = 4;

		private enum ListFormat
		{
			PrePart = 0,
			MidPart1,
			MidPart2,
			PostPart,
		}

		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields")]
		private StringBuilder[] _part;
		private int _codeCount, _codeIndex;
		private int _mid1Len, _mid2Len;
		private char _mid1Char, _mid2Char;


		internal ListPunctuation(string listFormat, int codeCount)
		{
			_part = new StringBuilder[ListFormatPartCount];
			for (int i = 0; i < _part.Length; i++)
				_part[i] = new StringBuilder();

			_codeCount = codeCount;

			if (!string.IsNullOrEmpty(listFormat))
			{
				// formatIndex advances only on the next expected letter, so any other A, B or C,
				// and every character after the third code letter, is kept as literal text in the
				// current part.
				int formatIndex = 0;
				for (int i = 0; i < listFormat.Length; i++)
				{
					if (formatIndex < _formatCodes.Length && char.ToUpper(listFormat[i], System.Globalization.CultureInfo.InvariantCulture) == _formatCodes[formatIndex])
						formatIndex++;
					else
						_part[formatIndex].Append(listFormat[i]);
				}
			}

			// With only A and B in the format, the trailing text lands in MidPart2 and PostPart
			// stays empty; an empty MidPart1 gets 'x', which is not a group separator, so the
			// separator tests fail for it.
			_mid1Len = _part[(int)ListFormat.MidPart1].Length;
			_mid2Len = _part[(int)ListFormat.MidPart2].Length;
			_mid1Char = _mid1Len > 0 ? _part[(int)ListFormat.MidPart1][0] : 'x';
			_mid2Char = _mid2Len > 0 ? _part[(int)ListFormat.MidPart2][0] : 'x';
		}

		/// <summary>
		/// Stops at _codeCount, so GetPunctuation returns empty once every counted item has been
		/// punctuated, however many extra «.p» codes follow.
		/// </summary>
		internal void IncrementCodeIndex()
		{
			if (_codeIndex < _codeCount)
				++_codeIndex;
		}

		internal int CodeCount
		{
			get { return _codeCount; }
			set { _codeCount = value; }
		}

		internal string GetPrePart()
		{
			return _part[(int)ListFormat.PrePart].ToString();
		}

		/// <summary>
		/// Format "A, and B" with three items gives mid1 ", and " and empty mid2 and post. At index
		/// 0 the last branch cuts the separator-led mid1 to ", ". Index 1 falls back to mid1 ", and
		/// ", and index 2 returns "", giving x, y, and z.
		/// </summary>
		internal string GetPunctuation()
		{
			if (_codeCount <= 0 || _codeIndex >= _codeCount)
				return string.Empty;

			string result;
			if (_codeIndex == _codeCount - 1)
				result = _part[(int)ListFormat.PostPart].ToString();
			else if (_codeIndex == _codeCount - 2)
			{
				result = _part[_mid2Len > 0 ? (int)ListFormat.MidPart2 : (int)ListFormat.MidPart1].ToString();
				// With exactly two items a leading separator is dropped from the final joiner: "A,
				// B, and C." has mid2 ", and ", so two items read x and y.
				if (_codeCount == 2 && _mid2Len > 0 && result.Length >= 3 && _groupSeparators.IndexOf(result[0]) >= 0 && _mid1Len < 3)
					result = result.Substring(1, result.Length - 1);
			}
			else
			{
				if (_mid1Len < 3 || _groupSeparators.IndexOf(_mid1Char) < 0 || _mid2Len > 0)
					result = _part[(int)ListFormat.MidPart1].ToString();
				else
					result = _part[(int)ListFormat.MidPart1].ToString().Substring(0, 2);
			}
			return result;
		}
	}

	/// <summary>
	/// The state lives in static fields, so every instance shares one buffer and one set of
	/// counters, and whatever a formatter queries during a parse reads that same state.
	/// </summary>
	public class DotCodeParser : IDotCodeParser
	{
		private static StringBuilder s_outText = new StringBuilder();
		/// <summary>
		/// One nesting counter per PairedCode value, indexed by the enum's integer, so
		/// PairedCodeCount has to cover every value.
		/// </summary>
		private static int[] s_pairedCodeStacks = new int[PairedCodeCount];
		private static Stack<FontSizeChange> s_fontSizeChangeStack = new Stack<FontSizeChange>();
		private static Stack<ListPunctuation> s_listPunctuationStack = new Stack<ListPunctuation>();

		public const int StyleCodeCount = 6;
		public const int PairedCodeCount = 11;

		public const char LeftChevron = '\xAB';
		public const char RightChevron = '\xBB';

		/// <summary>
		/// URL taken from the latest «.w», used when «.we» writes the collected link text.
		/// </summary>
		private static string s_webLinkUrl;

		public bool IsCodeEnabled(PairedCode pairedCode)
		{
			// True while at least one opener of the code is unmatched.
			return s_pairedCodeStacks[(int)pairedCode] > 0;
		}

		public double ChangeFontSize(double fontSize)
		{
			// Called only while a «.z» is open, so the stack is not empty; +20 turns 10pt into
			// 12pt, -20 into 8pt.
			if (s_fontSizeChangeStack.Peek().Direction == FontSizeChange.ChangeDirection.Increase)
				fontSize = fontSize * (1.0 + s_fontSizeChangeStack.Peek().Amount / 100.0);
			else
				fontSize = fontSize - (fontSize * s_fontSizeChangeStack.Peek().Amount / 100.0);
			return fontSize;
		}

		public FontSizeChange FontSizeChange
		{
			// Stack.Peek throws on an empty stack, so this is only readable while a «.z» is open.
			get { return s_fontSizeChangeStack.Peek(); }
		}

		public void Parse(IDotCodeParserSource parserSource, IDotCodeFormatter formatter, bool escapeDotCodes = false)
		{
			// Clears everything so unclosed codes or lists from an earlier parse do not carry into
			// this one.
			s_outText.Length = 0;

			for (int i = 0; i < DotCodeParser.PairedCodeCount; i++)
			{
				s_pairedCodeStacks[i] = 0;
			}

			s_fontSizeChangeStack.Clear();
			s_listPunctuationStack.Clear();

			string sourceString = parserSource.SourceString;
			// These are the two-character sequences backslash-t and backslash-r, not control
			// characters; they become tab and line-break codes handled below.
			if (sourceString.IndexOf(@"\t", StringComparison.Ordinal) >= 0)
				sourceString = sourceString.Replace(@"\t", "«.tc»");
			if (sourceString.IndexOf(@"\r", StringComparison.Ordinal) >= 0)
				sourceString = sourceString.Replace(@"\r", "«.lb»");

			// Every formatter gets the brackets themselves; HtmlFormatter encodes its text.
			sourceString = sourceString.Replace("%%lt%%", "<");
			sourceString = sourceString.Replace("%%gt%%", ">");

			// PreParse is called before any text is written and PostParse after the final flush.
			formatter.PreParse(this);

			char[] sepChars = new char[] { '«', '\r' };
			s_outText.Length = 0;
			bool lastCharWhiteSpace = true;
			int currentPos = 0;
			// Each pass copies the plain text before the next '«' or carriage return, handles that
			// separator, and moves currentPos past it.
			for (int separatorPos = sourceString.IndexOfAny(sepChars, currentPos); separatorPos >= 0; separatorPos = sourceString.IndexOfAny(sepChars, currentPos))
			{
				CopyToOutText(sourceString, currentPos, separatorPos, ref lastCharWhiteSpace);

				if (sourceString[separatorPos] == '\r')
				{
					// Inside a web link a break would split the link text, so it becomes a space;
					// otherwise buffered text is flushed before the break.
					if (IsCodeEnabled(PairedCode.WebLink))
					{
						s_outText.Append(' ');
					}
					else
					{
						WriteText(formatter);
						formatter.WriteLineBreak();
					}
					// A CR LF pair is consumed as one break; a lone LF is not a separator and is
					// copied as text.
					if (separatorPos < sourceString.Length - 1 && sourceString[separatorPos + 1] == '\n')
						currentPos = separatorPos + 2;
					else
						currentPos = separatorPos + 1;

					lastCharWhiteSpace = true;
				}
				else if (separatorPos < sourceString.Length - 1 && sourceString[separatorPos + 1] == LeftChevron)
				{
					// «« stands for one literal left chevron and both characters are consumed.
					AppendCharacter(LeftChevron, ref lastCharWhiteSpace);
					currentPos = separatorPos + 2;
				}
				else
				{
					int chevronEndPos;
					string dotCode, dotCodeParam;
					// A '«' with no later '»' is dropped and scanning resumes just after it, so
					// the rest is copied as ordinary text.
					if ((chevronEndPos = sourceString.IndexOf(RightChevron, ++separatorPos)) < 0)
					{
						currentPos = separatorPos;
						continue;
					}
					// The code is the text up to the first whitespace and the rest is the
					// parameter, with leading whitespace removed, or null when nothing follows:
					// «.z +20» gives ".z" and "+20".
					string dotCodeString = sourceString.Substring(separatorPos, chevronEndPos - separatorPos).Trim();
					int chevronEndParamSep;
					for (chevronEndParamSep = 0; chevronEndParamSep < dotCodeString.Length && !char.IsWhiteSpace(dotCodeString[chevronEndParamSep]); chevronEndParamSep++) { }
					dotCode = dotCodeString.Substring(0, chevronEndParamSep);
					dotCodeParam = chevronEndParamSep < dotCodeString.Length ? dotCodeString.Substring(chevronEndParamSep, dotCodeString.Length - chevronEndParamSep).TrimStart(new char[0]) : null;

					currentPos = chevronEndPos + 1;
					// While a link is open every code except «.we» is consumed with no effect, so
					// nothing splits the link text.
					if (IsCodeEnabled(PairedCode.WebLink) && dotCode != ".we")
					{
						continue;
					}
					// Styles the formatter renders flush the buffer before changing a counter, so
					// each WriteText call carries one uniform style; unrecognised codes are
					// dropped.
					switch (dotCode)
					{
						case ".b":
							WriteTextAndPushCode(formatter, PairedCode.Bold);
							break;
						case ".be":
							WriteTextAndPopCode(formatter, PairedCode.Bold);
							break;
						case ".i":
							WriteTextAndPushCode(formatter, PairedCode.Italic);
							break;
						case ".ie":
							WriteTextAndPopCode(formatter, PairedCode.Italic);
							break;
						case ".u":
							WriteTextAndPushCode(formatter, PairedCode.Underline);
							break;
						case ".ue":
							WriteTextAndPopCode(formatter, PairedCode.Underline);
							break;
						case ".z":
							{
								int pxsize;

								// The code counter and the size stack are pushed together, so each
								// «.ze» pops its own «.z»; an invalid parameter keeps the size in force.
								WriteTextAndPushCode(formatter, PairedCode.FontSizeChange);

								if (!string.IsNullOrEmpty(dotCodeParam) &&
										dotCodeParam.Length >= 2 &&
										(dotCodeParam[0] == '+' || dotCodeParam[0] == '-') &&
										int.TryParse(dotCodeParam.Substring(1, dotCodeParam.Length - 1), out pxsize))
								{
									s_fontSizeChangeStack.Push(new FontSizeChange(dotCodeParam[0] == '+' ? FontSizeChange.ChangeDirection.Increase : FontSizeChange.ChangeDirection.Decrease, pxsize));
								}
								else
									s_fontSizeChangeStack.Push(s_fontSizeChangeStack.Count > 0 ? s_fontSizeChangeStack.Peek() : new FontSizeChange(FontSizeChange.ChangeDirection.Increase, 0));
							}
							break;
						case ".ze":
							WriteTextAndPopCode(formatter, PairedCode.FontSizeChange);
							if (s_fontSizeChangeStack.Count > 0)
								s_fontSizeChangeStack.Pop();
							break;
						case ".h":
							// Hidden, all caps and leading caps act while text is copied into the
							// buffer, so they change counters without flushing.
							PushCode(PairedCode.Hidden);
							break;
						case ".he":
							PopCode(PairedCode.Hidden);
							break;
						case ".x":
							WriteTextAndPushCode(formatter, PairedCode.Strikethrough);
							break;
						case ".xe":
							WriteTextAndPopCode(formatter, PairedCode.Strikethrough);
							break;
						case ".a":
							PushCode(PairedCode.AllCaps);
							break;
						case ".ae":
							PopCode(PairedCode.AllCaps);
							break;
						case ".s":
							WriteTextAndPushCode(formatter, PairedCode.SmallCaps);
							break;
						case ".se":
							WriteTextAndPopCode(formatter, PairedCode.SmallCaps);
							break;
						case ".l":
							PushCode(PairedCode.LeadingCaps);
							break;
						case ".le":
							PopCode(PairedCode.LeadingCaps);
							break;
						case ".an":
							{
								// Looks past whitespace at the next character and writes "an"
								// before a vowel, otherwise "a": «.an» apple gives an apple, «.an»
								// pear gives a pear; the skipped whitespace is copied unchanged.
								int nextPos = currentPos;
								while (nextPos < sourceString.Length && char.IsWhiteSpace(sourceString[nextPos]))
									nextPos++;
								if (nextPos < sourceString.Length)
									s_outText.Append("aeiou".IndexOf(char.ToLower(sourceString[nextPos], System.Globalization.CultureInfo.InvariantCulture)) >= 0 ? "an" : "a");
								s_outText.Append(sourceString.Substring(currentPos, nextPos - currentPos));
								if (s_outText.Length > 0)
									lastCharWhiteSpace = char.IsWhiteSpace(s_outText[s_outText.Length - 1]);
								currentPos = nextPos;
								break;
							}
						case ".c":
							// Uppercases and consumes the next character only when it is a letter
							// directly after the code.
							if (currentPos < sourceString.Length && char.IsLetter(sourceString[currentPos]))
							{
								AppendCharacter(char.ToUpper(sourceString[currentPos++], System.Globalization.CultureInfo.InvariantCulture), ref lastCharWhiteSpace);
							}
							break;
						case ".la":
							AppendCharacter('\x2018', ref lastCharWhiteSpace);
							break;
						case ".ra":
							AppendCharacter('\x2019', ref lastCharWhiteSpace);
							break;
						case ".lq":
							AppendCharacter('\x201C', ref lastCharWhiteSpace);
							break;
						case ".rq":
							AppendCharacter('\x201D', ref lastCharWhiteSpace);
							break;
						case ".ps":
							AppendCharacter('¶', ref lastCharWhiteSpace);
							break;
						case ".ss":
							AppendCharacter('§', ref lastCharWhiteSpace);
							break;
						case ".tc":
							AppendCharacter('\t', ref lastCharWhiteSpace);
							break;
						case ".ns":
							AppendCharacter('\xA0', ref lastCharWhiteSpace);
							break;
						case ".nh":
							AppendCharacter('\x2011', ref lastCharWhiteSpace);
							break;
						case ".oh":
							AppendCharacter('\xAD', ref lastCharWhiteSpace);
							break;
						case ".":
						case ",":
						case ";":
						case ":":
						case "!":
						case "?":
							{
								// The backward search from just past «.» finds the code's own '«'.
								// The mark is emitted only when that '«' is not at the very start
								// of the source and the unflushed buffer does not already end in
								// punctuation, so "Inc.«.»" keeps a single period.
								int chevronStartPos = Math.Min(currentPos, sourceString.Length - 1);
								while (chevronStartPos >= 0 && sourceString[chevronStartPos] != LeftChevron)
									chevronStartPos--;
								if (chevronStartPos > 0)
								{
									string outTextStr = s_outText.ToString();
									if (outTextStr.Length > 0 && ".,:;?!".IndexOf(outTextStr[outTextStr.Length - 1]) >= 0)
									{
										continue;
									}
									s_outText.Append(dotCode);
									lastCharWhiteSpace = false;
								}
								break;
							}
						case ".lb":
						case ".pm":
						case ".pb":
							WriteText(formatter);
							formatter.WriteLineBreak();
							lastCharWhiteSpace = true;
							break;
						case ".w":
							// An empty or quotes-only parameter opens no link, so following text
							// and codes are handled as outside a link.
							if (!string.IsNullOrEmpty(dotCodeParam))
							{
								s_webLinkUrl = dotCodeParam.Trim('"');
								if (!string.IsNullOrEmpty(s_webLinkUrl))
								{
									WriteTextAndPushCode(formatter, PairedCode.WebLink);
								}
							}
							break;
						case ".we":
							if (IsCodeEnabled(PairedCode.WebLink))
							{
								// Text buffered since «.w» becomes the link text; an empty link
								// writes nothing but still closes.
								if (s_outText.Length > 0)
								{
									formatter.WriteWebLink(this, s_webLinkUrl, s_outText.ToString());
									s_outText.Length = 0;
								}
								PopCode(PairedCode.WebLink);
							}
							break;
						case ".p":
							// A bare «.p» emits the innermost list's next piece and advances it,
							// while «.p» with a format starts a list whose item count is found by
							// scanning ahead to its «.pe».
							if (string.IsNullOrEmpty(dotCodeParam))
							{
								if (s_listPunctuationStack.Count > 0)
								{
									string punctuationStr = s_listPunctuationStack.Peek().GetPunctuation();
									if (!string.IsNullOrEmpty(punctuationStr))
									{
										s_outText.Append(punctuationStr);
										lastCharWhiteSpace = char.IsWhiteSpace(s_outText[s_outText.Length - 1]);
									}
									s_listPunctuationStack.Peek().IncrementCodeIndex();
								}
							}
							else
							{
								s_listPunctuationStack.Push(new ListPunctuation(dotCodeParam.Trim('"'), CountPunctuationCodes(sourceString, currentPos)));
							}
							break;
						case ".pe":
							if (s_listPunctuationStack.Count > 0)
								s_listPunctuationStack.Pop();
							break;
					}
				}
			}
			// Text after the last separator is copied and flushed before PostParse.
			CopyToOutText(sourceString, currentPos, sourceString.Length, ref lastCharWhiteSpace);
			WriteText(formatter);
			formatter.PostParse(this);
		}

		private static void PushCode(PairedCode pairedCode)
		{
			s_pairedCodeStacks[(int)pairedCode]++;
		}

		private static void PopCode(PairedCode pairedCode)
		{
			// Never drops below zero, so a closer without an opener is ignored.
			if (s_pairedCodeStacks[(int)pairedCode] > 0)
				s_pairedCodeStacks[(int)pairedCode]--;
		}

		private void WriteTextAndPushCode(IDotCodeFormatter formatter, PairedCode pairedCode)
		{
			WriteText(formatter);
			PushCode(pairedCode);
		}

		private void WriteTextAndPopCode(IDotCodeFormatter formatter, PairedCode pairedCode)
		{
			WriteText(formatter);
			PopCode(pairedCode);
		}

		private static void AppendCharacter(char c, ref bool lastCharWhiteSpace)
		{
			s_outText.Append(c);
			lastCharWhiteSpace = char.IsWhiteSpace(c);
		}

		private void WriteText(IDotCodeFormatter formatter)
		{
			if (s_outText.Length > 0)
			{
				formatter.WriteText(this, s_outText.ToString());
				s_outText.Length = 0;
			}
		}

		/// <summary>
		/// Copies source[startPos, currentPos) into the buffer with the open case codes applied,
		/// skipping it when hidden. All caps and small caps uppercase the whole run. Leading caps
		/// uppercases each character that follows whitespace and carries lastCharWhiteSpace across
		/// runs, so «.l»big red dog gives Big Red Dog.
		/// </summary>
		private void CopyToOutText(string sourceString, int startPos, int currentPos, ref bool lastCharWhiteSpace)
		{
			if (currentPos - startPos > 0)
			{
				if (!IsCodeEnabled(PairedCode.Hidden))
				{
					if (IsCodeEnabled(PairedCode.AllCaps) || IsCodeEnabled(PairedCode.SmallCaps))
						s_outText.Append(sourceString.Substring(startPos, currentPos - startPos).ToUpper(System.Globalization.CultureInfo.InvariantCulture));
					else
					{
						if (IsCodeEnabled(PairedCode.LeadingCaps))
						{
							for (int i = startPos; i < currentPos; i++)
							{
								if (char.IsWhiteSpace(sourceString[i]))
								{
									lastCharWhiteSpace = true;
									s_outText.Append(sourceString[i]);
								}
								else if (lastCharWhiteSpace)
								{
									s_outText.Append(char.ToUpper(sourceString[i], System.Globalization.CultureInfo.InvariantCulture));
									lastCharWhiteSpace = false;
								}
								else
									s_outText.Append(sourceString[i]);
							}
						}
						else
							s_outText.Append(sourceString.Substring(startPos, currentPos - startPos));
					}
				}

				// The flag follows the buffer's last character; when the buffer is empty, as after
				// a flush, it keeps its previous value.
				if (s_outText.Length > 0)
					lastCharWhiteSpace = char.IsWhiteSpace(s_outText[s_outText.Length - 1]);
			}
		}

		/// <summary>
		/// Counts bare «.p» codes from startPos up to the «.pe» closing the current list, at depth
		/// 1 only: a «.p "fmt"» inside opens a nested list whose codes are skipped until its own
		/// «.pe». Escaped «« and unclosed '«' are passed over as in Parse, and without a closing
		/// «.pe» counting runs to the end.
		/// </summary>
		private static int CountPunctuationCodes(string sourceString, int startPos)
		{
			int result = 0;
			int nestedCodeBlocks = 1;
			bool bDone;

			bDone = false;
			for (int separatorPos = sourceString.IndexOf(LeftChevron, startPos); !bDone && separatorPos >= 0; separatorPos = sourceString.IndexOf(LeftChevron, startPos))
			{
				if (separatorPos < sourceString.Length - 1 && sourceString[separatorPos + 1] == LeftChevron)
				{
					startPos = separatorPos + 2;
				}
				else
				{
					int chevronEndPos;
					if ((chevronEndPos = sourceString.IndexOf(RightChevron, ++separatorPos)) < 0)
					{
						startPos = separatorPos;
						continue;
					}

					string dotCodeString = sourceString.Substring(separatorPos, chevronEndPos - separatorPos).Trim();
					int chevronEndParamSep;
					for (chevronEndParamSep = 0; chevronEndParamSep < dotCodeString.Length && !char.IsWhiteSpace(dotCodeString[chevronEndParamSep]); chevronEndParamSep++) { }

					string dotCode = dotCodeString.Substring(0, chevronEndParamSep);

					startPos = chevronEndPos + 1;

					switch (dotCode)
					{
						case ".p":
							string dotCodeParam;
							if (chevronEndParamSep <= 0 || chevronEndParamSep >= dotCodeString.Length)
								dotCodeParam = null;
							else
								dotCodeParam = dotCodeString.Substring(chevronEndParamSep, dotCodeString.Length - chevronEndParamSep).TrimStart(new char[0]);

							if (string.IsNullOrEmpty(dotCodeParam))
							{
								if (nestedCodeBlocks == 1)
									++result;
							}
							else
								++nestedCodeBlocks;
							break;

						case ".pe":
							if (nestedCodeBlocks > 1)
								--nestedCodeBlocks;
							else
								bDone = true;
							break;
					}
				}
			}

			return result;
		}
	}
}
