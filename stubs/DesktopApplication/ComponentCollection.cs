// Stands in for the desktop application's COM class EvmeDex.ComponentCollection (a template's component
// file), with only the members the upload plug-in calls. It reads the stand-in's own .cmp form
// (see ComponentFileForm.cs).
using System;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace EvmeDex
{
	/// <summary>
	/// An opened component file and its named preferences.
	/// </summary>
	public class ComponentCollection : DesktopComObject
	{
		private XElement _cmp;

		static ComponentCollection()
		{
			ExtensibleClassFactory.RegisterObjectCreationCallback(_ => Marshal.GetIUnknownForObject(new object()));
		}

		/// <summary>
		/// Throws COMException for a file that is missing or not in the stand-in's form.
		/// </summary>
		public void Open(string fileName)
		{
			_cmp = ComponentFileForm.Load(fileName);
			FileName = fileName;
		}

		public string FileName { get; private set; }

		public string _GetPreferenceString(string name)
		{
			return ComponentFileForm.Preference(_cmp, name);
		}

		/// <summary>
		/// True only for a preference whose text is "true" (any case).
		/// </summary>
		public bool _GetPreferenceBoolean(string name)
		{
			bool value;
			return Boolean.TryParse(_GetPreferenceString(name), out value) && value;
		}
	}
}
