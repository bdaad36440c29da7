/*
 * Checks how the engine stores, validates and clears answers when a test sets them through the
 * current dialog's item nodes, as the dialog controls did. Each test builds a fresh EngineHost on
 * the Demo or Answers template class of this assembly, so no answers carry over between tests.
 * Item(name) looks up the node on the host's current dialog, so a test must navigate with Go
 * before it touches the items of a later dialog. Refusals are read back through the
 * SetAnswerResult and its error text, the item's ChangeErrorState events, and the engine's
 * HasValidationErrors and navigation results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvmeDex.Server.Engine;
using Xunit;
using ValueType = EvmeDex.Server.Engine.ValueType;

namespace EvmeDex.Tests.Engine
{
	/// <summary>
	/// Answers set, read and cleared through the dialog's item nodes as the dialog controls did, with the engine's
	/// validation and the page's messages; single-page mode; ERASE ALL (Engine.ClearAnswers).
	/// </summary>
	public class AnswerTests
	{
		[Fact]
		public void AnswersAreSetReadAndClearedPerItemType()
		{
			var host = new EngineHost("Demo");
			host.Item("Client Name").StringAnswer = "Ann";
			host.Item("Client Age").DoubleAnswer = 42;
			host.Item("Start Date").DateAnswer = new DateTime(2024, 1, 31);
			host.Item("Is Married").BoolAnswer = false;
			host.Item("Colour").ListAnswer = new[] { "Blue" };

			// Reads the stored answer from the engine by name and value type rather than through
			// the node, so the assert covers what the node wrote.
			Assert.Equal("Ann", host.Engine.GetAnswerValue<TextValue>("Client Name", ValueType.Text).Value);
			// A number answer read as a string comes back as 42, with no decimals.
			Assert.Equal("42", host.Item("Client Age").StringAnswer);
			Assert.Equal(new DateTime(2024, 1, 31), host.Item("Start Date").DateAnswer);
			Assert.False(host.Item("Is Married").BoolAnswer);
			Assert.Equal(new[] { "Blue" }, host.Item("Colour").ListAnswer);

			// Main's script grays Colour while Is Married is false, and a gray item keeps its answer.
			host.Item("Colour").ClearAnswer();
			Assert.Equal(new[] { "Blue" }, host.Item("Colour").ListAnswer);
			// Is Married goes first, so Colour is no longer grayed when its own ClearAnswer runs
			// and its answer can go.
			foreach (string name in new[] { "Is Married", "Colour", "Client Name", "Client Age", "Start Date" })
				host.Item(name).ClearAnswer();
			Assert.All(host.Current.ItemNodes, item => Assert.False(item.IsAnswered));
			// A cleared number is unanswered in the engine, not zero.
			Assert.False(host.Engine.GetAnswerValue<NumberValue>("Client Age", ValueType.Number).IsAnswered);
		}

		[Fact]
		public void NumbersAreCheckedWithThePageMessages()
		{
			var host = new EngineHost("Demo");
			DialogItemNode age = host.Item("Client Age");
			var shownErrors = new List<string>();
			age.ChangeErrorState += (s, e) => shownErrors.Add(e.ErrorMessage);
			age.DoubleAnswer = 30;
			string error, shown;
			// The text 'abc' fails parsing, while 150 parses but falls outside 0 to 120; each
			// refusal is reported in both the result and the out error.
			Assert.Equal(SetAnswerResult.InvalidAnswer, age.SetAnswerString("abc", out error));
			Assert.Equal("Please enter a number.", error);
			Assert.Equal(SetAnswerResult.OutOfRange, age.SetAnswerString("150", out error));
			Assert.Equal("Please enter a number from 0 to 120.", error);
			// The item's error on screen follows each refusal.
			Assert.Equal(new[] { "Please enter a number.", "Please enter a number from 0 to 120." }, shownErrors);

			// The typed text stays as the item's error, the stored answer is kept, and navigation is refused.
			Assert.False(age.GetAnswerString(out shown));
			Assert.Equal("150", shown);
			Assert.Equal(30, host.Engine.GetAnswerValue<NumberValue>("Client Age", ValueType.Number).Value);
			// Go returns what the continuation reported; the pending invalid text blocks GotoNext
			// even though a valid 30 is stored.
			Assert.Equal((false, "Please correct the answers that are not valid first."), host.Go(host.Interview.GotoNext));
			Assert.Equal(SetAnswerResult.AnswerWasSet, age.SetAnswerString("41", out error));
			// A valid answer removes the pending error, so the next navigation goes through.
			Assert.False(host.Engine.HasValidationErrors());
			Assert.True(host.Go(host.Interview.GotoNext).ok);

			// Weight has one decimal place and only a lower bound of 10: rounding comes before the check.
			DialogItemNode weight = new EngineHost("Answers").Item("Weight");
			// 9.94 rounds to 9.9, which is below 10, so the setter throws with the page message;
			// 9.96 rounds to 10.0, which is accepted and kept in its rounded form.
			Assert.Equal("Please enter a number of at least 10.0.", Assert.Throws<Exception>(() => weight.DoubleAnswer = 9.94).Message);
			weight.DoubleAnswer = 9.96;
			Assert.Equal(10.0, weight.DoubleAnswer);
		}

		[Fact]
		public void BadDateIsRefusedUntilCleared()
		{
			var host = new EngineHost("Demo");
			DialogItemNode date = host.Item("Start Date");
			string error;
			Assert.Equal(SetAnswerResult.AnswerWasSet, date.SetAnswerString("2024-01-31", out error));
			Assert.Equal(new DateTime(2024, 1, 31), date.DateAnswer);
			// There is no 31 February, so the text is refused; the earlier date stays stored while
			// the engine holds a validation error.
			Assert.Equal(SetAnswerResult.InvalidAnswer, date.SetAnswerString("31/02/2024", out error));
			Assert.Equal("Please enter a date.", error);
			Assert.True(host.Engine.HasValidationErrors());
			Assert.Equal(new DateTime(2024, 1, 31), date.DateAnswer);

			// Clearing the item drops both the stored date and the pending error.
			date.ClearAnswer();
			Assert.False(host.Engine.HasValidationErrors());
			Assert.Null(date.DateAnswer);
		}

		[Fact]
		public void TextIsFittedToItsPattern()
		{
			var host = new EngineHost("Answers");
			DialogItemNode phone = host.Item("Phone");
			var reformatted = new List<string>();
			phone.AnswerReformatted += (s, e) => reformatted.Add(e.FormattedAnswer);
			// Ten digits are fitted to the mask and reported as reformatted. Text already in the
			// mask's form raises no event. For '55a5', the 5s fill the first slots and the rest of
			// the mask is left blank.
			phone.StringAnswer = "5551234567";
			phone.StringAnswer = "(555) 123-4567";
			phone.StringAnswer = "55a5";
			Assert.Equal(new[] { "(555) 123-4567", "(555)    -    " }, reformatted);
			Assert.Equal("(555)    -    ", host.Engine.GetAnswerValue<TextValue>("Phone", ValueType.Text).Value);
			// An empty string clears the answer instead of storing an empty mask.
			phone.StringAnswer = "";
			Assert.False(phone.IsAnswered);
		}

		[Fact]
		public void TrueFalseGroupsKeepTheirSelectionRules()
		{
			var host = new EngineHost("Answers");
			// Lists the current dialog's items in order; as the expected arrays show, the last one
			// is None of the Above.
			Func<bool?[]> answers = () => host.Current.ItemNodes.Select(item => item.BoolAnswer).ToArray();
			Func<DialogItemNode> none = () => host.Current.ItemNodes.Single(item => item.NoneOfTheAbove);

			// Pets: single select. Entering it answers the group false, so None of the Above reads selected.
			host.Go(host.Interview.GotoNext);
			Assert.Equal(new bool?[] { false, false, true }, answers());
			host.Item("Has Dog").BoolAnswer = true;
			// In the single-select group, choosing Cat turns Dog off.
			host.Item("Has Cat").BoolAnswer = true;
			Assert.Equal(new bool?[] { false, true, false }, answers());
			none().BoolAnswer = true;
			Assert.Equal(new bool?[] { false, false, true }, answers());

			// Hobbies: multiple select; None of the Above still clears the group.
			host.Go(host.Interview.GotoNext);
			host.Item("Reads").BoolAnswer = true;
			host.Item("Swims").BoolAnswer = true;
			Assert.Equal(new bool?[] { true, true, false }, answers());
			none().BoolAnswer = true;
			Assert.Equal(new bool?[] { false, false, true }, answers());
		}

		[Fact]
		public void MultipleChoiceKeepsOtherOnlyWhereAllowed()
		{
			DialogItemNode fruit = new EngineHost("Answers").Item("Fruit");
			// A text that is not one of Fruit's options becomes its Other answer and also appears
			// in the list; setting the list to a real option drops Other.
			fruit.StringAnswer = "Kiwi";
			Assert.Equal("Kiwi", fruit.OtherAnswer);
			Assert.Equal(new[] { "Kiwi" }, fruit.ListAnswer);
			fruit.ListAnswer = new[] { "Pear" };
			Assert.Null(fruit.OtherAnswer);

			// Colour allows no Other and one choice: what is not an option is dropped.
			DialogItemNode colour = new EngineHost("Demo").Item("Colour");
			// Purple is dropped because it is not an option, and the single-choice item keeps only
			// Green, the first remaining option.
			colour.ListAnswer = new[] { "Purple", "Green", "Red" };
			Assert.Equal(new[] { "Green" }, colour.ListAnswer);
			// Every box unchecked is no answer.
			colour.ListAnswer = new string[0];
			Assert.False(colour.IsAnswered);
		}

		[Fact]
		public void SinglePageModeIsRefusedWhileAnAnswerIsInvalid()
		{
			var host = new EngineHost("Demo");
			host.Item("Client Age").StringAnswer = "abc";
			string message = "";
			// The refusal comes back as false with the message set through ref, and the page mode
			// is left unchanged.
			Assert.False(host.Interview.SetPageMode(PageMode.SinglePage, ref message, true));
			Assert.Equal("Please correct the answers that are not valid first.", message);
			Assert.False(host.Interview.IsSinglePage);

			host.Item("Client Age").ClearAnswer();
			Assert.True(host.Interview.SetPageMode(PageMode.SinglePage, ref message, true));
			// After switching mode, the test calls Update before it navigates; GotoNext then lands
			// on the Children dialog.
			host.Interview.Update();
			Assert.True(host.Go(host.Interview.GotoNext).ok);
			Assert.Equal("Children", host.Current.Title);
			Assert.True(host.Interview.IsSinglePage);
		}

		[Fact]
		public void EraseAllEmptiesTheAnswersAndKeepsReevaluating()
		{
			var host = new EngineHost("Demo", loadAnswers: e =>
			{
				// The DTD set here has to survive ClearAnswers, as the XML check at the end
				// confirms.
				e.SetAnswerDTD("<!ELEMENT AnswerSet ANY>");
				e.LoadAnswerValue("Client Name", new TextValue("Ann"));
				e.LoadAnswerValue("Child Name", new TextValue("Bo"), 0);
				e.LoadAnswerValue("Child Name", new TextValue("Cy"), 1);
			});
			// Pump lets the work the engine posted run before the asserts.
			host.Engine.ClearAnswers();
			EngineHost.Pump();
			RepeatNode children = (RepeatNode)host.Interview.Root.Children[1];
			Assert.Equal("", host.Item("Client Name").StringAnswer);
			// After the erase, the repeat keeps a single new, empty child, and Number Of Children
			// reads 0.
			Assert.True(Assert.Single(children.Children).New);
			Assert.Equal(0, host.Engine.GetAnswerValue<NumberValue>("Number Of Children", ValueType.Number).Value);

			// Answering the new child adds another new child and raises Number Of Children to 1,
			// showing that reevaluation still runs after the erase.
			children.Children[0].ItemNodes["Child Name"].StringAnswer = "Di";
			Assert.Equal(2, children.Children.Count);
			Assert.Equal(1, host.Engine.GetAnswerValue<NumberValue>("Number Of Children", ValueType.Number).Value);
			string xml = host.Engine.GetXMLAnswers(false);
			Assert.Contains("<!ELEMENT AnswerSet ANY>", xml);
			Assert.DoesNotContain("Ann", xml);
		}
	}
}
