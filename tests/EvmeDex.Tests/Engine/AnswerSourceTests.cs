using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EvmeDex.Server.Engine;
using Xunit;

namespace EvmeDex.Tests.Engine
{
	/// <summary>
	/// A dialog's answer source lists rows, and the row the user picks fills the dialog. The data service is
	/// the stand-in stubs/DataService, run on EngineHost.DataServicePort (the HDDataSources "Service" address).
	/// Every dialog has its own data-source id, since the engine caches loaded sources for the process's life.
	/// </summary>
	public class AnswerSourceTests
	{
		[Fact]
		public void CurrentAnswersRowsAreIterationsOfMappedVariables()
		{
			var host = new EngineHost("Sources", loadAnswers: e =>
			{
				e.LoadAnswerValue("Past Name", new TextValue("Ann"), 0);
				e.LoadAnswerValue("Past Name", new TextValue("Bob"), 1);
				e.LoadAnswerValue("Past Age", new NumberValue(30), 0);
				e.LoadAnswerValue("Past Age", new NumberValue(40), 1);
			});
			InterviewNode node = Open(host, "Current Pick");
			Assert.True(node.HasAnswerSource);
			Assert.Equal(new[] { "Client Name", "Client Age" }, node.AnswerSourceColumns.Select(n => n.DialogItem.Name));

			DataSourceLoadResult result = null;
			node.LoadDataSourceRows(r => result = r);
			Assert.Null(result.Error);
			Assert.Equal(2, result.DataSourceRows.Count);

			Pick(host, node, result, 1);
			Assert.Equal("Bob", host.Item("Client Name").StringAnswer);
			Assert.Equal(40, host.Item("Client Age").DoubleAnswer);
		}

		[Theory]
		[InlineData("File Pick", "Clients", "Prop")]
		[InlineData("Custom Pick", "Service", "")]
		public void ServiceRowsLoadAcrossPagesAndFillDialog(string dialog, string entitySet, string prefix)
		{
			// Pages of 2 rows: the row picked comes on the second page.
			using (new DataService(entitySet, ("[{\"@Client_0020Name\":\"Ann\"},{\"@Client_0020Name\":\"Bob\"},"
				+ "{\"@Client_0020Name\":\"Cy\",\"@Client_0020Age\":50,\"@Client_0020Since\":\"2022-03-15T00:00:00\",\"@Is_0020Member\":false}]").Replace("@", prefix)))
			{
				var host = new EngineHost("Sources");
				InterviewNode node = Open(host, dialog);
				DataSourceLoadResult result = null;
				node.LoadDataSourceRows(r => result = r);
				PumpUntil(() => result != null);

				Assert.NotNull(result);
				Assert.Null(result.Error);
				Assert.Equal(3, result.DataSourceRows.Count);
				Pick(host, node, result, 2);
				Assert.Equal("Cy", host.Item("Client Name").StringAnswer);
				Assert.Equal(50, host.Item("Client Age").DoubleAnswer);
				Assert.Equal(new DateTime(2022, 3, 15), host.Item("Client Since").DateAnswer);
				Assert.False(host.Item("Is Member").BoolAnswer);
			}
		}

		[Fact]
		public void AnswerFileAskedTwiceBeforeServiceAnswersGivesBothRows()
		{
			// The answer source is opened a second time before the service has defined it.
			using (new DataService("Regulars", "[{\"PropClient_0020Name\":\"Ann\"},{\"PropClient_0020Name\":\"Bob\"},{\"PropClient_0020Name\":\"Cy\"}]"))
			{
				var host = new EngineHost("Sources");
				InterviewNode node = Open(host, "File Twice");
				DataSourceLoadResult first = null, second = null;
				node.LoadDataSourceRows(r => first = r);
				node.LoadDataSourceRows(r => second = r);
				PumpUntil(() => (first != null && second != null) || EngineHost.Messages.Count > 0);

				Assert.Empty(EngineHost.Messages);
				foreach (DataSourceLoadResult result in new[] { first, second })
				{
					Assert.NotNull(result);
					Assert.Null(result.Error);
					Assert.Equal(3, result.DataSourceRows.Count);
				}
			}
		}

		[Fact]
		public void ServiceDownReportsError()
		{
			var host = new EngineHost("Sources");
			DataSourceLoadResult result = null;
			Open(host, "Custom Down").LoadDataSourceRows(r => result = r);
			PumpUntil(() => result != null);
			Assert.NotNull(result?.Error);
			Assert.Empty(result.DataSourceRows);

			// A failed DefineAnswerFileDataSource is shown in the page's message box; no rows are handed back.
			result = null;
			Open(host, "File Down").LoadDataSourceRows(r => result = r);
			PumpUntil(() => EngineHost.Messages.Count > 0);
			Assert.StartsWith("The data service operation failed.", Assert.Single(EngineHost.Messages));
			Assert.Null(result);
		}

		/// <summary>
		/// Goes to the dialog's node, as the user would before opening its answer source.
		/// </summary>
		static InterviewNode Open(EngineHost host, string dialog)
		{
			InterviewNode node = host.Interview.Root.Children.First(n => n.Dialog.Name == dialog);
			Assert.True(host.Go((message, done) => node.NavigateTo(false, message, done)).ok);
			return node;
		}

		/// <summary>
		/// Fills the dialog from one of the loaded rows, as the answer source window's Select does.
		/// </summary>
		static void Pick(EngineHost host, InterviewNode node, DataSourceLoadResult result, int row)
		{
			node.SetAnswersFromAnswerSourceRow(result.MappedNodes, (IDataSourceRow)result.DataSourceRows[row]);
			EngineHost.Pump();
		}

		/// <summary>
		/// Runs the dispatcher until done() holds or 10 seconds have passed.
		/// </summary>
		static void PumpUntil(Func<bool> done)
		{
			for (Stopwatch watch = Stopwatch.StartNew(); !done() && watch.ElapsedMilliseconds < 10000; )
				EngineHost.Pump(20);
		}

		/// <summary>
		/// The stand-in data service serving one entity set in pages of 2 rows, until disposed.
		/// </summary>
		sealed class DataService : IDisposable
		{
			readonly string _folder = Path.Combine(Path.GetTempPath(), "dataservice-" + Guid.NewGuid().ToString("N"));
			readonly Process _process;

			public DataService(string entitySet, string rowsJson)
			{
				Directory.CreateDirectory(_folder);
				File.WriteAllText(Path.Combine(_folder, entitySet + ".json"), rowsJson);
				string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataService.exe");
				bool mono = Type.GetType("Mono.Runtime") != null;
				string args = string.Format("{0} \"{1}\" 2", EngineHost.DataServicePort, _folder);
				_process = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + args : args)
				{
					UseShellExecute = false,
					RedirectStandardOutput = true
				});
				var listening = _process.StandardOutput.ReadLineAsync();
				Assert.True(listening.Wait(10000) && listening.Result != null && listening.Result.StartsWith("Listening"), "data service did not start");
			}

			public void Dispose()
			{
				if (!_process.HasExited)
					_process.Kill();
				_process.WaitForExit(5000);
				_process.Dispose();
				Directory.Delete(_folder, true);
			}
		}
	}
}
