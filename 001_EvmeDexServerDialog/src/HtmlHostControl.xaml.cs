/*
 * Displays a restricted subset of HTML in a rich text area. SetText escapes stray angle brackets,
 * drops divs marked "hd-img hd-rsrc" and keeps only whitelisted tags, self-closing a lone BR or
 * HR. It then wraps the result in a paragraph when needed and loads it, ignoring any load error.
 * The Visibility property forwards to the layout root.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Text.RegularExpressions;
using System.Windows.Resources;
using System.Windows.Markup;

namespace EvmeDex.Server.Dialog
{
	public partial class HtmlHostControl : UserControl
	{
		public HtmlHostControl()
		{
			InitializeComponent();
			var style = (Application.Current.Resources["ResourceRichTextBoxStyle"] as Style);
			if (style != null)
			{
				HtmlRichTextArea.Style = style;
			}
			HtmlRichTextArea.SetDefaultStyles();
		}

		public void SetText(string html)
		{
			//HtmlRichTextArea can not parse stray angle brackets such as "< " and " >",
			//so we'll replace those with escape sequences before parsing.
			html = Regex.Replace(html, @"\<\u0020|\u0020\>", new MatchEvaluator(
				delegate(Match m)
				{
					return (string.CompareOrdinal(m.Value, "< ") == 0 ? "&lt; " : " &gt;");
				}));
			// Removes a div whose opening tag contains "hd-img hd-rsrc", up to the first following
			// "/div>". Because . does not match newlines, such a div must sit on one line.
			html = Regex.Replace(html, @"<div[^>]*?hd-img hd-rsrc.*?\/div>", "");
			html = Regex.Replace(html, @"<([\w/]\w*).*?>", new MatchEvaluator(
				delegate(Match m)
				{
					string tagName;
					bool open;
					if (m.Value[1] == '/')	//	Closing tag
					{
						tagName = m.Groups[1].Value.Substring(1).ToUpper();
						open = false;
					}
					else					//	Opening tag
					{
						tagName = m.Groups[1].Value.ToUpper();
						open = true;
					}
					switch (tagName)
					{
						//	Empty tag name
						case "":
							if (m.Value[1] != '/')
								return "&lt;&gt;";
							return string.Empty;

						//	Tags that must be self-closed
						case "BR":
						case "HR":
							if (open)
							{
								// NextMatch looks at the following tag in the input, so "<br>x"
								// becomes "<BR/>x", while "<br></br>" is kept unchanged.
								Match nm = m.NextMatch();
								if (!nm.Success || nm.Value.ToUpper() != string.Format("</{0}>", tagName))
									return string.Format("<{0}/>", tagName);
							}
							return m.Value;

						//	Valid tags
						case "H1":
						case "H2":
						case "H3":
						case "IMG":
						case "P":
						case "DIV":
						case "SPAN":
						case "A":
						case "B":
						case "STRONG":
						case "I":
						case "ITALIC":
						case "U":
						case "UNDERLINE":
							return m.Value;

						//	Everything else
						default:
							return string.Empty;
					}
				}));
			try
			{
				// A fragment such as "Hi <b>x</b>" is loaded as "<p>Hi <b>x</b></p>". A fragment
				// starting with "<p class=…>" is wrapped too, since only a bare "<p>" counts.
				if (!html.TrimStart().StartsWith("<p>", StringComparison.OrdinalIgnoreCase))
					HtmlRichTextArea.Load("<p>" + html + "</p>");
				else
					HtmlRichTextArea.Load(html);
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// It is declared without override, so it hides the inherited property, and only callers
		/// typed as HtmlHostControl reach LayoutRoot.
		/// </summary>
		public Visibility Visibility
		{
			get { return LayoutRoot.Visibility; }
			set { if (LayoutRoot.Visibility != value) LayoutRoot.Visibility = value; }
		}
	}
}
