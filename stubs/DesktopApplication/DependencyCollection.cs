// Stands in for the desktop application's COM type EvmeDex.DependencyCollection: the templates a template
// depends on, as full paths.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace EvmeDex
{
	/// <summary>
	/// Full paths of dependent templates, in the order the component files name them.
	/// </summary>
	public class DependencyCollection : ReadOnlyCollection<string>
	{
		internal DependencyCollection(IList<string> templates)
			: base(templates)
		{
		}
	}
}
