// Stand-in for System.Windows.Browser.HttpUtility of the browser plug-in runtime; hands on to
// System.Net.WebUtility.
using System.Net;

namespace System.Windows.Browser
{
	/// <summary>
	/// HTML and URL encoding.
	/// </summary>
	public static class HttpUtility
	{
		public static string HtmlEncode(string html)
		{
			return WebUtility.HtmlEncode(html);
		}

		public static string UrlEncode(string url)
		{
			return WebUtility.UrlEncode(url);
		}
	}
}
