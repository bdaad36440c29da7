// Stands in for the desktop application's COM class EvmeDex.Application, with only the member the upload
// plug-in calls. Its packages are the stand-in's own form: a zip holding the template's files and a
// manifest.xml (see Sdk/TemplatePackageManifest.cs); its "generated" server files are plain text notes,
// not the application's compiled JavaScript/Silverlight output.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using EvmeDex.Sdk;

namespace EvmeDex
{
	/// <summary>
	/// The desktop application, as far as building template packages goes.
	/// </summary>
	public class Application : DesktopComObject
	{
		static Application()
		{
			ExtensibleClassFactory.RegisterObjectCreationCallback(_ => Marshal.GetIUnknownForObject(new object()));
		}

		/// <summary>
		/// Writes a package of the template (or of a .cmp given directly), its component file and the
		/// templates it depends on, with one generated file per requested server file type, written
		/// beside the package. The title comes from the component file, else the file name.
		/// </summary>
		public void CreateTemplatePackage(string templatePath, string packagePath, HDServerFileType fileTypes, out string title)
		{
			string cmpPath = Path.ChangeExtension(Path.GetFullPath(templatePath), ".cmp");
			XElement cmp = ComponentFileForm.Load(cmpPath);
			string templateId = (string)cmp.Attribute("templateId") ?? string.Empty;
			title = ComponentFileForm.Preference(cmp, "(TEMPLATE TITLE)");
			if (title.Length == 0)
			{
				title = Path.GetFileNameWithoutExtension(templatePath);
			}

			List<string> files = new List<string> { Path.GetFullPath(templatePath), cmpPath };
			foreach (string dependency in ComponentFileForm.RecursiveDependencies(cmpPath, cmp))
			{
				files.Add(dependency);
				if (File.Exists(Path.ChangeExtension(dependency, ".cmp")))
				{
					files.Add(Path.ChangeExtension(dependency, ".cmp"));
				}
			}
			files = files.Distinct().ToList();

			List<string> generated = new List<string>();
			foreach (HDServerFileType type in new[] { HDServerFileType.HDServerFilesJavaScript, HDServerFileType.HDServerFilesSilverlight })
			{
				if ((fileTypes & type) != 0)
				{
					string file = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(packagePath)), Path.GetFileNameWithoutExtension(templatePath) + (type == HDServerFileType.HDServerFilesJavaScript ? ".js" : ".xap"));
					File.WriteAllText(file, String.Format("{0} server file of \"{1}\" (template id {2}), stand-in text", type, title, templateId));
					generated.Add(file);
				}
			}

			TemplatePackageManifest manifest = new TemplatePackageManifest(templateId, generated, files);
			using (ZipArchive zip = ZipFile.Open(packagePath, ZipArchiveMode.Create))
			{
				foreach (string file in files.Concat(generated))
				{
					zip.CreateEntryFromFile(file, Path.GetFileName(file));
				}
				using (StreamWriter writer = new StreamWriter(zip.CreateEntry("manifest.xml").Open()))
				{
					writer.Write(manifest.ToXml());
				}
			}
		}
	}
}
