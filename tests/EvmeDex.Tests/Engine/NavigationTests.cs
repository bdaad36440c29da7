using System.Collections.Generic;
using System.Linq;
using EvmeDex.Server.Engine;
using Xunit;

namespace EvmeDex.Tests.Engine
{
	public class NavigationTests
	{
		/// <summary>
		/// Demo with the first child fully answered and the second half answered: outline Client, Children[0],
		/// Children[1] (and the new row).
		/// </summary>
		static EngineHost Start()
		{
			return new EngineHost("Demo", loadAnswers: e =>
			{
				e.LoadAnswerValue("Child Name", new TextValue("Bo"), 0);
				e.LoadAnswerValue("Child Age", new NumberValue(5), 0);
				e.LoadAnswerValue("Child Name", new TextValue("Cy"), 1);
			});
		}

		static string At(EngineHost host)
		{
			return host.Current.Title + string.Concat(host.Current.Indices.Select(i => "[" + i + "]"));
		}

		[Fact]
		public void NavigatesNextPreviousFirstLastAndUnanswered()
		{
			var host = Start();
			var moves = new (System.Action<string, EvmeDex.Server.Engine.Engine.NavigationDelegateContinuationDel> command, string to)[]
			{
				(host.Interview.GotoNext, "Children[0]"), (host.Interview.GotoNext, "Children[1]"), (host.Interview.GotoPrev, "Children[0]"),
				(host.Interview.GotoFirst, "Client"), (host.Interview.GotoLast, "Children[1]"),
				// The unanswered moves skip the fully answered Children[0].
				(host.Interview.GotoPrevUnans, "Client"), (host.Interview.GotoNextUnans, "Children[1]")
			};
			foreach (var move in moves)
			{
				Assert.True(host.Go(move.command).ok);
				Assert.Equal(move.to, At(host));
			}
			Assert.Equal(new[] { "Children", "Children", "Children", "Main", "Children", "Main", "Children" }, host.Navigations);
			Assert.Empty(host.Errors);
		}

		[Fact]
		public void JumpsToOutlineNodeAndReturnsToBookmark()
		{
			var host = Start();
			InterviewNode second = host.Interview.Root.OutlineChildren.Last().OutlineChildren.ElementAt(1);
			Assert.True(host.Go((m, cb) => second.NavigateTo(true, m, cb)).ok);
			Assert.Equal("Children[1]", At(host));

			string bookmark = host.Engine.GetBookmark();
			host.Go(host.Interview.GotoFirst);
			// Until the page shows the outline, a bookmark is only queued.
			host.Engine.GotoBookmark(bookmark);
			Assert.Equal("Client", At(host));
			host.Interview.RefreshOutline += (s, e) => { };
			host.Engine.GotoBookmark(host.Engine.QueuedBookmark);
			EngineHost.Pump();
			Assert.Equal("Children[1]", At(host));
		}

		[Fact]
		public void ReassertedFocusKeepsTheFocusedChoice()
		{
			// Radio buttons (Demo's Colour) and check boxes (Formatting's Colours), as the page reasserts focus after a
			// page-mode switch.
			foreach (var (template, item, option) in new[] { ("Demo", "Colour", "Red"), ("Formatting", "Colours", "Blue") })
			{
				var host = new EngineHost(template);
				var entered = new List<string>();
				DialogItemNode node = host.Item(item);
				node.FocusEntering += (s, e) => entered.Add(e.OptionName);
				node.SetFocus(option);
				host.Current.ReassertFocus(FocusDirection.Forward);
				EngineHost.Pump();
				Assert.Equal(new[] { option }, entered);
			}
		}

		[Fact]
		public void RefusedMoveToAFocusedItemIsShown()
		{
			// On the single page, focusing Remark goes past Account, whose required Full Name is unanswered.
			var host = new EngineHost("Scripts");
			string message = "";
			Assert.True(host.Interview.SetPageMode(PageMode.SinglePage, ref message, true));
			host.Interview.Update();
			host.Interview.Root.Children[1].ItemNodes["Remark"].SetFocus(null);
			EngineHost.Pump();
			Assert.Contains("has required questions that are not answered", Assert.Single(EngineHost.Messages));
		}

		[Fact]
		public void FinishRaisesInterviewCompleteUnlessCancelled()
		{
			var host = Start();
			int closings = 0;
			host.Interview.Closing += (s, e) => closings++;
			host.CancelFinish = true;
			Assert.True(host.Go(host.Interview.Finish).ok);
			Assert.Equal((1, 0), (host.Completions, closings));
			Assert.Equal("{Finish Button}", host.Navigations.Last());
			Assert.Equal("Client", At(host));

			host.CancelFinish = false;
			host.Go(host.Interview.Finish);
			Assert.Equal((2, 1), (host.Completions, closings));
			// Next on the last dialog finishes too.
			host.Go(host.Interview.GotoLast);
			Assert.True(host.Go(host.Interview.GotoNext).ok);
			Assert.Equal((3, 2), (host.Completions, closings));
		}
	}
}
