// The host's part for the engine, as the browser page did it: installs the page's settings and script objects,
// creates the Engine for a template, loads the initial answers, answers the engine's events, pumps the dispatcher
// that the engine's timers post to, walks the interview with Next to the end and finishes it.
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using EvmeDex.Server.Engine;
using EvmeDex.Server.Tmpl_Demo;

namespace EvmeDex.Examples.Interview
{
	class Program
	{
		static int Main(string[] args)
		{
			PageScripts.Install(templateLocator: "demo");
			Engine engine = new Engine(string.Empty, "Demo", typeof(Tmpl_Demo).Assembly.FullName);
			engine.DisableFinishWarning = true;
			engine.ChangeUIState += (s, e) => { if (e.State == UIState.Error) Console.WriteLine("ERROR: " + e.Message); };
			engine.PreNavigateJSAPI += (s, e) => e.Continue();
			engine.InterviewComplete += (s, e) => Console.WriteLine("Interview complete.");

			// Initial answers: name=value, or name[n]=value for iteration n of a repeat (counted from 1).
			var components = new Tmpl_Demo(null).GetComponents();
			foreach (string arg in args)
			{
				int eq = arg.IndexOf('=');
				string name = arg.Substring(0, eq), value = arg.Substring(eq + 1);
				int[] indices = new int[0];
				int bracket = name.IndexOf('[');
				if (bracket > 0)
				{
					indices = new[] { int.Parse(name.Substring(bracket + 1, name.Length - bracket - 2)) - 1 };
					name = name.Substring(0, bracket);
				}
				switch (((Variable)components[name]).ValueType)
				{
					case EvmeDex.Server.Engine.ValueType.Number: engine.LoadAnswerValue(name, new NumberValue(double.Parse(value, CultureInfo.InvariantCulture)), indices); break;
					case EvmeDex.Server.Engine.ValueType.Date: engine.LoadAnswerValue(name, new DateValue(DateTime.Parse(value, CultureInfo.InvariantCulture)), indices); break;
					case EvmeDex.Server.Engine.ValueType.TrueFalse: engine.LoadAnswerValue(name, new TrueFalseValue(bool.Parse(value)), indices); break;
					case EvmeDex.Server.Engine.ValueType.MultipleChoice: engine.LoadAnswerValue(name, new MultipleChoiceValue(value.Split('|')), indices); break;
					default: engine.LoadAnswerValue(name, new TextValue(value), indices); break;
				}
			}
			engine.AnswerLoadingComplete();
			Pump();

			EvmeDex.Server.Engine.Interview interview = engine.CurrentInterview;
			Console.WriteLine("Outline:");
			PrintOutline(interview.Root.OutlineChildren, "  ");
			bool more = true;
			while (more)
			{
				PrintDialog(interview.CurrentNode);
				Console.WriteLine("Progress: " + interview.Progress());
				more = interview.IsNextEnabled && interview.CurrentNode != interview.Navigator.Last;
				if (more)
				{
					interview.GotoNext(string.Empty, (ok, message) => more = ok);
					Pump();
				}
			}
			interview.Finish(string.Empty, (ok, message) => Console.WriteLine(ok ? "Finished." : "Not finished: " + message));
			Pump();
			Console.WriteLine("Answers:");
			Console.WriteLine(engine.GetXMLAnswers(false));
			return 0;
		}

		static void PrintOutline(System.Collections.Generic.IEnumerable<InterviewNode> nodes, string indent)
		{
			foreach (InterviewNode node in nodes)
			{
				Console.WriteLine(indent + node.Caption);
				PrintOutline(node.OutlineChildren, indent + "  ");
			}
		}

		static void PrintDialog(InterviewNode node)
		{
			Console.WriteLine();
			Console.WriteLine("== " + node.Title);
			foreach (DialogItemNode item in node.ItemNodes)
			{
				string answer;
				if (!item.IsAnswered)
					answer = "(unanswered)";
				else if (item.BoolAnswer.HasValue)
					answer = item.BoolAnswer.Value ? "yes" : "no";
				else if (item.ListAnswer != null)
					answer = string.Join(", ", item.ListAnswer);
				else
					item.GetAnswerString(out answer);
				Console.WriteLine("  " + item.Prompt + ": " + answer + (item.Gray ? " (gray)" : string.Empty));
			}
		}

		/// <summary>
		/// Runs the dispatcher until the work the engine posted (its refresh and focus timers) is done. Mono's
		/// Dispatcher can drop the mark of a post from another thread, so the frame ends on a repeating timer
		/// and the engine's priority is marked again from this thread.
		/// </summary>
		static void Pump()
		{
			DispatcherFrame frame = new DispatcherFrame();
			DispatcherTimer done = new DispatcherTimer(DispatcherPriority.SystemIdle) { Interval = TimeSpan.FromMilliseconds(350) };
			done.Tick += (s, e) => { done.Stop(); frame.Continue = false; };
			Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => { }));
			done.Start();
			Dispatcher.PushFrame(frame);
		}
	}
}
