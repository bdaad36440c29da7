/*
 * Checks how the scripts of the Scripts template react to answers: dialog scripts that gray, hide
 * and fill items, required items and error text that refuse navigation, script verbs that set
 * other answers and add dialogs to the outline, updating after a failing script, and script links
 * that run a computation or open a popup interview. Each test builds an EngineHost, loads answers
 * or sets them through dialog item nodes, pumps the dispatcher where an update is posted, and
 * reads results back through Number, Date and Text, which fetch unrepeated answers from the
 * engine.
 */
using System;
using System.Linq;
using EvmeDex.Server.Engine;
using Xunit;
using ValueType = EvmeDex.Server.Engine.ValueType;

namespace EvmeDex.Tests.Engine
{
	/// <summary>
	/// Dialog scripts and interview script verbs of the "Scripts" template.
	/// </summary>
	public class ScriptTests
	{
		[Fact]
		public void DialogScriptFlagsAndOptionsFollowAnswers()
		{
			var host = new EngineHost("Scripts");
			Assert.Empty(host.Errors);
			// Account is shown first; before Member is answered Nickname is gray, Secret is hidden
			// and Plan offers only Basic.
			Assert.Equal("Account", host.Current.Title);
			Assert.True(host.Item("Nickname").Gray);
			Assert.True(host.Item("Secret").Hidden);
			Assert.Equal(new[] { "Basic" }, host.Item("Plan").GetOptions().Select(o => o.Name));
			Assert.Equal(new[] { "Member", "Full Name", "Nickname", "Start", "Plan" }, host.Current.AnswerSourceColumns.Select(n => n.DialogItem.Name));

			// Answering Member reruns the dialog script; Pump lets the update run before the
			// checks.
			host.Item("Member").BoolAnswer = true;
			EngineHost.Pump();
			Assert.False(host.Item("Nickname").Gray);
			Assert.False(host.Item("Secret").Hidden);
			var options = host.Item("Plan").GetOptions();
			Assert.Equal(new[] { "Basic", "Gold" }, options.Select(o => o.Name));
			// The added Gold option's prompt is evaluated at once.
			Assert.Equal("Gold plan", options[1].EvaluatePromptImmed());
			Assert.Empty(host.Errors);
		}

		[Fact]
		public void RequireAndErrorTextBlockNavigation()
		{
			var host = new EngineHost("Scripts");
			Assert.True(host.Item("Full Name").Required);
			// Full Name is required and unanswered, so GotoNext fails and Account stays current.
			var result = host.Go(host.Interview.GotoNext);
			Assert.False(result.ok);
			Assert.Equal("The dialog \"Account\" has required questions that are not answered. Answer them before you go on.", result.message);
			Assert.Equal("Account", host.Current.Title);

			host.Item("Full Name").StringAnswer = "Ann Lee";
			// An age of 15 makes the script set the error text, and the root's answer status
			// reports the error too.
			host.Item("Age").DoubleAnswer = 15;
			EngineHost.Pump();
			Assert.Equal("Members must be 18 or older.", host.Current.ErrorText);
			Assert.True(host.Interview.Root.AnsStatus.IsHasErrorText);
			result = host.Go(host.Interview.GotoNext);
			Assert.False(result.ok);
			// The message embeds the error text and breaks the line with CR LF.
			Assert.Equal("The dialog \"Account\" has an error: Members must be 18 or older.\r\nCorrect it before you go on.", result.message);

			host.Item("Age").DoubleAnswer = 30;
			// With the error gone the move succeeds with an empty message.
			Assert.Equal((true, ""), host.Go(host.Interview.GotoNext));
			Assert.NotEqual("Account", host.Current.Title);
			Assert.Empty(host.Errors);
		}

		[Fact]
		public void ScriptVerbsSetValuesAndBuildOutline()
		{
			// Loading these answers runs the script verbs at start, so Account, Remark and Comment
			// become the root's dialogs.
			var host = new EngineHost("Scripts", loadAnswers: e =>
			{
				e.LoadAnswerValue("Age", new NumberValue(30));
				e.LoadAnswerValue("Nickname", new TextValue("Bob"));
				e.LoadAnswerValue("Member", new TrueFalseValue(true));
				e.LoadAnswerValue("Start", new DateValue(2024, 3, 1));
			});
			Assert.Empty(host.Errors);
			Assert.Equal(new[] { "Account", "Remark", "Comment" }, host.Interview.Root.Children.Select(n => n.Variable.Name));
			// Next Age and Prev Age follow Age by one either way: 30 gives 31 and 29. Remark is
			// set to none.
			Assert.Equal(31, Number(host, "Next Age"));
			Assert.Equal(29, Number(host, "Prev Age"));
			Assert.Equal("Bob", Text(host, "Nickname"));
			Assert.Equal("none", Text(host, "Remark"));
			// The expected 28 February 2025 is one day before a year after Start, 1 March 2024.
			Assert.Equal(new DateTime(2025, 2, 28), Date(host, "Term End"));
			// Unchecking Member leaves Term End unanswered.
			host.Item("Member").BoolAnswer = false;
			Assert.False(host.Engine.GetAnswerValue<DateValue>("Term End", ValueType.Date).IsAnswered);

			host.Item("Age").DoubleAnswer = 40;
			Assert.Equal(41, Number(host, "Next Age"));
			// Clearing Age leaves Next Age unanswered rather than set to a number.
			host.Item("Age").DoubleAnswer = null;
			Assert.False(host.Engine.GetAnswerValue<NumberValue>("Next Age", ValueType.Number).IsAnswered);
		}

		[Fact]
		public void InterviewUpdatesAgainAfterAScriptError()
		{
			var host = new EngineHost("Scripts");
			DialogItemNode start = host.Item("Start");
			// DATE OF(DAY OF(Start), MONTH OF(Start), YEAR OF(Start) + 1) fails on 29 February; 21 such errors
			// pass the limit of 20 nested inserts.
			for (int year = 2000; year <= 2080; year += 4)
				start.DateAnswer = new DateTime(year, 2, 29);
			// All those failures still leave a single error in host.Errors.
			Assert.StartsWith("Using the DATE OF function will create an invalid date.", Assert.Single(host.Errors));

			// A valid date updates the interview again: Anniversary falls a year later and no
			// error is added.
			start.DateAnswer = new DateTime(2024, 3, 1);
			Assert.Equal(new DateTime(2025, 3, 1), Date(host, "Anniversary"));
			Assert.Single(host.Errors);
		}

		[Fact]
		public void ScriptLinkRunsComputationAsPopup()
		{
			var host = new EngineHost("Scripts");
			var root = host.Interview;
			// Renew runs a computation without a popup: it returns null, sets Renewed and leaves
			// the root interview current.
			Assert.Null(host.Item("Renew").EvaluateComputedVariable());
			Assert.Equal("yes", Text(host, "Renewed"));
			Assert.Same(root, host.Interview);

			// Edit Address returns a popup interview, which becomes current after Pump.
			var popup = host.Item("Edit Address").EvaluateComputedVariable();
			EngineHost.Pump();
			Assert.Same(popup, host.Interview);
			Assert.True(popup.IsPopup);
			Assert.Equal("Address", popup.CurrentNode.Title);
			popup.CurrentNode.ItemNodes["Street"].StringAnswer = "1 Main St";
			// Closing the popup returns to the root on Account and keeps the Street answered in
			// the popup.
			popup.Close();
			EngineHost.Pump();
			Assert.Same(root, host.Interview);
			Assert.Equal("Account", host.Current.Title);
			Assert.Equal("1 Main St", Text(host, "Street"));
			Assert.Empty(host.Errors);
		}

		static double Number(EngineHost host, string name)
		{
			return host.Engine.GetAnswerValue<NumberValue>(name, ValueType.Number).Value;
		}

		static DateTime Date(EngineHost host, string name)
		{
			return host.Engine.GetAnswerValue<DateValue>(name, ValueType.Date).Value;
		}

		static string Text(EngineHost host, string name)
		{
			return host.Engine.GetAnswerValue<TextValue>(name, ValueType.Text).Value;
		}
	}
}
