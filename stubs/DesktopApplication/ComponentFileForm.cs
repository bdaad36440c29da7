// Stand-in helper (stubs/DesktopApplication): reads the stand-in's own component file (.cmp) form, e.g.
//   <ComponentFile templateId="..." pointsTo="Shared.cmp">
//     <Preference name="(TEMPLATE TITLE)">Letter</Preference>
//     <Dependency>Clause.rtf</Dependency>
//   </ComponentFile>
// The desktop application's real component file format is not read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Linq;

namespace EvmeDex
{
	internal static class ComponentFileForm
	{
		/// <summary>
		/// Loads a component file; a file that is missing or not in the form throws COMException.
		/// </summary>
		public static XElement Load(string path)
		{
			try
			{
				XElement root = XElement.Load(path);
				if (root.Name == "ComponentFile")
				{
					return root;
				}
				throw new XmlException("The root element is not ComponentFile.");
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is XmlException)
			{
				throw new COMException(String.Format("The component file \"{0}\" cannot be opened: {1}", path, e.Message));
			}
		}

		/// <summary>
		/// The named preference's text, or an empty string when the file has none.
		/// </summary>
		public static string Preference(XElement cmp, string name)
		{
			return (string)cmp.Elements("Preference").FirstOrDefault(p => (string)p.Attribute("name") == name) ?? string.Empty;
		}

		/// <summary>
		/// Full paths of the templates the component file names, resolved against its folder.
		/// </summary>
		public static List<string> Dependencies(string cmpPath, XElement cmp)
		{
			string folder = Path.GetDirectoryName(Path.GetFullPath(cmpPath));
			return cmp.Elements("Dependency").Select(d => Path.GetFullPath(Path.Combine(folder, d.Value.Trim()))).ToList();
		}

		/// <summary>
		/// The dependencies, then theirs (read from the .cmp beside each), each once.
		/// </summary>
		public static List<string> RecursiveDependencies(string cmpPath, XElement cmp)
		{
			List<string> all = new List<string>();
			Queue<string> pending = new Queue<string>(Dependencies(cmpPath, cmp));
			while (pending.Count > 0)
			{
				string template = pending.Dequeue();
				string templateCmp = Path.ChangeExtension(template, ".cmp");
				if (!all.Contains(template))
				{
					all.Add(template);
					if (File.Exists(templateCmp))
					{
						Dependencies(templateCmp, Load(templateCmp)).ForEach(pending.Enqueue);
					}
				}
			}
			return all;
		}
	}
}
