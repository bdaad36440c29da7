// Stand-in for System.Windows.AssemblyPart of the browser plug-in runtime, which loaded a downloaded
// assembly into the application. Here the bytes are loaded with Assembly.Load, and AppDomain.AssemblyResolve
// hands the assembly out by name, so Type.GetType("<type>, <assembly name>") finds its types.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace System.Windows
{
	/// <summary>
	/// Loads an assembly from a stream and makes it resolvable by its name.
	/// </summary>
	public class AssemblyPart
	{
		private static readonly List<Assembly> _loaded = new List<Assembly>();

		static AssemblyPart()
		{
			AppDomain.CurrentDomain.AssemblyResolve += ResolveLoaded;
		}

		/// <summary>
		/// Reads the assembly from the stream (from its current position) and loads it.
		/// </summary>
		public Assembly Load(Stream assemblyStream)
		{
			MemoryStream bytes = new MemoryStream();
			assemblyStream.CopyTo(bytes);
			Assembly assembly = Assembly.Load(bytes.ToArray());
			lock (_loaded)
			{
				_loaded.Add(assembly);
			}
			return assembly;
		}

		/// <summary>
		/// Answers a request for an assembly by the simple name of one loaded here (the latest one wins).
		/// </summary>
		private static Assembly ResolveLoaded(object sender, ResolveEventArgs args)
		{
			string name = new AssemblyName(args.Name).Name;
			lock (_loaded)
			{
				return _loaded.LastOrDefault(a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase));
			}
		}
	}
}
