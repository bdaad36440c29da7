/*
 * Runs the compiled upload-configuration program under mono as a separate process, on a private
 * Xvfb display that one shared XServer fixture starts for the whole class and kills afterwards.
 * Each test writes settings files into its own temporary directory and calls Run, which polls the
 * process and presses Return in any window with the expected caption. It then reads the stored URL
 * back from the current user's registry key. Site names carry a fresh GUID, and Dispose removes
 * those registry values and the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace EvmeDex.Tests.UploadConfig
{
	/// <summary>
	/// Starts a private X server for the tests that run Upload.config.exe as a process.
	/// </summary>
	public sealed class XServer : IDisposable
	{
		readonly Process _xvfb;

		public string Display { get; }

		public XServer()
		{
			// Display numbers start at 90 and skip any number that has a lock file or socket, so a
			// display already in use on the machine is not taken.
			int n = 90;
			while (File.Exists("/tmp/.X" + n + "-lock") || File.Exists("/tmp/.X11-unix/X" + n))
				n++;
			Display = ":" + n;
			_xvfb = Process.Start(new ProcessStartInfo("Xvfb", Display + " -nolisten tcp") { UseShellExecute = false, RedirectStandardError = true });
			// Standard error is redirected and drained by an empty handler, so Xvfb cannot stall
			// writing to a full pipe.
			_xvfb.ErrorDataReceived += (s, e) => { };
			_xvfb.BeginErrorReadLine();
			// Waits up to 100 × 100 ms, about 10 seconds, for the display socket. If the socket
			// never appears, the constructor returns anyway.
			for (int i = 0; i < 100 && !File.Exists("/tmp/.X11-unix/X" + n); i++)
				Thread.Sleep(100);
		}

		public void Dispose()
		{
			// Kills the server only if it is still running, then waits at most 5 seconds for it to
			// exit.
			if (!_xvfb.HasExited)
				_xvfb.Kill();
			_xvfb.WaitForExit(5000);
		}
	}

	/// <summary>
	/// The job "record an upload site": Upload.config.exe run as its user runs it, under an X display.
	/// Site names are unique to each run and removed afterwards, so the user's own values stay untouched.
	/// </summary>
	public class UploadConfigTests : IClassFixture<XServer>, IDisposable
	{
		const string KeyPath = @"Software\EvmeDex\EvmeDex\UploadLocations";
		readonly XServer _x;
		/// <summary>
		/// xUnit creates a new instance for each test, so each test gets its own directory and site
		/// names, while the XServer fixture is shared by all of them.
		/// </summary>
		readonly string _dir = Path.Combine(Path.GetTempPath(), "upcfg-" + Guid.NewGuid().ToString("N"));
		readonly string _site1 = "Test site " + Guid.NewGuid().ToString("N");
		readonly string _site2 = "Test site " + Guid.NewGuid().ToString("N");

		public UploadConfigTests(XServer x)
		{
			_x = x;
			Directory.CreateDirectory(_dir);
		}

		public void Dispose()
		{
			// The key may be missing if nothing was ever written. The null-conditional and the
			// false argument let cleanup succeed either way.
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath, true))
			{
				key?.DeleteValue(_site1, false);
				key?.DeleteValue(_site2, false);
			}
			Directory.Delete(_dir, true);
		}

		static string ExePath()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			// Climbs from the test output directory until it finds the solution file. It picks
			// Release when the output path contains "/Release/" and Debug otherwise.
			while (!File.Exists(Path.Combine(dir, "EvmeDex.sln")))
				dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
			string config = AppDomain.CurrentDomain.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
			return Path.Combine(dir, "004_Uploadconfigexe", "bin", config, "net48", "Upload.config.exe");
		}

		string SettingsFile(params string[] lines)
		{
			string path = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".txt");
			// Lines are joined with "\n" and end with a final newline, so ("A", "B") writes
			// "A\nB\n".
			File.WriteAllText(path, string.Join("\n", lines) + "\n");
			return path;
		}

		static string Read(string name)
		{
			// Returns null when the key is absent or the value is not a string.
			using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath))
				return key?.GetValue(name) as string;
		}

		/// <summary>
		/// Runs the program; returns whether a window captioned "EvmeDex Upload" appeared (it is then closed
		/// with Return). Fails when the program has not ended within the bound.
		/// </summary>
		bool Run(params string[] args)
		{
			// Each argument is wrapped in double quotes, so a path containing spaces arrives as
			// one argument.
			var psi = new ProcessStartInfo("mono", "\"" + ExePath() + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""))) { UseShellExecute = false };
			psi.EnvironmentVariables["DISPLAY"] = _x.Display;
			bool boxShown = false;
			using (Process p = Process.Start(psi))
			{
				var stop = Stopwatch.StartNew();
				// Polls every 300 ms. After 60 seconds the program is killed and Assert.Fail
				// throws, which ends the loop.
				while (!p.WaitForExit(300))
				{
					if (stop.Elapsed > TimeSpan.FromSeconds(60))
					{
						p.Kill();
						Assert.Fail("Upload.config.exe did not end");
					}
					var xdo = new ProcessStartInfo("xdotool", "search --name \"^EvmeDex Upload$\" key --window %1 Return") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
					xdo.EnvironmentVariables["DISPLAY"] = _x.Display;
					using (Process x = Process.Start(xdo))
					{
						x.WaitForExit(10000);
						// A zero exit from xdotool counts as the window having been found and sent
						// Return. A search still running after 10 seconds does not count. Once
						// boxShown is true it stays true.
						boxShown |= x.HasExited && x.ExitCode == 0;
					}
				}
			}
			return boxShown;
		}

		[Fact]
		public void RecordsSiteReplacesUrlAndAddsSecondSite()
		{
			Assert.True(Run(SettingsFile(_site1, "http://one.test/upload")));
			Assert.Equal("http://one.test/upload", Read(_site1));

			// The same site name must get its URL replaced, and the third line of the file is
			// expected to be ignored.
			Assert.True(Run(SettingsFile(_site1, "http://two.test/upload", "ignored third line")));
			Assert.Equal("http://two.test/upload", Read(_site1));

			Assert.True(Run(SettingsFile(_site2, "http://three.test/upload")));
			Assert.Equal("http://two.test/upload", Read(_site1));
			Assert.Equal("http://three.test/upload", Read(_site2));
		}

		[Theory]
		[InlineData(false, "x")]
		[InlineData(true, "")]
		[InlineData(true, "http://blank-name.test")]
		public void BadSettingsFileShowsErrorAndWritesNothing(bool exists, string secondLine)
		{
			// Covers three bad inputs: a missing file, a site name with a blank URL, and a blank
			// name with a URL. Each must still show the window but store nothing.
			string path = exists ? SettingsFile(secondLine == "" ? _site1 : "", secondLine) : Path.Combine(_dir, "missing.txt");
			Assert.True(Run(path));
			Assert.Null(Read(_site1));
			Assert.Null(Read(""));
		}

		[Fact]
		public void WrongArgumentCountEndsWithoutWindow()
		{
			// With no arguments, or with two, the program must exit without showing the window.
			Assert.False(Run());
			Assert.False(Run(SettingsFile(_site1, "http://one.test"), "extra"));
			Assert.Null(Read(_site1));
		}
	}
}
