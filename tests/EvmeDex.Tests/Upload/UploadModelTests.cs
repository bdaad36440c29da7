/*
 * These tests drive LibraryItemCollection and LibraryItem against real files. Each test instance
 * creates its own folder under the system temp path and a fresh collection, and Dispose tears both
 * down. Cmp builds component-file XML, Template writes a template with an optional .cmp beside it,
 * and Add registers an item with the collection. The tests cover reading component-file
 * preferences, URL and raw-file items, PrepareUpload's progress reporting and cancellation,
 * linking of duplicate template ids, lock detection, cleanup of temporary folders, and
 * TemplateInfo's dependency walk. Several error paths are covered as well.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using EvmeDex.UploadPlugin.Model;
using EvmeDex.UploadPlugin.Model.Interfaces;
using Xunit;

namespace EvmeDex.Tests.Upload
{
	/// <summary>
	/// The upload model's jobs, driven the way the desktop application drives them (examples/Upload), on
	/// templates and component files of the stand-in's form (stubs/DesktopApplication) in a private folder.
	/// </summary>
	public class UploadModelTests : IDisposable
	{
		/// <summary>
		/// The GUID in "N" format is 32 hex digits with no hyphens. This gives each test instance a
		/// folder no other instance shares.
		/// </summary>
		readonly string _dir = Path.Combine(Path.GetTempPath(), "upmodel-" + Guid.NewGuid().ToString("N"));
		readonly LibraryItemCollection _collection = new LibraryItemCollection();

		public UploadModelTests()
		{
			Directory.CreateDirectory(_dir);
		}

		public void Dispose()
		{
			// Disposing the collection removes its own temporary package folder, which lives
			// outside _dir. The recursive delete then removes the templates.
			_collection.Dispose();
			Directory.Delete(_dir, true);
		}

		#region helpers

		/// <summary>
		/// Records the model's progress calls; cancels once the given number of items is prepared.
		/// </summary>
		class Progress : IProgressContext
		{
			public readonly List<string> Calls = new List<string>();
			public int CancelAfter = int.MaxValue;

			public void UpdateProgress(double progress) { Calls.Add("progress " + progress); }
			/// <summary>
			/// Cancellation is decided on every status call. templateIndex is zero-based, so
			/// CancelAfter = 1 cancels right after "status 0". The default int.MaxValue never
			/// cancels.
			/// </summary>
			public void UpdateStatus(int templateIndex) { Calls.Add("status " + templateIndex); Canceled = templateIndex + 1 >= CancelAfter; }
			public void Finish() { }
			public bool Canceled { get; set; }
		}

		/// <summary>
		/// A component file in the stand-in's form.
		/// </summary>
		static string Cmp(string id, string title = null, string description = null, bool server = true, bool computation = false, string[] dependencies = null)
		{
			// When a preference's value is null, pref returns null, and XElement ignores null
			// content. As a result Cmp("m") holds only templateId "m", online compatibility "true"
			// and computation "false".
			Func<string, string, XElement> pref = (name, value) => value == null ? null : new XElement("Preference", new XAttribute("name", name), value);
			return new XElement("ComponentFile", new XAttribute("templateId", id),
				pref("(TEMPLATE TITLE)", title), pref("(TEMPLATE DESCRIPTION)", description),
				pref("(ONLINE COMPATIBILITY MODE)", server ? "true" : "false"), pref("(USE_INTERVIEW_COMPUTATION)", computation ? "true" : "false"),
				(dependencies ?? new string[0]).Select(d => new XElement("Dependency", d))).ToString();
		}

		/// <summary>
		/// Writes a template and, unless cmp is null, the component file beside it; returns the template's path.
		/// </summary>
		string Template(string name, string cmp)
		{
			string path = Path.Combine(_dir, name);
			// The template body is a minimal RTF group containing the file name.
			File.WriteAllText(path, "{\\rtf1 " + name + "}");
			if (cmp != null)
			{
				// ChangeExtension replaces only the last extension, so "Memo.v2.rtf" gets
				// "Memo.v2.cmp".
				File.WriteAllText(Path.ChangeExtension(path, ".cmp"), cmp);
			}
			return path;
		}

		static void Chattr(string flag, string path)
		{
			// chattr +i makes the file immutable so it cannot be deleted. The assert on exit code
			// 0 requires the process to have permission to set that attribute.
			using (Process chattr = Process.Start(new ProcessStartInfo("chattr", flag + " \"" + path + "\"") { UseShellExecute = false }))
			{
				chattr.WaitForExit();
				Assert.Equal(0, chattr.ExitCode);
			}
		}

		LibraryItem Add(UploadItemType type, string path)
		{
			// The package path comes from the collection, so URL and raw-file items write their
			// copies into its temporary folder.
			LibraryItem item = new LibraryItem(type, path, string.Empty, string.Empty, string.Empty, _collection.TemporaryPackagePath, string.Empty);
			_collection.AddLibraryItem(item);
			return item;
		}

		#endregion

		#region jobs

		[Fact]
		public void TemplateItemReadsItsComponentFile()
		{
			LibraryItem item = Add(UploadItemType.Template, Template("Letter.rtf", Cmp("l", "Client letter", "Line 1\nLine 2", computation: true)));
			LibraryItem untitled = Add(UploadItemType.Template, Template("Memo.v2.rtf", Cmp("m")));

			Assert.Equal("Client letter", item.Title);
			// A newline in the description preference comes back as "<br>".
			Assert.Equal("Line 1<br>Line 2", item.Description);
			Assert.True(item.ServerIsEnabled);
			Assert.True(item.UseInterviewComputation);
			Assert.False(item.VersionIncompatible);
			// With no title preference, the title falls back to the file name minus its last
			// extension.
			Assert.Equal("Memo.v2", untitled.Title);
			Assert.False(untitled.UseInterviewComputation);
		}

		[Fact]
		public void UrlItemWritesUrlFile()
		{
			LibraryItem item = Add(UploadItemType.Url, "http://127.0.0.1/forms/intake");

			Assert.EndsWith(".Url", item.FileName);
			Assert.StartsWith(_collection.TemporaryPackagePath, item.FileName);
			// The URL file holds the address followed by one newline.
			Assert.Equal("http://127.0.0.1/forms/intake" + Environment.NewLine, File.ReadAllText(item.FileName));
		}

		[Fact]
		public void RawFileItemCopiesFile()
		{
			string notes = Path.Combine(_dir, "notes.txt");
			File.WriteAllText(notes, "upload me");
			LibraryItem item = Add(UploadItemType.RawFile, notes);

			Assert.Equal("notes.txt", Path.GetFileName(item.FileName));
			Assert.StartsWith(_collection.TemporaryPackagePath, item.FileName);
			Assert.Equal("upload me", File.ReadAllText(item.FileName));
		}

		[Fact]
		public void PrepareUploadBuildsPackageAndListsRequiredFiles()
		{
			string clause = Template("Clause.rtf", Cmp("c"));
			string letter = Template("Letter.rtf", Cmp("l", dependencies: new[] { "Clause.rtf" }));
			LibraryItem item = Add(UploadItemType.Template, letter);
			Add(UploadItemType.Url, "http://127.0.0.1/forms/intake");
			Progress progress = new Progress();

			// The range 0 to 10 is split evenly over the two items. Item 0 reports progress 5 then
			// status 0, and item 1 reports progress 10 then status 1.
			Assert.True(_collection.PrepareUpload(progress, 0, 10));

			Assert.True(string.IsNullOrEmpty(item.Error));
			Assert.True(File.Exists(item.PackageFileName));
			Assert.Equal("l", item.TemplateId);
			Assert.Contains("TemplateId=\"l\"", File.ReadAllText(item.PackageManifestXmlFileName));
			// Required files list each dependency's .cmp and template before the item's own pair.
			string[] required = { Path.ChangeExtension(clause, ".cmp"), clause, Path.ChangeExtension(letter, ".cmp"), letter };
			Assert.Equal(required, item.RequiredFiles);
			Assert.Equal(new[] { "progress 5", "status 0", "progress 10", "status 1" }, progress.Calls);

			// Preparing again lists each required file once.
			Assert.True(_collection.PrepareUpload(new Progress(), 0, 10));
			// A second PrepareUpload yields the same list, with no file added twice.
			Assert.Equal(required, item.RequiredFiles);
		}

		[Fact]
		public void CancelStopsPrepareUpload()
		{
			LibraryItem first = Add(UploadItemType.Template, Template("A.rtf", Cmp("a")));
			LibraryItem second = Add(UploadItemType.Template, Template("B.rtf", Cmp("b")));

			// The second item never gets a PackageFileName, and the canceled run returns false.
			Assert.False(_collection.PrepareUpload(new Progress { CancelAfter = 1 }, 0, 1));

			Assert.True(File.Exists(first.PackageFileName));
			Assert.Null(second.PackageFileName);
		}

		[Fact]
		public void DuplicateTemplateIdsAreLinked()
		{
			LibraryItem a = Add(UploadItemType.Template, Template("A.rtf", Cmp("same")));
			LibraryItem b = Add(UploadItemType.Template, Template("B.rtf", Cmp("same")));
			LibraryItem c = Add(UploadItemType.Template, Template("C.rtf", Cmp("other")));

			Assert.True(_collection.PrepareUpload(new Progress(), 0, 1));

			// Each item lists the other items sharing its id but never itself. An item with a
			// unique id gets an empty list.
			Assert.Equal(new ILibraryItem[] { b }, a.OtherItemsWithSameTemplateId);
			Assert.Equal(new ILibraryItem[] { a }, b.OtherItemsWithSameTemplateId);
			Assert.Empty(c.OtherItemsWithSameTemplateId);
		}

		[Fact]
		public void LockedRequiredFileIsReported()
		{
			string letter = Template("Letter.rtf", Cmp("l", "Client letter"));
			LibraryItem item = Add(UploadItemType.Template, letter);
			Assert.True(_collection.PrepareUpload(new Progress(), 0, 1));
			Assert.False(_collection.AnyDependentFilesAreLocked());

			// FileShare.None holds an exclusive handle, so the check reports a lock while it is
			// open. The error text it set remains on the item after the handle closes.
			using (new FileStream(letter, FileMode.Open, FileAccess.Read, FileShare.None))
			{
				Assert.True(_collection.AnyDependentFilesAreLocked());
			}

			Assert.Contains("The file \"Letter.rtf\" is in use and preventing the upload of library file \"Client letter\"", item.Error);
		}

		[Fact]
		public void DisposeRemovesTemporaryFolders()
		{
			LibraryItem item = Add(UploadItemType.Template, Template("Letter.rtf", Cmp("l")));
			Add(UploadItemType.Url, "http://127.0.0.1/forms/intake");
			Assert.True(_collection.PrepareUpload(new Progress(), 0, 1));
			string root = _collection.TemporaryPackagePath;

			// The collection's temporary folder sits directly in the temp path, with a "temphd_"
			// prefix.
			Assert.Equal(Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar), Path.GetDirectoryName(root));
			Assert.StartsWith("temphd_", Path.GetFileName(root));
			_collection.Dispose();

			Assert.False(Directory.Exists(root));
			Assert.False(File.Exists(item.PackageFileName));
		}

		[Fact]
		public void DisposeKeepsFolderOfFileInUse()
		{
			LibraryItem item = Add(UploadItemType.Template, Template("Letter.rtf", Cmp("l")));
			LibraryItem url = Add(UploadItemType.Url, "http://127.0.0.1/forms/intake");
			Assert.True(_collection.PrepareUpload(new Progress(), 0, 1));
			string root = _collection.TemporaryPackagePath;

			// Mono deletes open files, so the file is made undeletable the way a file in use is on Windows.
			Chattr("+i", url.FileName);
			// Setting the attribute before the try and clearing it in finally lets the root be
			// deleted even if an assert fails.
			try
			{
				_collection.Dispose();
				Assert.True(File.Exists(url.FileName));
				// A file that cannot be deleted keeps its own file, while the template's package
				// file is still removed.
				Assert.False(File.Exists(item.PackageFileName));
			}
			finally
			{
				Chattr("-i", url.FileName);
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public void TemplateInfoReadsComponentFilesAndDependencies()
		{
			string para = Template("Para.rtf", Cmp("p"));
			string clause = Template("Clause.rtf", Cmp("c", dependencies: new[] { "Para.rtf" }));
			string letter = Template("Letter.rtf", Cmp("l", dependencies: new[] { "Clause.rtf" }));

			using (UploadPlugin.Model.Interop.TemplateInfo info = new UploadPlugin.Model.Interop.TemplateInfo(letter))
			{
				Assert.Equal(Path.ChangeExtension(letter, ".cmp"), info.PrimaryComponentFile);
				// With no pointed-to component file this is empty, and the effective file falls
				// back to the primary one.
				Assert.Equal(string.Empty, info.PointedToComponentFile);
				Assert.Equal(info.PrimaryComponentFile, info.EffectiveComponentFile);
				Assert.Equal(new[] { clause }, info.Dependencies);
				// Dependencies holds only the direct Clause. RecursiveDependencies also reaches
				// Para through Clause, nearest first.
				Assert.Equal(new[] { clause, para }, info.RecursiveDependencies);
			}
		}

		#endregion

		#region error paths

		[Fact]
		public void MissingComponentFileIsReported()
		{
			// Passing null writes no component file at all.
			string letter = Template("Letter.rtf", null);
			LibraryItem item = Add(UploadItemType.Template, letter);
			LibraryItem memo = Add(UploadItemType.Template, Template("Memo.rtf", Cmp("m")));

			// The failed item fails the whole preparation, and the items after it are still prepared.
			Assert.False(_collection.PrepareUpload(new Progress(), 0, 1));

			Assert.Equal("Error: The component file \"" + Path.ChangeExtension(letter, ".cmp") + "\" was not found.", item.Error);
			Assert.Null(item.PackageFileName);
			Assert.True(File.Exists(memo.PackageFileName));
		}

		[Fact]
		public void ServerDisabledItemIsNotPackaged()
		{
			LibraryItem item = Add(UploadItemType.Template, Template("Letter.rtf", Cmp("l", server: false)));

			Assert.False(item.ServerIsEnabled);
			// With server compatibility off, PrepareUpload returns false and creates no package.
			Assert.False(_collection.PrepareUpload(new Progress(), 0, 1));
			Assert.Null(item.PackageFileName);
		}

		[Fact]
		public void UnreadableComponentFileIsVersionIncompatible()
		{
			// Text that is not a component file marks the item version-incompatible and
			// server-disabled, and its title falls back to "Letter".
			string letter = Template("Letter.rtf", "not a component file");
			LibraryItem item = Add(UploadItemType.Template, letter);

			Assert.True(item.VersionIncompatible);
			Assert.StartsWith("The component file \"" + Path.ChangeExtension(letter, ".cmp") + "\" cannot be opened", item.VersionIncompatibleMessage);
			Assert.False(item.ServerIsEnabled);
			Assert.Equal("Letter", item.Title);
		}

		#endregion
	}
}
