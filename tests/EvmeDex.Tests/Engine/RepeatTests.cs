/*
 * Checks how the interview builds and edits the rows of a repeated dialog against the stored
 * answers of its variables. Each test loads answers into the Demo or Roster template, finds the
 * repeat node under the interview root, runs a row command and pumps the dispatcher so the posted
 * navigation runs before it checks which node is current. Rows reads each row's text answer back
 * from the engine and NumberOfChildren reads the Number Of Children answer, so the checks compare
 * the outline with the stored answers. Row indices passed to the commands are 0-based.
 */
using System;
using System.Linq;
using EvmeDex.Server.Engine;
using Xunit;
using ValueType = EvmeDex.Server.Engine.ValueType;

namespace EvmeDex.Tests.Engine
{
	/// <summary>
	/// Repeated dialogs: rows counted from the answers, and the row commands of the dialog's context menu and
	/// spreadsheet (add, insert, delete, move, edit), LIMIT.
	/// </summary>
	public class RepeatTests
	{
		static RepeatNode Repeat(EngineHost host)
		{
			// Single throws unless the root holds exactly one repeat node.
			return (RepeatNode)host.Interview.Root.Children.Single(node => node.Type == InterviewNodeType.Repeat);
		}

		/// <summary>
		/// The rows' answers of a repeated text variable, "-" for an unanswered one.
		/// </summary>
		static string Rows(EngineHost host, string name, int count)
		{
			// Reads rows 0 to count - 1 of the named text variable, one engine lookup per row.
			return string.Join(",", Enumerable.Range(0, count).Select(i => host.Engine.GetAnswerValue<TextValue>(name, ValueType.Text, i))
				.Select(value => value.IsAnswered ? value.Value : "-"));
		}

		static double NumberOfChildren(EngineHost host)
		{
			return host.Engine.GetAnswerValue<NumberValue>("Number Of Children", ValueType.Number).Value;
		}

		[Fact]
		public void RowsAreCountedFromTheLongestAnswer()
		{
			var host = new EngineHost("Demo", loadAnswers: e =>
			{
				// Rows 0 and 2 have answers, so row 1 counts too: three answered rows plus one new
				// row.
				e.LoadAnswerValue("Child Name", new TextValue("Ann"), 0);
				e.LoadAnswerValue("Child Age", new NumberValue(5), 2);
			});
			RepeatNode children = Repeat(host);
			Assert.Equal(new[] { false, false, false, true }, children.Children.Select(row => row.New));
			Assert.Equal(3, children.AnsweredIterationCount);
			Assert.Equal(3, NumberOfChildren(host));
		}

		[Fact]
		public void AddGoesToTheNewRow()
		{
			var host = new EngineHost("Demo", loadAnswers: e => e.LoadAnswerValue("Child Name", new TextValue("Ann"), 0));
			RepeatNode children = Repeat(host);
			// The move to the new row is posted, so Pump runs it before the current node is
			// checked.
			Assert.True(children.AddIteration());
			EngineHost.Pump();
			Assert.Same(children.Children[1], host.Current);
			Assert.True(host.Current.New);

			// Answering the new row makes it an answered row, and a fresh new row is added after
			// it.
			host.Item("Child Name").StringAnswer = "Bo";
			Assert.Equal(3, children.Children.Count);
			Assert.False(children.Children[1].New);
			Assert.Equal(2, NumberOfChildren(host));
		}

		[Fact]
		public void InsertMoveAndDeleteShiftTheRowsAnswers()
		{
			var host = new EngineHost("Demo", loadAnswers: e =>
			{
				for (int i = 0; i < 3; i++)
				{
					e.LoadAnswerValue("Child Name", new TextValue("ABC".Substring(i, 1)), i);
					e.LoadAnswerValue("Child Age", new NumberValue(i + 1), i);
				}
			});
			RepeatNode children = Repeat(host);
			// Inserting at 1 shifts B and C down a row, moving C's age from index 2 to 3.
			children.InsertIteration(1);
			EngineHost.Pump();
			Assert.Same(children.Children[1], host.Current);
			host.Item("Child Name").StringAnswer = "X";
			Assert.Equal("A,X,B,C", Rows(host, "Child Name", 4));
			Assert.Equal(3, host.Engine.GetAnswerValue<NumberValue>("Child Age", ValueType.Number, 3).Value);

			// Row 0 (A) goes to index 2, so X and B move up; the moved row becomes current.
			children.MoveIteration(0, 2);
			EngineHost.Pump();
			Assert.Equal("X,B,A,C", Rows(host, "Child Name", 4));
			Assert.Equal(1, host.Engine.GetAnswerValue<NumberValue>("Child Age", ValueType.Number, 2).Value);
			Assert.Same(children.Children[2], host.Current);

			// Deleting the last answered row, shown now, goes back to the row before it.
			host.Go(host.Interview.GotoNext);
			// Deleting the shown row 3 clears its answers and makes row 2 current.
			children.DeleteIteration(3);
			EngineHost.Pump();
			Assert.Equal("X,B,A,-", Rows(host, "Child Name", 4));
			Assert.Same(children.Children[2], host.Current);
			// Deleting row 0 leaves two answered rows, so the count drops to 2 and the outline
			// holds them and one new row.
			children.DeleteIteration(0);
			EngineHost.Pump();
			Assert.Equal("B,A,-", Rows(host, "Child Name", 3));
			Assert.Equal(2, NumberOfChildren(host));
			Assert.Equal(3, children.Children.Count);
		}

		[Fact]
		public void SpreadsheetRowIsEditedOnItsOwnPage()
		{
			var host = new EngineHost("Roster", loadAnswers: e =>
			{
				e.LoadAnswerValue("Kid Name", new TextValue("Ann"), 0);
				e.LoadAnswerValue("Kid Name", new TextValue("Bo"), 1);
			});
			// GotoNext moves from the first dialog to the Kids repeat, shown as a spreadsheet.
			host.Go(host.Interview.GotoNext);
			RepeatNode kids = (RepeatNode)host.Current;
			Assert.True(kids.IsSpreadsheet);
			(bool, string) result = (false, "continuation not called");
			// Editing row 1 opens it as its own page; after Pump the continuation reports success
			// with an empty message.
			kids.EditIteration(1, "", (ok, message) => result = (ok, message));
			EngineHost.Pump();
			Assert.Equal((true, ""), result);
			Assert.True(host.Interview.InEditSpreadsheetRow);
			Assert.Same(kids.Children[1], host.Current);

			host.Item("Kid Age").DoubleAnswer = 7;
			// Leaving the row page returns to the spreadsheet and ends row editing, with the age
			// kept on row 1.
			Assert.True(host.Go(host.Interview.GotoNext).ok);
			Assert.Same(kids, host.Current);
			Assert.False(kids.EditRowMode);
			Assert.Equal(7, host.Engine.GetAnswerValue<NumberValue>("Kid Age", ValueType.Number, 1).Value);
		}

		[Fact]
		public void LimitCapsTheRows()
		{
			var host = new EngineHost("Roster", loadAnswers: e =>
			{
				// With a limit of 2, only two of the three names get rows, no new row is shown and
				// adding is turned off.
				e.LoadAnswerValue("Kid Limit", new NumberValue(2));
				for (int i = 0; i < 3; i++)
					e.LoadAnswerValue("Kid Name", new TextValue("ABC".Substring(i, 1)), i);
			});
			RepeatNode kids = Repeat(host);
			Assert.Equal(2, kids.Children.Count);
			Assert.DoesNotContain(kids.Children, row => row.New);
			Assert.False(kids.AddingIterationsIsEnabled);
			// The insert is refused: the stored names and the row count stay the same.
			kids.InsertIteration(0);
			Assert.Equal("A,B,C", Rows(host, "Kid Name", 3));
			Assert.Equal(2, kids.Children.Count);

			// Raising the limit to 5 brings back the third row and a new one; the repeat node is
			// looked up again after the change.
			host.Item("Kid Limit").DoubleAnswer = 5;
			kids = Repeat(host);
			Assert.Equal(new[] { false, false, false, true }, kids.Children.Select(row => row.New));
			Assert.True(kids.AddingIterationsIsEnabled);
		}
	}
}
