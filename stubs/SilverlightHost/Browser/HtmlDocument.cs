// Stand-in for System.Windows.Browser.HtmlDocument of the browser plug-in runtime: the page's document.
// It holds the page address and the elements the host side adds (e.g. BASE elements with an "href").
using System.Collections.Generic;
using System.Linq;

namespace System.Windows.Browser
{
	/// <summary>
	/// The page's document: its address and its elements by tag name.
	/// </summary>
	public class HtmlDocument : ScriptObject
	{
		private readonly List<KeyValuePair<string, ScriptObject>> _elements = new List<KeyValuePair<string, ScriptObject>>();

		/// <summary>
		/// The address of the page.
		/// </summary>
		public Uri DocumentUri { get; set; }

		/// <summary>
		/// Adds an element to the page, in document order; its attributes are its properties.
		/// </summary>
		public void AddElement(string tagName, ScriptObject element)
		{
			_elements.Add(new KeyValuePair<string, ScriptObject>(tagName, element));
		}

		/// <summary>
		/// The page's elements with this tag (case-insensitive), in document order.
		/// </summary>
		public ScriptObjectCollection GetElementsByTagName(string tagName)
		{
			return new ScriptObjectCollection(_elements
				.Where(e => string.Equals(e.Key, tagName, StringComparison.OrdinalIgnoreCase))
				.Select(e => e.Value)
				.ToList());
		}
	}
}
