using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Threading;
using EvmeDex.Examples.Interview;
using EvmeDex.Server.Engine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvmeDex.Tests.Engine
{
	/// <summary>
	/// Does the page's part for one engine in a test, as examples/Interview does: the page settings and script
	/// objects (installed once per process, since the engine reads them once), the engine's events, and the
	/// dispatcher its timers post to.
	/// </summary>
	public sealed class EngineHost
	{
		/// <summary>
		/// The address the tests' data service listens on (HDDataSources "Service").
		/// </summary>
		public static readonly int DataServicePort = FreePort();

		static EngineHost()
		{
			PageScripts.Install(templateLocator: "tests",
				dataSources: new Dictionary<string, string> { { "Service", "http://127.0.0.1:" + DataServicePort + "/" } });
		}

		public readonly EvmeDex.Server.Engine.Engine Engine;
		public readonly List<string> Errors = new List<string>();
		public readonly List<string> Navigations = new List<string>();
		public int Completions;
		/// <summary>
		/// What the InterviewComplete subscriber answers.
		/// </summary>
		public bool CancelFinish;

		/// <summary>
		/// Creates the engine for a template class of this test assembly (or downloaded from downloadPath), loads
		/// the answers given, and completes answer loading.
		/// </summary>
		public EngineHost(string templateName, string downloadPath = "", string assemblyName = null, Action<EvmeDex.Server.Engine.Engine> loadAnswers = null)
		{
			PageScripts.Messages.Clear();
			Engine = new EvmeDex.Server.Engine.Engine(downloadPath, templateName, assemblyName ?? typeof(EngineHost).Assembly.FullName);
			Engine.DisableFinishWarning = true;
			Engine.ChangeUIState += (s, e) => { if (e.State == UIState.Error) Errors.Add(e.Message); };
			Engine.PreNavigateJSAPI += (s, e) => { Navigations.Add(e.TargetName); e.Continue(); };
			Engine.InterviewComplete += (s, e) => { Completions++; e.Cancel = CancelFinish; };
			loadAnswers?.Invoke(Engine);
			Engine.AnswerLoadingComplete();
			Pump();
		}

		public EvmeDex.Server.Engine.Interview Interview => Engine.CurrentInterview;

		public InterviewNode Current => Interview.CurrentNode;

		public DialogItemNode Item(string name) => Current.ItemNodes[name];

		/// <summary>
		/// Messages the engine showed through the page's HDAPI.ShowMessageBox.
		/// </summary>
		public static List<string> Messages => PageScripts.Messages;

		/// <summary>
		/// Runs one navigation command (e.g. Interview.GotoNext) and returns what its continuation reported.
		/// </summary>
		public (bool ok, string message) Go(Action<string, EvmeDex.Server.Engine.Engine.NavigationDelegateContinuationDel> command)
		{
			(bool, string) result = (false, "continuation not called");
			command(string.Empty, (ok, message) => result = (ok, message));
			Pump();
			return result;
		}

		/// <summary>
		/// Runs the dispatcher until what the engine posted (its refresh and focus timers) has run. Mono's
		/// Dispatcher can drop the mark of a post from another thread, so the frame ends on a repeating timer
		/// and the priorities the engine and the data client post at are marked again from this thread.
		/// </summary>
		public static void Pump(int milliseconds = 0)
		{
			DispatcherFrame frame = new DispatcherFrame();
			DispatcherTimer done = new DispatcherTimer(DispatcherPriority.SystemIdle) { Interval = TimeSpan.FromMilliseconds(Math.Max(1, milliseconds)) };
			done.Tick += (s, e) => { done.Stop(); frame.Continue = false; };
			foreach (DispatcherPriority priority in new[] { DispatcherPriority.Normal, DispatcherPriority.Background })
				Dispatcher.CurrentDispatcher.BeginInvoke(priority, (Action)(() => { }));
			done.Start();
			Dispatcher.PushFrame(frame);
		}

		internal static int FreePort()
		{
			var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			listener.Start();
			int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}
}
