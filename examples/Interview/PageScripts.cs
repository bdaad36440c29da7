// Host side of the page the engine ran in (the page itself is not rebuilt): the window settings and the
// script objects HDAPI and PRISARA$.Locale, put on the stand-in HtmlPage of stubs/SilverlightHost.
// The example program and the tests compile this same file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Browser;
using EvmeDex.Server.Engine;

namespace EvmeDex.Examples.Interview
{
	/// <summary>
	/// Installs the page: its settings and script objects.
	/// </summary>
	public static class PageScripts
	{
		/// <summary>
		/// Every message Engine.Alert showed (HDAPI.ShowMessageBox), in order.
		/// </summary>
		public static readonly List<string> Messages = new List<string>();

		/// <summary>
		/// Puts the settings and script objects on the page. Call it before the engine is first used: the
		/// engine reads HDTestInBrowser, HDTemplateLocator, HDDataSources and PRISARA$ only once.
		/// </summary>
		/// <param name="dataSources">Data source addresses by name (HDDataSources), or null for none.</param>
		public static void Install(string templateLocator = null, IDictionary<string, string> dataSources = null)
		{
			HtmlWindow window = HtmlPage.Window;
			window.SetProperty("HDTestInBrowser", false);
			window.SetProperty("HDTemplateLocator", templateLocator);
			window.SetProperty("HDDataSources", dataSources == null ? null : new ScriptObject(dataSources.Select(ds =>
			{
				ScriptObject address = new ScriptObject();
				address.SetProperty("Name", ds.Key);
				address.SetProperty("Address", ds.Value);
				return address;
			}).ToArray()));
			window.SetProperty("HDBaseURLForLinks", null);
			window.SetProperty("HDAPI", new ScriptObject(new Api()));
			ScriptObject prisara = new ScriptObject();
			prisara.SetProperty("Locale", new ScriptObject(new PageLocale()));
			window.SetProperty("PRISARA$", prisara);
			window.ConfirmAnswer = true;
			HtmlPage.Document.DocumentUri = new Uri("http://127.0.0.1/");
		}

		#region Script objects

		/// <summary>
		/// HDAPI: the page's message box records and prints what it is given.
		/// </summary>
		public class Api
		{
			public void ShowMessageBox(string html)
			{
				Messages.Add(html);
				Console.WriteLine(html);
			}
		}

		/// <summary>
		/// PRISARA$.Locale: the page's strings, and number/date parsing and formatting by the engine's LocaleHelper.
		/// </summary>
		public class PageLocale
		{
			private static readonly Dictionary<string, string> Strings = new Dictionary<string, string>
			{
				{ "err_noint", "The template has no interview." },
				{ "err_insrtlev", "Templates are inserted more than 20 levels deep." },
				{ "err_serviceop", "The data service operation failed." },
				{ "val_err", "Please correct the answers that are not valid first." },
				{ "val_dlg_errp", "The dialog \"{0}\" has an error: {1}\r\nCorrect it before you finish." },
				{ "val_dlg_errg", "The dialog \"{0}\" has an error: {1}\r\nCorrect it before you finish." },
				{ "val_dlg_errd", "The dialog \"{0}\" has an error: {1}\r\nCorrect it before you go on." },
				{ "val_reqp", "The dialog \"{0}\" has required questions that are not answered. Answer them before you finish." },
				{ "val_reqg", "The dialog \"{0}\" has required questions that are not answered. Answer them before you finish." },
				{ "val_reqd", "The dialog \"{0}\" has required questions that are not answered. Answer them before you go on." },
				{ "val_invnum", "Please enter a number." },
				{ "val_invdate", "Please enter a date." },
				{ "val_numrng", "Please enter a number from {0} to {1}." },
				{ "val_numgt", "Please enter a number of at least {0}." },
				{ "val_numlt", "Please enter a number of at most {0}." },
				{ "nav_warnfin", "You are about to finish the interview." },
				{ "nav_warnfin_unans", "{0} questions are not answered." },
				{ "nav_warnfin_ok", "Click OK to finish, or Cancel to go back." },
				{ "ui_nota", "None of the above" },
				{ "ui_new", "New" },
				{ "ui_addbtn", "Add" },
				{ "rs_bcap", "Help" }
			};

			private readonly LocaleHelper _helper = new LocaleHelper();

			/// <summary>
			/// The string of that id; an id not in the table comes back as it is.
			/// </summary>
			public string GetStr(string textId)
			{
				string text;
				return Strings.TryGetValue(textId, out text) ? text : textId;
			}

			/// <summary>
			/// Null for blank text, else the number (NaN when it is not one).
			/// </summary>
			public object ParseNumber(string text)
			{
				if (string.IsNullOrWhiteSpace(text))
					return null;
				return _helper.InterpretNum(text);
			}

			/// <summary>
			/// Null for blank text, a reason when it is not a date, else a script Date.
			/// </summary>
			public object ParseDate(string text)
			{
				if (string.IsNullOrWhiteSpace(text))
					return null;
				object date = _helper.InterpretDate(text);
				if (date == null)
					return string.Format("'{0}' is not a date.", text);
				return new ScriptObject(date);
			}

			public string FormatNumberDef(double value, int decimalPlaces)
			{
				return _helper.FormatNum(value, decimalPlaces, false);
			}

			/// <summary>
			/// Digits are grouped when the format example shows the group separator.
			/// </summary>
			public string FormatNumVal(double value, string formatExample, int decimalPlaces)
			{
				return _helper.FormatNum(value, decimalPlaces, formatExample != null && formatExample.Contains(_helper.DigitSeparator()));
			}

			public string FormatDate(int d, int m, int y, bool longFormat)
			{
				return _helper.FormatDate(d, m, y, longFormat);
			}

			/// <summary>
			/// The long date when the format example has a letter (a month name), else the short one.
			/// </summary>
			public string FormatDateVal(DateTime value, string formatExample)
			{
				return _helper.FormatDate(value.Day, value.Month, value.Year, formatExample != null && formatExample.Any(char.IsLetter));
			}

			public string FormatTextVal(string value, string formatExample)
			{
				return value;
			}

			/// <summary>
			/// A "Yes/No" example gives its first word for true and its second for false.
			/// </summary>
			public string FormatTFVal(bool value, string formatExample)
			{
				string[] words = (formatExample ?? string.Empty).Split('/');
				if (words.Length != 2)
					return value.ToString();
				return (value ? words[0] : words[1]).Trim();
			}

			/// <summary>
			/// A list format example reads "a, b, and c": what stands between a and b joins the items, what
			/// stands between b and c goes before the last one.
			/// </summary>
			public bool IsListFormat(string formatExample)
			{
				return formatExample != null && ListFormat.IsMatch(formatExample);
			}

			public string FormatList(string[] value, string formatExample)
			{
				Match example = ListFormat.Match(formatExample);
				if (value.Length < 2)
					return string.Join(string.Empty, value);
				return string.Join(example.Groups[1].Value, value, 0, value.Length - 1) + example.Groups[2].Value + value[value.Length - 1];
			}

			private static readonly Regex ListFormat = new Regex(@"^a(\W+)b(\W+(?:\w+\W+)?)c$");
		}

		#endregion
	}
}
