/*
 * Sends a hyperlink click to the hosting page's HDAPI script object when the URI uses the
 * javascript scheme, and otherwise navigates the browser window to the URI and target.
 */
using System;
using System.Diagnostics;
using System.Windows.Browser;
using System.Windows.Controls;

namespace EvmeDex.Server.Dialog {
	//------------------------------------------------------------------------------
	// HDHyperlinkButton
	//------------------------------------------------------------------------------

	/// <summary>
	/// HyperlinkButton subclass which understands both javascript and http links.
	/// </summary>
	public class HDHyperlinkButton : HyperlinkButton {
		public HDHyperlinkButton() { }

		protected override void OnClick() {
			try {
				if (NavigateUri.Scheme == "javascript") {
					ScriptObject hdapi =  HtmlPage.Window.Eval("HDAPI") as ScriptObject;
					// The URI's AbsolutePath is passed as the action argument.
					hdapi.Invoke("_DoWebLinkAction", NavigateUri.AbsolutePath);
				}
				else {
					HtmlPage.Window.Navigate(NavigateUri, TargetName);
				}
			}
			catch (Exception ex) {
				// Any failure, including a missing HDAPI object, is only written to debug output,
				// so the click does nothing.
				Debug.WriteLine("Error trying to navigate hyperlink: {0}", ex.Message);
			}
		}
	}
}
