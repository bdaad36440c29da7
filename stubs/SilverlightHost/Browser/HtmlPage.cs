// Stand-in for System.Windows.Browser.HtmlPage of the browser plug-in runtime: the page that hosted the
// engine. The host side (example program, tests) puts the page's settings and script objects on Window.
namespace System.Windows.Browser
{
	/// <summary>
	/// The hosting page: its window and its document.
	/// </summary>
	public static class HtmlPage
	{
		private static readonly HtmlWindow _window = new HtmlWindow();
		private static readonly HtmlDocument _document = new HtmlDocument();

		public static HtmlWindow Window
		{
			get { return _window; }
		}

		public static HtmlDocument Document
		{
			get { return _document; }
		}
	}
}
