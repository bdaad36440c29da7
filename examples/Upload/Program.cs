// The desktop application's part for the upload plug-in model (the application itself is not rebuilt):
// reads the upload sites that Upload.config.exe records, builds a LibraryItemCollection for the site named
// on the command line, adds the items named after it, prepares the upload and prints what the model made.
using System;
using System.IO;
using System.Linq;
using EvmeDex.UploadPlugin.Model;
using EvmeDex.UploadPlugin.Model.Interfaces;
using Microsoft.Win32;

namespace EvmeDex.Examples.Upload
{
	/// <summary>
	/// Usage: Upload.exe site-name item... where an item is a template beside its .cmp (or the .cmp itself),
	/// a URL or a plain file.
	/// </summary>
	internal static class Program
	{
		private static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: Upload.exe <site name> <template | URL | file>...");
				return 2;
			}

			string url;
			using (RegistryKey sites = Registry.CurrentUser.OpenSubKey(@"Software\EvmeDex\EvmeDex\UploadLocations"))
			{
				url = sites == null ? null : sites.GetValue(args[0]) as string;
			}
			if (url == null)
			{
				Console.Error.WriteLine("No upload site \"{0}\" is recorded; run Upload.config.exe with a settings file first.", args[0]);
				return 1;
			}

			LibraryItemCollection collection = new LibraryItemCollection { UploadSiteName = args[0], UploadUrl = url };
			string temporaryPath = collection.TemporaryPackagePath;
			Console.WriteLine("Site \"{0}\" at {1}, temporary folder {2}", collection.UploadSiteName, collection.UploadUrl, temporaryPath);
			foreach (string arg in args.Skip(1))
			{
				UploadItemType type = arg.Contains("://") ? UploadItemType.Url
					: File.Exists(Path.ChangeExtension(arg, ".cmp")) ? UploadItemType.Template : UploadItemType.RawFile;
				collection.AddLibraryItem(new LibraryItem(type, arg, string.Empty, string.Empty, string.Empty, temporaryPath, string.Empty));
			}

			Console.WriteLine("PrepareUpload: {0}", collection.PrepareUpload(new ConsoleProgress(), 0, 100));
			Console.WriteLine("AnyDependentFilesAreLocked: {0}", collection.AnyDependentFilesAreLocked());
			foreach (ILibraryItem item in collection.Items)
			{
				Console.WriteLine();
				Console.WriteLine("{0} {1}", item.UploadItemType, item.FileName);
				Console.WriteLine("  Title: {0}", item.Title);
				Console.WriteLine("  Description: {0}", item.Description);
				Console.WriteLine("  TemplateId: {0}", item.TemplateId);
				Console.WriteLine("  RequiredFiles: {0}", string.Join(", ", item.RequiredFiles.Select(Path.GetFileName)));
				Console.WriteLine("  PackageFileName: {0}", item.PackageFileName);
				Console.WriteLine("  OtherItemsWithSameTemplateId: {0}", string.Join(", ", item.OtherItemsWithSameTemplateId.Select(o => o.FileName)));
				Console.WriteLine(string.Format("  VersionIncompatible: {0} {1}", item.VersionIncompatible, item.VersionIncompatibleMessage).TrimEnd());
				Console.WriteLine("  ServerIsEnabled: {0}", item.ServerIsEnabled);
				Console.WriteLine("  Error: {0}", item.Error);
			}

			collection.Dispose();
			Console.WriteLine();
			Console.WriteLine("Disposed; temporary folder still there: {0}", Directory.Exists(temporaryPath));
			return 0;
		}

		/// <summary>
		/// Shows the model's progress and status on the console; never cancels.
		/// </summary>
		private class ConsoleProgress : IProgressContext
		{
			public void UpdateProgress(double progress)
			{
				Console.WriteLine("  progress {0:0}%", progress);
			}

			public void UpdateStatus(int templateIndex)
			{
				Console.WriteLine("  prepared item {0}", templateIndex);
			}

			public void Finish()
			{
			}

			public bool Canceled
			{
				get { return false; }
			}
		}
	}
}
