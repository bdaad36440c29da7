// Stand-in for System.Windows.Browser.ScriptObjectCollection of the browser plug-in runtime: the list of
// page elements that HtmlDocument.GetElementsByTagName returns.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Windows.Browser
{
	/// <summary>
	/// A read-only list of page elements.
	/// </summary>
	public class ScriptObjectCollection : ReadOnlyCollection<ScriptObject>
	{
		public ScriptObjectCollection(IList<ScriptObject> elements)
			: base(elements)
		{
		}
	}
}
