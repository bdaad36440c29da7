/*
 * Gives browser script culture-aware number and date parsing and formatting through
 * ScriptableMember methods. A single static culture, starting as the thread's current culture, is
 * shared by every instance. SetLocale replaces it along with the thread's culture, and every other
 * method reads it. Parse failures come back as NaN or null rather than exceptions.
 */
using System;
using System.Windows.Browser;
using System.Globalization;
using System.Threading;

namespace EvmeDex.Server.Engine
{
	public class LocaleHelper
	{
		private static CultureInfo currentLocale = CultureInfo.CurrentCulture;

		[ScriptableMember]
		public string GetLocale() { return LocaleHelper.currentLocale.Name; }

		[ScriptableMember]
		public bool SetLocale(string localeID)
		{
			// An invalid culture name makes the constructor throw; the fallback is the UI culture
			// and the thread culture is left unchanged.
			try {
				LocaleHelper.currentLocale = new CultureInfo(localeID);
				Thread.CurrentThread.CurrentCulture = LocaleHelper.currentLocale;
				return true;
			}
			catch (Exception) {
				LocaleHelper.currentLocale = CultureInfo.CurrentUICulture;
				return false;
			}
		}
	
		[ScriptableMember]
		public double InterpretNum(string str)
		{
			double num;
			if (double.TryParse(str, NumberStyles.Number, LocaleHelper.currentLocale, out num))
				return num;
			else
				return double.NaN;
		}

		[ScriptableMember]
		public object InterpretDate(string str)
		{
			DateTime dt;
			// NoCurrentDateDefault makes a time-only string parse to 1 January of year 1, so the
			// check below turns such input into null, as it does for text that is not a date.
			if (DateTime.TryParse(str, LocaleHelper.currentLocale, DateTimeStyles.AssumeLocal|DateTimeStyles.NoCurrentDateDefault|DateTimeStyles.AllowWhiteSpaces, out dt)) {
				if (dt.Year != 1 || dt.Month != 1 || dt.Day != 1)
					return dt;
			}
			return null;
		}

		[ScriptableMember]
		public string FormatNum(double number, int NumDigitsAfterDecimal, bool GroupDigits)
		{
			// 2 decimals gives "0.00", -1 gives up to seven optional decimals, and 0 or other
			// values give a whole number. Grouping prefixes "#,", so 1234.5 with 2 decimals and
			// grouping gives 1,234.50 where commas group digits and a period marks the decimal.
			string fmtStr = "0";
			if (NumDigitsAfterDecimal > 0) {
				fmtStr += ".";
				for (int i = 0; i < NumDigitsAfterDecimal; ++i)
					fmtStr += "0";
			}
			else if (NumDigitsAfterDecimal == -1) {
				fmtStr += ".#######";
			}
			if (GroupDigits)
				fmtStr = "#," + fmtStr;

			return number.ToString(fmtStr, LocaleHelper.currentLocale);
		}

		[ScriptableMember]
		public string GetMonthName(int m, bool abbr)
		{
			// m is 0-based, but GetAbbreviatedMonthName expects 1-based
			if (abbr)
				return LocaleHelper.currentLocale.DateTimeFormat.GetAbbreviatedMonthName(m + 1);
			else
				return LocaleHelper.currentLocale.DateTimeFormat.GetMonthName(m + 1);
		}

		[ScriptableMember]
		public string GetWeekdayName(int d, bool abbr)
		{
			// d == DayOfWeek, apparently -- not 1-based.
			DayOfWeek dayOfWeek = (DayOfWeek)d;
			if (abbr)
				return LocaleHelper.currentLocale.DateTimeFormat.GetAbbreviatedDayName(dayOfWeek);
			else
				return LocaleHelper.currentLocale.DateTimeFormat.GetDayName(dayOfWeek);
		}

		[ScriptableMember]
		public string FormatDate(int d, int m, int y, bool bLong)
		{
			// An impossible date such as day 31 of month 2 makes the DateTime constructor throw.
			DateTime dt = new DateTime(y, m, d);
			if (bLong)
				return dt.ToString("D", LocaleHelper.currentLocale);
			else
				return dt.ToString("d", LocaleHelper.currentLocale);
		}

		[ScriptableMember]
		public bool DayFirst()
		{
			// A culture that reads day first parses "1/2/2003" with Day 1; a month-first culture
			// gives Day 2.
			return (DateTime.Parse("1/2/2003", LocaleHelper.currentLocale).Day == 1);
		}

		[ScriptableMember]
		public byte FirstDOW()
		{
			// DayOfWeek numbering starts at Sunday as 0.
			return (byte)LocaleHelper.currentLocale.DateTimeFormat.FirstDayOfWeek;
		}

		[ScriptableMember]
		public string DecimalSeparator()
		{
			return LocaleHelper.currentLocale.NumberFormat.NumberDecimalSeparator;
		}

		[ScriptableMember]
		public string DigitSeparator()
		{
			return LocaleHelper.currentLocale.NumberFormat.NumberGroupSeparator;
		}
	}
}
