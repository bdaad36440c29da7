// Stands in for the desktop application's SDK class EvmeDex.Sdk.TemplatePackageManifest, with only the
// members the upload plug-in calls. Its XML is the stand-in's own form:
//   <TemplatePackageManifest>
//     <MainTemplate TemplateId="..."><GeneratedFile>/full/path</GeneratedFile></MainTemplate>
//     <File>/full/path</File>
//   </TemplatePackageManifest>
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace EvmeDex.Sdk
{
	/// <summary>
	/// What a template package holds: the main template's id and generated files, and the other files.
	/// </summary>
	public class TemplatePackageManifest
	{
		internal TemplatePackageManifest(string templateId, IEnumerable<string> generatedFiles, IEnumerable<string> allFilesExceptGenerated)
		{
			MainTemplate = new PackageTemplate { TemplateId = templateId, GeneratedFiles = generatedFiles.ToArray() };
			AllFilesExceptGenerated = allFilesExceptGenerated.ToArray();
		}

		public PackageTemplate MainTemplate { get; private set; }

		/// <summary>
		/// Full paths of the template's own files (template, component file, dependencies).
		/// </summary>
		public IEnumerable<string> AllFilesExceptGenerated { get; private set; }

		public string ToXml()
		{
			return new XElement("TemplatePackageManifest",
				new XElement("MainTemplate", new XAttribute("TemplateId", MainTemplate.TemplateId), MainTemplate.GeneratedFiles.Select(f => new XElement("GeneratedFile", f))),
				AllFilesExceptGenerated.Select(f => new XElement("File", f))).ToString();
		}

		internal static TemplatePackageManifest FromXml(XElement xml)
		{
			XElement main = xml.Element("MainTemplate");
			return new TemplatePackageManifest((string)main.Attribute("TemplateId"), main.Elements("GeneratedFile").Select(f => f.Value), xml.Elements("File").Select(f => f.Value));
		}

		/// <summary>
		/// The package's main template.
		/// </summary>
		public class PackageTemplate
		{
			public string TemplateId { get; internal set; }

			/// <summary>
			/// Full paths of the files generated for the requested server file types.
			/// </summary>
			public IEnumerable<string> GeneratedFiles { get; internal set; }
		}
	}
}
