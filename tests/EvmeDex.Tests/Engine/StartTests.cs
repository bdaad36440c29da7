/*
 * Checks how an interview starts and what it saves. EngineHost loads a template, loading answers
 * first when asked, and the tests inspect the outline, current dialog, counts and errors. One test
 * serves a compiled template from a local HttpListener on a background thread, fails its first
 * request and routes download completions through DispatcherContext, so that EngineHost.Pump runs
 * them and the failure surfaces there. The last test parses the answer XML with XDocument.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using System.Xml.Linq;
using EvmeDex.Server.Engine;
using Xunit;

namespace EvmeDex.Tests.Engine
{
	public class StartTests
	{
		[Fact]
		public void StartsInterviewForLoadedTemplate()
		{
			var host = new EngineHost("Demo", loadAnswers: e =>
			{
				e.LoadAnswerValue("Client Name", new TextValue("Ann"));
				e.LoadAnswerValue("Is Married", new TrueFalseValue(false));
				e.LoadAnswerValue("Child Name", new TextValue("Bo"), 0);
				e.LoadAnswerValue("Child Name", new TextValue("Cy"), 1);
			});
			Assert.Empty(host.Errors);
			// The outline follows the ASKs; the repeat holds one row per answered iteration and a new one.
			Assert.Equal(new[] { "Client", "Children" }, host.Interview.Root.OutlineChildren.Select(n => n.Title));
			// Two answered child rows plus the new row.
			Assert.Equal(new[] { false, false, true }, host.Interview.Root.OutlineChildren.Last().OutlineChildren.Select(n => n.New));
			Assert.Equal("Client", host.Current.Title);
			Assert.Equal("Ann", host.Item("Client Name").StringAnswer);
			// Colour is grayed (not married), so it does not count: 2 of 4 on Client, 2 of 4 in the rows.
			Assert.Equal((4, 8), (host.Interview.AnsweredCount, host.Interview.TotalCount));
			Assert.Equal("{\"Answered\":4,\"Total\":8,\"State\":1}", host.Interview.Progress());
			// GotoNext leaves Client for the Children repeat.
			Assert.True(host.Go(host.Interview.GotoNext).ok);
			Assert.Equal("Children", host.Current.Title);
		}

		[Fact]
		public void TemplateThatAsksNothingIsReported()
		{
			var host = new EngineHost("Silent");
			// A template whose interview asks nothing gives just this one error.
			Assert.Equal(new[] { "The template has no interview." }, host.Errors);
		}

		[Fact]
		public void StartsInterviewForDownloadedTemplateAndDownloadsItsInsert()
		{
			byte[] dll;
			// The compiled template is the test assembly's embedded resource ending in
			// .TemplateAssembly.dll; Single fails the test unless there is exactly one.
			using (Stream resource = typeof(StartTests).Assembly.GetManifestResourceStream(typeof(StartTests).Assembly.GetManifestResourceNames().Single(n => n.EndsWith(".TemplateAssembly.dll"))))
			using (MemoryStream bytes = new MemoryStream())
			{
				resource.CopyTo(bytes);
				dll = bytes.ToArray();
			}
			// FreePort supplies the port for a listener on the loopback address.
			string address = "http://127.0.0.1:" + EngineHost.FreePort() + "/";
			var requests = new List<string>();
			var hostMade = new ManualResetEventSlim();
			var listener = new HttpListener();
			listener.Prefixes.Add(address);
			listener.Start();
			// Answers requests on this thread until the listener closes; IsBackground keeps the
			// thread from holding the test process open.
			var server = new Thread(() =>
			{
				try
				{
					while (true)
					{
						// GetContext blocks until a request comes, and once the listener is closed
						// it throws, which the catches below turn into the end of the thread.
						HttpListenerContext context = listener.GetContext();
						lock (requests)
							requests.Add(context.Request.RawUrl);
						// The first request fails once the host is made, so the failure reaches the test's pump.
						if (requests.Count == 1)
						{
							hostMade.Wait(10000);
							context.Response.StatusCode = 404;
						}
						else
							context.Response.OutputStream.Write(dll, 0, dll.Length);
						// Closing the response sends it, 404 or DLL; every later request gets the
						// same DLL bytes, whichever name it asks for.
						context.Response.Close();
					}
				}
				catch (HttpListenerException) { }
				catch (ObjectDisposedException) { }
			}) { IsBackground = true };
			server.Start();
			// Kept so that finally can restore the test thread's context after it is replaced
			// here.
			SynchronizationContext previous = SynchronizationContext.Current;
			// The plug-in delivered download completions on the page's thread.
			SynchronizationContext.SetSynchronizationContext(new DispatcherContext());
			try
			{
				// The address ends in "name=", so the template name is appended to it.
				var host = new EngineHost("Remote Letter", address + "template?name=", "");
				// Only now may the first request fail, after the constructor has returned.
				hostMade.Set();
				// The plug-in hands what the completion throws to the application; here it leaves the pump.
				Exception failure = null;
				// Pumps in 20 ms slices for up to 10 seconds until the failure arrives; the
				// dispatcher wraps it in TargetInvocationException.
				for (DateTime end = DateTime.Now.AddSeconds(10); DateTime.Now < end && failure == null; )
				{
					try { EngineHost.Pump(20); }
					catch (TargetInvocationException e) { failure = e.InnerException; }
				}
				Assert.Equal("Failed to download the compiled template 'Remote Letter.dll'.", failure?.Message);
				// The failed download is no longer counted as incomplete.
				Assert.Equal(0, host.Engine.Templates.IncompleteDownloads);
				// Asking again downloads it again.
				Template root;
				// Asking for the template again returns false and starts a new download.
				Assert.False(host.Engine.Templates.GetTemplate("Remote Letter", "", out root));
				// Waits until the outline holds both dialogs, the template's and its insert's.
				for (DateTime end = DateTime.Now.AddSeconds(10); DateTime.Now < end && host.Interview.Root?.OutlineChildren.Count() != 2; )
					EngineHost.Pump(20);
				Assert.Empty(host.Errors);
				lock (requests)
					Assert.Equal(new[] { "/template?name=Remote+Letter", "/template?name=Remote+Letter", "/template?name=Addendum" }, requests);
				Assert.Equal(new[] { "Letter", "Notes" }, host.Interview.Root.OutlineChildren.Select(n => n.Title));
				Assert.Equal("Letter", host.Current.Title);
			}
			finally
			{
				// Restoring the context and closing the listener end the server loop; Join waits
				// at most 5 seconds for it.
				SynchronizationContext.SetSynchronizationContext(previous);
				listener.Close();
				server.Join(5000);
			}
		}

		[Fact]
		public void SavesAnswersSetAndLeavesUnsavedOut()
		{
			var host = new EngineHost("Demo", loadAnswers: e =>
			{
				// The DTD given before the answers names the document type AnswerSet.
				e.SetAnswerDTD("<!ELEMENT AnswerSet ANY>");
				e.LoadAnswerValue("Client Name", new TextValue("Ann"));
				e.LoadAnswerValue("Is Married", new TrueFalseValue(true), false);
				e.LoadAnswerValue("Child Name", new TextValue("Bo"), 0);
				e.LoadAnswerValue("Child Name", new TextValue("Cy"), 1);
			});
			host.Item("Client Age").DoubleAnswer = 40;
			host.Item("Colour").ListAnswer = new[] { "Blue" };

			XDocument xml = XDocument.Parse(host.Engine.GetXMLAnswers(false));
			Assert.Equal("AnswerSet", xml.DocumentType.Name);
			// ToDictionary throws on a repeated name, so each answer must appear once.
			Dictionary<string, XElement> answers = xml.Root.Elements("Answer").ToDictionary(a => (string)a.Attribute("name"));
			// Is Married was loaded with saveAnswer false.
			Assert.Equal(new[] { "Client Name", "Child Name", "Number Of Children", "Client Age", "Colour" }, answers.Keys);
			Assert.Equal("40", (string)answers["Client Age"].Element("NumberValue"));
			Assert.Equal("Blue", (string)answers["Colour"].Element("MultipleChoiceValue").Element("Choice"));
			// A repeated answer holds one value per row inside Repeat.
			Assert.Equal(new[] { "Bo", "Cy" }, answers["Child Name"].Element("Repeat").Elements("TextValue").Select(v => (string)v));
			// Set by the Count Children computation.
			Assert.Equal("2", (string)answers["Number Of Children"].Element("NumberValue"));
		}

		/// <summary>
		/// Posts to the test thread's dispatcher, which EngineHost.Pump runs.
		/// </summary>
		sealed class DispatcherContext : SynchronizationContext
		{
			/// <summary>
			/// Captures the dispatcher of the thread that creates the context, here the test
			/// thread.
			/// </summary>
			readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

			/// <summary>
			/// Only Post is overridden; Send keeps the base behaviour of running the callback
			/// directly.
			/// </summary>
			public override void Post(SendOrPostCallback callback, object state)
			{
				_dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => callback(state)));
			}
		}
	}
}
