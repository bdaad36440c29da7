/*
 * Link dialog element that passes display settings to the link base and adds a URL and a
 * window-open features string, both stored verbatim. Type reports it as a web link.
 */
using System;

namespace EvmeDex.Server.Engine
{
	public class WebLinkDialogElement : LinkDialogElement
	{

		public WebLinkDialogElement(string name, TextEvaluator titleEvaluator, LinkDisplayType linkDisplayType, LinkDisplayStyle linkDisplayStyle,
							LinkDisplayEnvironment linkDisplayEnvironment, int buttonWidth, int buttonHeight, string imageFile, TextEvaluator captionEvaluator,
							string url, string windowOpenFeatures)
			: base(name, titleEvaluator, linkDisplayType, linkDisplayStyle, linkDisplayEnvironment, buttonWidth, buttonHeight, imageFile, captionEvaluator)
		{
			// Neither string is checked, so null or empty values are kept as given.
			_url = url;
			_windowOpenFeatures = windowOpenFeatures;
		}

		public override DialogItemType Type
		{
			get { return DialogItemType.WebLinkDialogElement; }
		}


		public string Url
		{
			get { return _url; }
		}

		public string WindowOpenFeatures
		{
			get { return _windowOpenFeatures; }
		}

		private string _url;
		private string _windowOpenFeatures;

	}
}
