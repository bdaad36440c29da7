/*
 * Provides static access to the locale functions of a browser-side script object, PRISARA$.Locale,
 * for text lookup, number and date formatting, and parsing. Every method forwards its arguments to
 * the script function of the same name through ScriptObject.Invoke and casts the result back to a
 * .NET type. The script object is looked up once and kept in a static field. GetStr also keeps a
 * static cache of looked-up strings, so each text id goes to the browser only once.
 */
using System;
using System.Collections.Generic;
using System.Windows.Browser;

namespace EvmeDex.Server.Engine
{
	public static class Locale
	{
		static ScriptObject _browserLocale = null;

		/// <summary>
		/// Resolved lazily on first use and cached; the page script must define PRISARA$.Locale
		/// before any locale call, or the cast or lookup fails.
		/// </summary>
		private static ScriptObject BrowserLocale()
		{
			if (_browserLocale == null) {
				ScriptObject prisaraNameSpace = (ScriptObject)HtmlPage.Window.GetProperty("PRISARA$");
				_browserLocale = (ScriptObject)prisaraNameSpace.GetProperty("Locale");
			}
			return _browserLocale;
		}

        static Dictionary<string, string> _cache = new Dictionary<string, string>();

        /// <summary>
        /// Returns null for a null or empty id. The unformatted text is cached per id, and for ids
        /// starting with "navb_" (any case) every ampersand is removed before caching. Substitution
        /// happens only when arguments are passed and the text contains "{0}", and it formats a
        /// copy; for example, cached "Item {0}" with "a" returns "Item a" and leaves the cache
        /// unchanged.
        /// </summary>
        public static string GetStr(string textid, params string[] subs)
		{
			if (string.IsNullOrEmpty(textid))
				return null;
            string txt;
            if (!_cache.TryGetValue(textid, out txt)) {
                txt = (string)BrowserLocale().Invoke("GetStr", textid);
                if (textid.StartsWith("navb_", StringComparison.OrdinalIgnoreCase))
                    txt = txt.Replace("&", "");
                _cache[textid] = txt;
            }
            if (subs.Length > 0 && txt.Contains("{0}"))
                txt = string.Format(txt, subs);
			return txt;
		}

		public static string GetArrayMember(string aryName, int index)
		{
			return (string)BrowserLocale().Invoke("GetArrayMember", aryName, index);
		}

		public static string GetMonthName(int m, bool bAbbreviate)
		{
			return (string)BrowserLocale().Invoke("GetMonthName", m, bAbbreviate);
		}

		public static string GetWeekdayName(int d, bool bAbbreviate)
		{
			return (string)BrowserLocale().Invoke("GetWeekdayName", d, bAbbreviate);
		}

		public static string SpellNum(double value, string strZero, bool bOrdinal)
		{
			return (string)BrowserLocale().Invoke("SpellNum", value, strZero, bOrdinal);
		}

		public static string FormatNumber(double value, int nDecPlaces, bool bThousandsSep, bool bZeroPad, 
			bool bNativeDigits, bool bOrdinal)
		{
			return (string)BrowserLocale().Invoke("FormatNumber", value, nDecPlaces, bThousandsSep, bZeroPad,
				bNativeDigits, bOrdinal);
		}

		public static string FormatNumberDef(double value, int nDecPlaces)
		{
			return (string)BrowserLocale().Invoke("FormatNumberDef", value, nDecPlaces);
		}

		public static string FormatDate(int d, int m, int y, bool bLong)
		{
			return (string)BrowserLocale().Invoke("FormatDate", d, m, y, bLong);
		}

		public static bool DayIsFirst()
		{
			return (bool)BrowserLocale().Invoke("DayIsFirst");
		}

		/// <summary>
		/// A string result means the text could not be parsed (false, null value), and a null
		/// result is a successful parse that gives no date (true, null). Any other result is
		/// converted from the script date and then to local time.
		/// </summary>
		public static bool ParseDate(string str, out DateTime? value)
		{
			object dateOrReason = BrowserLocale().Invoke("ParseDate", str);
			if (dateOrReason is string) {
				value = null;
				return false;
			} else if (dateOrReason == null) {
				value = null;
				return true;
			} else {
				value = ((ScriptObject)dateOrReason).ConvertTo<DateTime>();
				value = value.Value.ToLocalTime();
				return true;
			}
		}

		/// <summary>
		/// A null result is a successful parse that gives no number. A NaN result returns false,
		/// and value is still set to NaN.
		/// </summary>
		public static bool ParseNumber(string str, out double? value)
		{
			object numOrNull = BrowserLocale().Invoke("ParseNumber", str);
			if (numOrNull == null) {
				value = null;
				return true;
			}
			value = (double)numOrNull;
			return !double.IsNaN(value.Value);
		}

		public static string FormatTextVal(string value, string formatExample)
		{
			return (string)BrowserLocale().Invoke("FormatTextVal", value, formatExample);
		}

		public static string FormatNumVal(double value, string formatExample, int decimalPlaces)
		{
			return (string)BrowserLocale().Invoke("FormatNumVal", value, formatExample, decimalPlaces);
		}

		public static string FormatDateVal(DateTime value, string formatExample)
		{
			return (string)BrowserLocale().Invoke("FormatDateVal", value, formatExample);
		}

		public static string FormatTFVal(bool value, string formatExample)
		{
			return (string)BrowserLocale().Invoke("FormatTFVal", value, formatExample);
		}

		public static string FormatList(string[] value, string formatExample)
		{
			return (string)BrowserLocale().Invoke("FormatList", value, formatExample);
		}

		public static bool IsListFormat(string formatExample)
		{
			return (bool)BrowserLocale().Invoke("IsListFormat", formatExample);
		}
	}
}
