// Stand-in for System.Windows.Browser.HtmlDocument of the browser plug-in runtime: the page's document.
// It holds the page address; the host side's page has no elements the engine looks up (no BASE element).
using System.Collections.Generic;

namespace System.Windows.Browser
{
	/// <summary>
	/// The page's document: its address and its elements by tag name.
	/// </summary>
	public class HtmlDocument : ScriptObject
	{
		/// <summary>
		/// The address of the page.
		/// </summary>
		public Uri DocumentUri { get; set; }

		/// <summary>
		/// The page's elements with this tag: none, as the host side's page has none the engine looks up.
		/// </summary>
		public ScriptObjectCollection GetElementsByTagName(string tagName)
		{
			return new ScriptObjectCollection(new List<ScriptObject>());
		}
	}
}
