// Stands in for the desktop application's COM class EvmeDex.TemplateInfo, with only the members the
// upload plug-in calls. It reads the stand-in's own .cmp form (see ComponentFileForm.cs): the component
// file beside the template, the one it points to (pointsTo) and the templates it names (Dependency).
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace EvmeDex
{
	/// <summary>
	/// A template's component files and dependencies.
	/// </summary>
	public class TemplateInfo : DesktopComObject
	{
		private XElement _cmp;

		static TemplateInfo()
		{
			ExtensibleClassFactory.RegisterObjectCreationCallback(_ => Marshal.GetIUnknownForObject(new object()));
		}

		/// <summary>
		/// Reads the template's component file; throws COMException when it cannot.
		/// </summary>
		public void Open(string fileName)
		{
			PrimaryComponentFile = Path.ChangeExtension(Path.GetFullPath(fileName), ".cmp");
			string pointsTo = (string)ComponentFileForm.Load(PrimaryComponentFile).Attribute("pointsTo");
			PointedToComponentFile = string.IsNullOrEmpty(pointsTo) ? string.Empty : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(PrimaryComponentFile), pointsTo));
			EffectiveComponentFile = PointedToComponentFile.Length > 0 ? PointedToComponentFile : PrimaryComponentFile;
			_cmp = ComponentFileForm.Load(EffectiveComponentFile);
		}

		public void Close()
		{
			_cmp = null;
		}

		public string PrimaryComponentFile { get; private set; }

		public string PointedToComponentFile { get; private set; }

		public string EffectiveComponentFile { get; private set; }

		public DependencyCollection Dependencies
		{
			get { return new DependencyCollection(ComponentFileForm.Dependencies(EffectiveComponentFile, _cmp)); }
		}

		public DependencyCollection RecursiveDependencies
		{
			get { return new DependencyCollection(ComponentFileForm.RecursiveDependencies(EffectiveComponentFile, _cmp)); }
		}
	}
}
