using System.Windows;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace EvmeDex.Server.Engine {
	public class TextVariable : Variable {
		#region Fields

		private int _fieldHeight;
		private int _maxLength;
		private string _validation;
		private bool _enterKeyInsertParagraph;

		#endregion

		#region Constructors

		public TextVariable(string name,
			TextEvaluator titleEvaluator,
			Dialog parent,
			TextEvaluator promptEvaluator,
			Resource resource,
			FieldWidth fieldWidth,
			int fieldWidthValue,
			ColumnWidth columnWidth,
			int columnWidthValue,
			bool askAutomatically,
			bool saveAnswer,
			bool warnIfUnanswered,
			AutoInterviewAction autoInterviewAction,
			string defFormat,
			string defUnansText,
			char defFillChar,
			int defFieldWidth,
			MergeAlignment defAlignment,
			int fieldHeight,
			int maxLength,
			string validation,
			bool enterKeyInsertParagraph)
			: base(name,
				titleEvaluator,
				parent,
				promptEvaluator,
				resource,
				fieldWidth,
				fieldWidthValue,
				columnWidth,
				columnWidthValue,
				askAutomatically,
				saveAnswer,
				warnIfUnanswered,
				autoInterviewAction,
				defFormat,
				defUnansText,
				defFillChar,
				defFieldWidth,
				defAlignment) {
			_fieldHeight = fieldHeight;
			_maxLength = maxLength;
			_validation = validation;
			_enterKeyInsertParagraph = enterKeyInsertParagraph;
			}

		#endregion

		#region Public Properties

		public override DialogItemType Type {
			get {
				return DialogItemType.TextVariable;
				}
			}

		public override ValueType ValueType {
			get {
				return EvmeDex.Server.Engine.ValueType.Text;
				}
			}

		public int FieldHeight {
			get {
				return _fieldHeight;
				}
			}

		public int MaxLength {
			get {
				return _maxLength;
				}
			}

		public string Validation {
			get {
				return _validation;
				}
			}

		public bool EnterKeyInsertParagraph {
			get {
				return _enterKeyInsertParagraph;
				}
			}

		#endregion

		#region Public Methods

		/// <summary>
		/// Returns true when value was replaced. An answered empty string becomes Unanswered and
		/// skips the pattern step. Any other answered text is fitted to Validation and then padded
		/// out to the full pattern.
		/// </summary>
		public bool ValidateText(ref TextValue value) {
			bool changed = false;
			if (value.IsAnswered && value.Value.Length == 0) {
				value = TextValue.Unanswered;
				changed = true;
				}
			if (value.IsAnswered && !string.IsNullOrEmpty(Validation)) {
				// Apply char-by-char validation
				int caret = -1;
				string adjusted = FitTextToPattern(value.Value, Validation, ref caret);
				// Append any incomplete match results
				adjusted = AppendIncompletePattern(adjusted, Validation);
				// Only a real difference replaces the value, so an answer already in shape reports
				// no change.
				if (adjusted != value.Value)
				{
					value = new TextValue(adjusted);
					changed = true;
				}
			}
			return changed;
			}
		#endregion

		#region Character Validation

		/// <summary>
		/// Regex for one pattern position. Literal marks a fixed pattern character, which is
		/// written into the output when the input does not match it. A placeholder instead drops
		/// the mismatched input character.
		/// </summary>
		private class CharacterValidator : Regex {
			public CharacterValidator(string pattern, bool literal)
					: base(pattern) {
				_literal = literal;
				}

			public bool Literal {
				get {
					return _literal;
					}
				}

			private bool _literal;
		}

		/// <summary>
		/// Maps one pattern position to its validator. 'X' is any character, '9' a digit and 'H' a
		/// hex digit; L, U, A and N are letter classes (lowercase, uppercase, either case, letter
		/// or digit). Letter keys take either case and share one instance. Any other key becomes a
		/// literal that is built once and cached; a "/c" key is the escaped character c.
		/// </summary>
		private static CharacterValidator GetCharValidator(string key) {
			// Filled lazily on first use and shared by all instances.
			if (_charValidators == null) {
				_charValidators = new Dictionary<string, CharacterValidator> ();
				_charValidators ["X"] = _charValidators ["x"] = new CharacterValidator (".", false);
				_charValidators ["9"] = new CharacterValidator ("\\d", false);
				_charValidators ["L"] = _charValidators ["l"] = new CharacterValidator ("[a-z\\xDF-\\xF6\\xF8-\\xFF\\u0153\\u0161\\u017E]", false);
				_charValidators ["U"] = _charValidators ["u"] = new CharacterValidator ("[A-Z\\xC0-\\xD6\\xD8-\\xDE\\u0152\\u0160\\u0178\\u017D]", false);
				_charValidators ["A"] = _charValidators ["a"] = new CharacterValidator ("[A-Za-z\\xC0-\\xD6\\xD8-\\xF6\\xF8-\\xFF\\u0152\\u0153\\u0160\\u0161\\u0178\\u017D\\u017E]", false);
				_charValidators ["N"] = _charValidators ["n"] = new CharacterValidator ("[0-9A-Za-z\\xC0-\\xD6\\xD8-\\xF6\\xF8-\\xFF\\u0152\\u0153\\u0160\\u0161\\u0178\\u017D\\u017E]", false);
				_charValidators ["H"] = _charValidators ["h"] = new CharacterValidator ("[0-9A-Fa-f]", false);
				}
			CharacterValidator validator;
			if (!_charValidators.TryGetValue(key, out validator)) {
				char c = key[0];
				// A lone trailing '/' is a literal slash. It is cached under "//" so it shares the
				// entry of an escaped slash.
				if (c == '/') {
					if (key.Length > 1)
						c = key[1];
					else
						key = "//"; // pattern ends with solitary '/', so escape this same character
					}
				// Escaped so characters such as '.' or '(' match only themselves.
				validator = new CharacterValidator (Regex.Escape (new string (c, 1)), true);
				_charValidators [key] = validator;
				}
			return validator;
			}

		private static Dictionary<string, CharacterValidator> _charValidators;
		#endregion

		#region Partial Pattern Matching and Prepopulation

		/// <summary>
		/// Only "99:99" (24-hour) and "99:99 am" or "99:99 a.m." in any case (12-hour) take the
		/// time path. Other patterns starting "99:99" are fitted character by character.
		/// </summary>
		public static bool IsTimePattern(string validation) {
			return validation.StartsWith("99:99") && (validation.Length == 5 ||
				validation.Equals("99:99 am", StringComparison.OrdinalIgnoreCase) ||
				validation.Equals("99:99 a.m.", StringComparison.OrdinalIgnoreCase));
			}

		/// <summary>
		/// Checks the input string against the pattern string and tries to fix up the input as much as possible to "fit" the pattern
		/// </summary>
		/// <param name="input">Actual string that the end user gave as input</param>
		/// <param name="validation">Pattern that we are matching against</param>
		/// <param name="caretPosition">On entry, position of caret in input, on return, corrected position of caret in "fixed" return string</param>
		/// <returns>"Fixed up" version of input, same as input if no corrections made, may be shorter since incomplete matches are dropped</returns>
		public static string FitTextToPattern(string input, string validation, ref int caretPosition)
		{
			if (IsTimePattern(validation))
				return FitTextToTime(input, validation, ref caretPosition);

			StringBuilder output = new StringBuilder();
			string inpch, patch;
			CharacterValidator val;
			bool resolvedCaret = false;

			int i = 0, p = 0;
			// Stops when either string runs out, so input beyond the pattern is dropped and
			// unfilled positions are left for AppendIncompletePattern. Example: with "5551234" and
			// "999-9999", the '1' meets '-', so '-' is written and the '1' is tried again at the
			// next position, giving "555-1234".
			while (i < input.Length && p < validation.Length) // compare characters in input and pattern
			{
				// Record caret position if needed
				if (caretPosition >= 0 && !resolvedCaret && i == caretPosition)
				{
					// Recorded on the first visit to input index i, before any literal inserted at
					// that step, so the caret lands ahead of that literal.
					caretPosition = output.Length;
					resolvedCaret = true;
				}

				// Compare char
				patch = validation.Substring(p, 1);
				// A '/' that is the last pattern character is no escape and is matched as a
				// literal slash. Otherwise Substring(p++, 2) takes "/c" and leaves p on c, so the
				// p++ at the loop end moves past both.
				if (patch[0] == '/' && p < validation.Length - 1)  // slash is escape = input must match next char exactly without regard to pattern
					patch = validation.Substring(p++, 2);
				val = GetCharValidator(patch);
				inpch = input.Substring(i, 1);
				// U and L positions change the input's case before matching, so "a" in a U
				// position is kept as "A".
				if (patch.ToUpper(System.Globalization.CultureInfo.InvariantCulture) == "U")
					inpch = inpch.ToUpper();
				else if (patch.ToUpper(System.Globalization.CultureInfo.InvariantCulture) == "L")
					inpch = inpch.ToLower();
				if (val.IsMatch(inpch)) // input matches pattern, take it
					output.Append(inpch);
				else if (val.Literal) // input is a literal, insert it here
				{
					// For a "/c" pair, c is written and not the slash.
					if (patch.Length == 1)
						output.Append(patch[0]);
					else
						output.Append(patch[1]);
					// back off input comparison ptr since input character didn't match pattern, but went in as a literal
					i--;
				}
				else  // input does not match pattern, drop the character
					p--; // back off pattern since input char was rejected

				// advance pattern and input pointers
				i++;
				p++;
			}

			// Resolve caret if position was beyond output position in the loop
			if (caretPosition >= 0 && !resolvedCaret && i == caretPosition)
				caretPosition = output.Length;

			return output.ToString();
		}

		/// <summary>
		/// Checks the input string against the pattern string and tries to fix up the input as much as possible to "fit" the pattern
		/// </summary>
		/// <param name="input">Actual string that the end user gave as input</param>
		/// <param name="validation">Pattern that we are matching against</param>
		/// <param name="caretPosition">On entry, position of caret in input, on return, corrected position of caret in "fixed" return string</param>
		/// <returns>"Fixed up" version of input, same as input if no corrections made, may be shorter since incomplete matches are dropped</returns>
		private static string FitTextToTime(string input, string validation, ref int caretPosition)
		{
			// regexes for parsing out the things we expect to see in a time
			if (_timeValidatorHM == null)
			{
				// Match is unanchored, so [0-9]+ skips leading non-digits such as ':' or spaces.
				// Group 2 is the rest.
				_timeValidatorHM = new Regex(@"([0-9]+)(.*)");
				_timeValidatorAP = new Regex(@"\b([APap])(.*)");
			}
						
			// Index 6 is the first letter after "99:99 ", so "99:99 AM" gives an uppercase suffix.
			bool timeFormatUppercase = validation.Length > 6 && validation[6] == 'A';
			// Only the exact "99:99" is 24-hour; the 12-hour forms cap the hour at 12.
			int maxHour = validation == "99:99" ? 23 : 12;

			bool expectColonInOutput = false;
			bool expectLeadingZeroMinutes = false;
			bool expectAPSuffix = false;
			string hour = null, minutes = null, apsuffix = null;

			string inputTail = input;

			// Take out hour and possibly minute
			Match m;
			// Example with "99:99 am" and "930p": "930" is cut to "93", and since 93 > 12 the hour
			// becomes "9" with "3" put back. The minutes are then "30" with "p" left over, giving
			// " 9:30 p". ValidateText's padding then adds "m", giving " 9:30 pm".
			for (int part = 1; part <= 2; part++)
			{
				// A colon is written only when something follows the hour.
				if (part == 2 && inputTail.Length > 0)
					expectColonInOutput = true;
				m = _timeValidatorHM.Match(inputTail);
				if (m.Success)
				{
					string value = m.Groups[1].ToString();
					inputTail = m.Groups[2].ToString();
					// Force legal hour/minutes -- if more than 2 digits passed, push extras back on stack
					if (value.Length > 2)
					{
						// Digits past the first two go back to the tail and are read as the next
						// part.
						inputTail = value.Substring(2) + inputTail; // push back on stack
						value = value.Substring(0, 2); // keep just the first two digits
					}
					// An out-of-range pair keeps only its first digit.
					if (int.Parse(value) > ((part == 1) ? maxHour : 59))
					{
						inputTail = value.Substring(1) + inputTail; // push back on stack
						value = value.Substring(0, 1); // keep just the first digit
					}
					if (part == 1)
						hour = value;
					else
					{
						minutes = value;
						// Single-digit minutes get a leading zero only once more input follows. So
						// "9:5" stays as " 9:5", while "9:5p" becomes " 9:05 p".
						if (inputTail.Length > 0)
							expectLeadingZeroMinutes = true;
					}
				}
			}

			// Take out AM/PM
			m = _timeValidatorAP.Match(inputTail);
			if (m.Success)
			{
				apsuffix = m.Groups[1].ToString();
				inputTail = m.Groups[2].ToString();
				// Text after the a/p letter means the suffix is being completed, so the part of
				// the pattern after index 7 is appended below.
				if (inputTail.Length > 0)
					expectAPSuffix = true;
				if (timeFormatUppercase)
					apsuffix = apsuffix.ToUpper();
				else
					apsuffix = apsuffix.ToLower();
			}

			// Reconstruct the time in fixed-up fashion 
			StringBuilder output = new StringBuilder();
			// No hour gives empty output. The suffix is written only for 12-hour patterns, and
			// only after minutes.
			if (!string.IsNullOrEmpty(hour))
			{
				// A one-digit hour is padded to " 9". The caret moves with it unless the input
				// already began with a space.
				if (hour.Length == 1)
				{
					output.Append(' ');
					if (input.Length > 0 && input[0] != ' ' && caretPosition >= 0)
						caretPosition++;
				}
				output.Append(hour);
				if (expectColonInOutput)
				{
					output.Append(':');
					// The caret shifts for an inserted colon only when the user typed none.
					if (input.IndexOf(':') == -1 && caretPosition >= output.Length)
						caretPosition++;
				}
				if (!string.IsNullOrEmpty(minutes))
				{
					if (expectLeadingZeroMinutes && minutes.Length == 1)
						output.Append('0');
					output.Append(minutes);
					if (maxHour == 12)
					{
						if (expectLeadingZeroMinutes)
						{
							output.Append(' ');
							if (caretPosition >= output.Length)
								caretPosition++;
						}
						if (!string.IsNullOrEmpty(apsuffix))
						{
							output.Append(apsuffix);
							if (caretPosition >= output.Length)
								caretPosition += apsuffix.Length;
						}
						if (expectAPSuffix && validation.Length > 7)
							output.Append(validation.Substring(7)); // add stuff after "am" if it exists
					}
				}
			}
			return output.ToString();
		}

		private static Regex _timeValidatorHM;
		private static Regex _timeValidatorAP;

		/// <summary>
		/// Pads inp to the full pattern: placeholder positions become spaces and literals are
		/// copied, with "/c" giving c. inp must be no longer than GetPatternLength(pat), or pat[p]
		/// reads past the end. Example: "(555" with "(999) 999-9999" gives "(555)    -    ".
		/// </summary>
		public static string AppendIncompletePattern(string inp, string pat) {
			int iLen = inp.Length;
			int pLen = pat.Length;

			// Find where we are up to in the pattern
			int p = 0;
			// Each input character uses one pattern position, or two for an escape pair.
			for (int i = 0; i < iLen; i++) {
				if (pat[p] == '/')
					p++; // skip escape char on both input len and pattern ptr when present in pattern
				p++;
			}

			char patChar, outChar;
			StringBuilder sb = new StringBuilder(inp, pLen);
			while (p < pLen)
			{
				patChar = char.ToUpper(pat[p], System.Globalization.CultureInfo.InvariantCulture);
				if (patChar == 'X' || patChar == '9' || patChar == 'L' || patChar == 'U' || patChar == 'A' || patChar == 'N' || patChar == 'H')
					outChar = ' '; // pad answer with spaces to make it fit pattern
				else
				{
					// handle /x character literal placement
					if ((patChar == '/') && p < pat.Length - 1)
					{
						patChar = pat[++p];
					}
					else
					{
						patChar = pat[p];
					}
					outChar = patChar;
				}
				sb.Append(outChar);
				p++;
			}
			return sb.ToString();
		}

		// returns the number of characters allowed in the input determined by the pattern
		public static int GetPatternLength(string pat) {
			int iLen = 0;
			int pLen = pat.Length;
			// Example: "99/-99" allows 5 characters. A trailing lone '/' still counts as one,
			// which matches its literal handling.
			for (int p = 0; p < pLen; p++) {
				if (pat[p] == '/')
					p++; // skip escape char on both input len and pattern ptr when present in pattern
				iLen++;
				}
			return iLen;
			}
			#endregion
		}
	}
