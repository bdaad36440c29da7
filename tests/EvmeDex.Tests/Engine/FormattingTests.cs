/*
 * Tests of the "Formatting" template: merge formatting through IRuntime.FormatValue, dot codes
 * turned into HTML in alert messages, preferences and help resources, and answer parsing under the
 * page's locale. Each test builds its own EngineHost. Tests that depend on the locale run inside
 * WithLocale, which puts the earlier locale back afterwards. Direct FormatValue calls sit between
 * PushUnans and PopUnans.
 */
using System;
using System.Linq;
using System.Text;
using EvmeDex.Server.Engine;
using Xunit;

namespace EvmeDex.Tests.Engine
{
	/// <summary>
	/// Merge formatting, dot codes to HTML, preferences, help resources and the page's locale ("Formatting" template).
	/// </summary>
	public class FormattingTests
	{
		/// <summary>
		/// Runs body with the page's locale (LocaleHelper.SetLocale, as the page script set it) switched to name.
		/// </summary>
		static void WithLocale(string name, Action body)
		{
			var page = new LocaleHelper();
			// The locale is read before switching so that the finally block can restore it even
			// when body throws; tests run one at a time in a shared process, so a leaked locale
			// would affect later tests.
			string previous = page.GetLocale();
			page.SetLocale(name);
			try
			{
				body();
			}
			finally
			{
				page.SetLocale(previous);
			}
		}

		static MergeFormat Format(params string[] format)
		{
			// Width 0, space padding and left alignment, with null in the slot that the "n/a" case
			// below fills, so only the given format strings shape the result.
			return new MergeFormat(0, ' ', MergeAlignment.Left, null, null, format);
		}

		[Fact]
		public void MergeFormatsAnswersAndUnansweredPlaceholders()
		{
			WithLocale("en-US", () =>
			{
				var host = new EngineHost("Formatting");
				Assert.Empty(host.Errors);
				IRuntime rt = host.Engine;
				rt.PushUnans();
				// "9,999.00" with "2" renders 1234.5 as "1,234.50", which is 8 characters; right
				// alignment in width 10 pads it on the left with two '*'.
				Assert.Equal("**1,234.50", rt.FormatValue(new NumberValue(1234.5), "Amount", null, new MergeFormat(10, '*', MergeAlignment.Right, null, null, new[] { "9,999.00", "2" })));
				Assert.Equal("1234.50", rt.FormatValue(new NumberValue(1234.5), "Amount", null, null));
				Assert.Equal("Wednesday, January 31, 2024", rt.FormatValue(new DateValue(2024, 1, 31), "Due", null, Format("June 3, 1990")));
				Assert.Equal("No", rt.FormatValue(new TrueFalseValue(false), "Paid", null, Format("Yes/No")));
				Assert.Equal("Red, Blue, and Green", rt.FormatValue(new MultipleChoiceValue(new[] { "Red", "Blue", "Green" }), "Colours", null, Format(null, "a, b, and c")));
				// The characters < and > become %%lt%% and %%gt%% markers here; the HTML processor
				// later turns them into entities, as "1 %%lt%% 2" becomes "1 &lt; 2" in
				// DotCodesBecomeHtml.
				Assert.Equal("A%%lt%%B%%gt%%", rt.FormatValue(new TextValue("A<B>"), "Client", null, null));

				// An unanswered value gives a placeholder: the bracketed variable name for Amount,
				// and "(no note)" for Note. A MergeFormat with unanswered text replaces that with
				// "n/a".
				Assert.Equal("[Amount]", rt.FormatValue(NumberValue.Unanswered, "Amount", null, null));
				Assert.Equal("(no note)", rt.FormatValue(TextValue.Unanswered, "Note", null, null));
				Assert.Equal("n/a", rt.FormatValue(TextValue.Unanswered, "Note", null, new MergeFormat(0, ' ', MergeAlignment.Left, "n/a", null, null)));
				rt.PopUnans();

				DialogItemNode amount = host.Item("Amount");
				Assert.Equal("Amount owed by <span style=\"font-weight:bold;\">[Client]</span>", amount.GetCaption(TextLayoutConstraint.AnyLength, DotCode.HTMLProcessor));
				// After the answer changes, Pump runs the engine's refresh, and a fresh node
				// lookup gives a caption with the & escaped.
				host.Item("Client").StringAnswer = "Ann & Lee";
				EngineHost.Pump();
				Assert.Equal("Amount owed by <span style=\"font-weight:bold;\">Ann &amp; Lee</span>", host.Item("Amount").GetCaption(TextLayoutConstraint.AnyLength, DotCode.HTMLProcessor));
			});
		}

		[Fact]
		public void DotCodesBecomeHtml()
		{
			new EngineHost("Formatting");
			// Each Alert lands in EngineHost.Messages in call order, and the final assertion
			// checks all seven in sequence. The relative link resolves against the page address,
			// and the javascript: link is routed through HDAPI._DoWebLinkAction.
			EvmeDex.Server.Engine.Engine.Alert("«.b»Bold«.be» and «.i»italic«.ie»");
			EvmeDex.Server.Engine.Engine.Alert("«.p \"a, b, and c\"»X«.p»Y«.p»Z«.p»«.pe»");
			EvmeDex.Server.Engine.Engine.Alert("See «.w \"http://example.com/a b\"»the site«.we» or «.w \"help.html\"»help«.we»");
			EvmeDex.Server.Engine.Engine.Alert("«.w \"javascript:alert(1)\"»run«.we»");
			EvmeDex.Server.Engine.Engine.Alert("1 %%lt%% 2 & 3");
			EvmeDex.Server.Engine.Engine.Alert("«.u»«.x»void«.xe»«.ue»");
			// The inner «.z x» keeps the outer 120%, and each text run gets its own span.
			EvmeDex.Server.Engine.Engine.Alert("«.z +20»big «.z x»same«.ze» big«.ze» plain");
			Assert.Equal(new[]
			{
				"<span style=\"font-weight:bold;\">Bold</span> and <span style=\"font-style:italic;\">italic</span>",
				"X, Y, and Z",
				"See <a href=\"http://example.com/a%20b\" target=\"_blank\">the site</a> or <a href=\"http://127.0.0.1/help.html\" target=\"_blank\">help</a>",
				"<a href=\"javascript:HDAPI._DoWebLinkAction('alert(1)')\">run</a>",
				"1 &lt; 2 &amp; 3",
				"<span style=\"text-decoration:line-through underline;\">void</span>",
				"<span style=\"font-size:120%;\">big </span><span style=\"font-size:120%;\">same</span><span style=\"font-size:120%;\"> big</span> plain",
			}, EngineHost.Messages);
		}

		[Fact]
		public void PreferencesAndHelpResourcesAreRead()
		{
			var host = new EngineHost("Formatting");
			var engine = host.Engine;
			Assert.Equal("More help", engine.GetPreference<string>("HELP BUTTON TEXT"));
			Assert.Equal(40, engine.GetPreference<int>("(MAX_REPEAT_COUNT)"));
			Assert.Equal(500, engine.GetPreference<int>("MAX_STACK_DEPTH"));
			Assert.True(engine.GetPreference<bool>("SERVER_INITIAL_RESOURCE_PANE"));
			Assert.True(engine.GetPreference<bool>("MARK_ANSWER_FIELDS"));
			Assert.Equal(EvmeDex.Server.Engine.Engine.PlaceholderType.BracketedVarName, engine.UnansweredPlaceholder);
			Assert.Equal("More help", host.Current.GetResourceButtonCaption());

			Assert.Equal("Fill in «.i»every«.ie» field.", host.Current.Dialog.Resource.EvaluateText());
			Assert.Equal("Who owes «.b»[Amount]«.be»?", host.Item("Client").Resource.EvaluateText());
			// Answering Amount replaces the "[Amount]" placeholder with "12.00". EvaluateText
			// leaves the dot codes as raw text rather than HTML.
			host.Item("Amount").DoubleAnswer = 12;
			Assert.Equal("Who owes «.b»12.00«.be»?", host.Item("Client").Resource.EvaluateText());
		}

		[Fact]
		public void PageLocaleParsesAndFormatsAnswers()
		{
			WithLocale("de-DE", () =>
			{
				var host = new EngineHost("Formatting");
				DialogItemNode amount = host.Item("Amount");
				string reformatted = null;
				amount.AnswerReformatted += (s, e) => reformatted = e.FormattedAnswer;
				string error;
				// Under de-DE, "1.234,5" reads the dot as grouping and the comma as the decimal
				// separator, giving 1234.5. AnswerReformatted then reports "1234,50", without
				// grouping.
				Assert.Equal(SetAnswerResult.AnswerWasSet, amount.SetAnswerString("1.234,5", out error));
				Assert.Equal(1234.5, amount.DoubleAnswer);
				Assert.Equal("1234,50", reformatted);
				DialogItemNode due = host.Item("Due");
				due.StringAnswer = "31.01.2024";
				Assert.Equal(new DateTime(2024, 1, 31), due.DateAnswer);
				Assert.Equal("31.01.2024", due.StringAnswer);
				// "1,2,3x" is not a number in this locale, so the answer is refused and the error
				// message is returned.
				Assert.Equal(SetAnswerResult.InvalidAnswer, amount.SetAnswerString("1,2,3x", out error));
				Assert.Equal("Please enter a number.", error);
				IRuntime rt = host.Engine;
				rt.PushUnans();
				// The German pattern "9.999,00" groups with a dot: 1234.5 becomes "1.234,50".
				Assert.Equal("1.234,50", rt.FormatValue(new NumberValue(1234.5), "Amount", null, Format("9.999,00", "2")));
				rt.PopUnans();
			});
		}
	}
}
