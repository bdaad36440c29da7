namespace EvmeDex.Server.Engine
{
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Converts DOTCODE to HTML.
    /// </summary>
    public class HtmlFormatter : IDotCodeFormatter
    {
        /// <summary>
        /// Supplied by the caller; every Write method appends to it and nothing here clears it.
        /// </summary>
        private System.Text.StringBuilder _text;

        /// <summary>
        /// Initializes a new instance of the HtmlFormatter class that writes into the given string builder.
        /// </summary>
        /// <param name="text">The string builder receiving the HTML output.</param>
        public HtmlFormatter(System.Text.StringBuilder text)
        {
            _text = text;
        }

        /// <summary>
        /// Called before parsing is begun.
        /// </summary>
        /// <param name="parser">The parser object performing the parsing.</param>
        public void PreParse(IDotCodeParser parser) { }

        /// <summary>
        /// Called after parsing ends.
        /// </summary>
        /// <param name="parser">The IDotCodeParser object performing the parsing.</param>
        public void PostParse(IDotCodeParser parser) { }

        /// <summary>
        /// Raised when the IDotCodeParser needs output text to be written.
        /// </summary>
        /// <param name="parser">The parser object calling the function.</param>
        /// <param name="text">The text that needs to be written.</param>
        public void WriteText(IDotCodeParser parser, string text)
        {
            // Styles are collected separately first so that a span is written only when at least
            // one code is enabled.
            System.Text.StringBuilder sb = new StringBuilder();

            if (parser.IsCodeEnabled(PairedCode.Bold))
            {
                sb.Append("font-weight:bold; ");
            }

            if (parser.IsCodeEnabled(PairedCode.Italic))
            {
                sb.Append("font-style:italic; ");
            }

            // Both codes share one text-decoration declaration, since a second one would replace the first.
            if (parser.IsCodeEnabled(PairedCode.Strikethrough))
            {
                sb.Append(parser.IsCodeEnabled(PairedCode.Underline) ? "text-decoration:line-through underline; " : "text-decoration:line-through; ");
            }
            else if (parser.IsCodeEnabled(PairedCode.Underline))
            {
                sb.Append("text-decoration:underline; ");
            }

            if (parser.IsCodeEnabled(PairedCode.SmallCaps))
            {
                sb.Append("font-variant:small-caps; ");
            }
            
            if (parser.IsCodeEnabled(PairedCode.FontSizeChange))
            {
                // The size is written as a whole-number percentage, e.g. 125.4 becomes
                // "font-size:125%"; invariant culture keeps the CSS number culture-neutral.
                double fontSize = parser.ChangeFontSize(100);
                sb.Append("font-size:");
                sb.Append(fontSize.ToString("F0", System.Globalization.CultureInfo.InvariantCulture));
                sb.Append("%; ");
            }

            // Trimming drops the space after the last semicolon; an empty style means the text is
            // written without a span.
            string style = sb.ToString().TrimEnd();

            if (style.Length > 0)
            {
                _text.Append("<span style=\"");
                _text.Append(style);
                _text.Append("\">");
            }

            // The text is always HTML-encoded, so markup characters in the source text appear
            // literally.
            _text.Append(System.Windows.Browser.HttpUtility.HtmlEncode(text));

            if (style.Length > 0)
            {
                _text.Append("</span>");
            }
        }

        /// <summary>
        /// Raised when the IDotCodeParser needs a line break to be written.
        /// </summary>
        public void WriteLineBreak()
        {
            _text.Append("<p/>");
        }

        /// <summary>
        /// Raised when the IDotCodeParser encounters a web link.
        /// </summary>
        /// <param name="parser">The parser object calling the function.</param>
        /// <param name="linkUrl">The URL associated with the link.</param>
        /// <param name="text">The text associated with the link.</param>
        public void WriteWebLink(IDotCodeParser parser, string linkUrl, string text)
        {
            _text.Append("<a ");
            _text.Append(HDGetWebLinkAction(linkUrl, null));
            _text.Append(">");
            // Link text goes through WriteText, so active style codes apply as a span nested
            // inside the anchor.
            WriteText(parser, text);
            _text.Append("</a>");
        }

        /// <summary>
        /// Expects url to start with "javascript:"; those 11 characters are stripped here and added
        /// back after escaping.
        /// </summary>
        private static string EscapeJavaScriptUrl(string url)
        {
            string content = url.Substring(11);
            if (content.IndexOf('+') >= 0)
            {
                // '+' is only rewritten when present; without percent-escapes it always becomes
                // %2B so it stays a literal plus.
                if (System.Text.RegularExpressions.Regex.IsMatch(content, "%\\d{2}?", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                {
                    // Javascript URL with some URL-escaped content.
                    // If the URL-escaped content also contains a space character ("%20" or "\x20")
                    // then replace + with %2B. In all other cases, replace + with %20
                    if (System.Text.RegularExpressions.Regex.IsMatch(content, @"\x20|%20", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                    {
                        content = content.Replace("+", "%2B");
                    }
                    else
                    {
                        content = content.Replace("+", "%20");
                    }
                }
                else
                {
                    content = content.Replace("+", "%2B");
                }
            }

            // Quotes are percent-encoded so the result can sit inside the double-quoted href and
            // single-quoted script argument built below.
            content = content.Replace("'", "%27")
                             .Replace("\"", "%22");

            return "javascript:" + content;
        }

        /// <summary>
        /// Parses a given URL to make it absolute and fix any issues with javascript: urls, then return an absolute URI for it.
        /// </summary>
        /// <param name="url">The input URL.</param>
        /// <param name="isWebLink">Whether this URI is to be used for a web link.</param>
        public static System.Uri MakeAbsoluteUrl(string url, bool isWebLink)
        {
            // The comparison is ordinal and case-sensitive, so a "JavaScript:" prefix is not
            // escaped.
            if (url.StartsWith("javascript:", System.StringComparison.Ordinal))
            {
                url = EscapeJavaScriptUrl(url);
            }

            // Absolute URIs, including escaped javascript: ones, are returned as they are without
            // looking for a base.
            var original = new System.Uri(url, System.UriKind.RelativeOrAbsolute);
            if (original.IsAbsoluteUri)
            {
                return original;
            }

            // Try to find a base url
            System.Uri baseUri;
			// Base precedence is the HDBaseURLForLinks window property (web links only), then the
			// first BASE element with an href, then the document URI.
			string baseUrlValue = isWebLink ?
				(string)System.Windows.Browser.HtmlPage.Window.GetProperty("HDBaseURLForLinks") :
				null;

			// If there is a valid URL in the BaseURL property
			if (!string.IsNullOrEmpty(baseUrlValue))
			{
				baseUri = new System.Uri(baseUrlValue, System.UriKind.RelativeOrAbsolute);
			}
			else
			{
				// Find the first BASE tag with an href
				var baseEles = System.Windows.Browser.HtmlPage.Document.GetElementsByTagName("BASE");
				for (int i = 0; i < baseEles.Count; i++)
				{
					// Elements with an empty href are skipped; if none has one, baseUrlValue stays
					// empty and the document URI is used.
					baseUrlValue = (string)baseEles.ElementAt<System.Windows.Browser.ScriptObject>(i).GetProperty("href");
					if (!string.IsNullOrEmpty(baseUrlValue))
					{
						break;
					}
				}
				if (!string.IsNullOrEmpty(baseUrlValue))
				{
					baseUri = new System.Uri(baseUrlValue, System.UriKind.RelativeOrAbsolute);
				}
				else
				{
					// Use the document URL
					baseUri = System.Windows.Browser.HtmlPage.Document.DocumentUri;
				}
			}

            // Combine the two URIs
            return new System.Uri(baseUri, original);
        }

        private static string HDGetWebLinkAction(string url, string windowFeatures)
        {
            var uri = MakeAbsoluteUrl(url, true);
            // Script links pass the path part, the script text after the scheme, to
            // HDAPI._DoWebLinkAction.
            if (uri.Scheme == "javascript")
            {
                // JavaScript: action
                return "href=\"javascript:HDAPI._DoWebLinkAction('" + uri.AbsolutePath + "')\"";
            }
            else
            {
                // Some other kind of URI, probably http:
                url = uri.AbsoluteUri.Replace("'", "\\'");
                // Links with any other scheme open in a new browser window.
                return string.Format("href=\"{0}\" target=\"_blank\"", url);
            }
        }
    }
}
