// Stands in for the desktop application's SDK class EvmeDex.Sdk.TemplatePackage, with only the members the
// upload plug-in calls: it reads the stand-in's package form (a zip with a manifest.xml, written by
// Application.CreateTemplatePackage).
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;

namespace EvmeDex.Sdk
{
	/// <summary>
	/// A template package file and its manifest.
	/// </summary>
	public class TemplatePackage
	{
		/// <summary>
		/// Reads the package's manifest; the file is closed again.
		/// </summary>
		public void Open(string packagePath)
		{
			using (ZipArchive zip = ZipFile.OpenRead(packagePath))
			using (Stream stream = zip.GetEntry("manifest.xml").Open())
			{
				Manifest = TemplatePackageManifest.FromXml(XElement.Load(stream));
			}
		}

		public TemplatePackageManifest Manifest { get; private set; }
	}
}
