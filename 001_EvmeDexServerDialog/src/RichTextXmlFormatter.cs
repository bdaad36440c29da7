using System;
using System.Globalization;
using System.Windows.Media;
using System.Collections.Generic;
using System.Xml;
using System.Text;

using EvmeDex.Server.Engine;


namespace EvmeDex.Server.Dialog
{
    /// <summary>
    /// Builds a LiquidRichText fragment: Style elements come first, then the Text and Xaml content,
    /// as parser callbacks arrive.
    /// </summary>
    internal class RichTextXmlFormatter : IDotCodeFormatter
    {
        internal enum TextAlignment { Left, Right }

        /// <summary>
        /// Fragment conformance lets each writer emit partial markup into a shared buffer without a
        /// document-level root check.
        /// </summary>
        private static XmlWriterSettings s_writerSettings = new XmlWriterSettings() { Encoding = Encoding.Unicode, ConformanceLevel = ConformanceLevel.Fragment };
        private XmlWriter _styleWriter;
        private XmlWriter _contentWriter;
        private StringBuilder _richTextXml;
        private StringBuilder _contentXml;
        private FontFamily _fontFamily;
        private double _fontSize;
        private string _textAlignment;
        private Color _textColor;
        private bool _required;
        private Dictionary<string, string> _styleDict;

        internal RichTextXmlFormatter(StringBuilder richTextXml, FontFamily fontFamily, double fontSize, TextAlignment textAlignment, Color textColor, bool required)
        {
            _richTextXml = richTextXml;
            _fontFamily = fontFamily;
            _fontSize = fontSize;
            _textAlignment = ((TextAlignment)textAlignment).ToString();
            _textColor = textColor;
            _required = required;
        }

        public void PreParse(IDotCodeParser parser)
        {
            // Styles are written straight to the output, while content is buffered separately and
            // appended in PostParse, so every Style precedes the content that uses it.
            _styleWriter = XmlWriter.Create(_richTextXml, s_writerSettings);
            _styleWriter.WriteStartElement("LiquidRichText");
            _styleWriter.WriteAttributeString("xmlns", "liquid", null, "clr-namespace:Liquid;assembly=Liquid.RichText");

            _contentXml = new StringBuilder();
            _contentWriter = XmlWriter.Create(_contentXml, s_writerSettings);

            _styleDict = new Dictionary<string, string>();

            // The default style is keyed by the empty string and named "Custom0", since the
            // dictionary is empty at this point.
            string defaultStyleName = WriteStyleElement(string.Empty, parser);
            if (_required)
            {
                // For a required prompt, an asterisk is the first text written, in whatever style
                // the parser reports at that point.
                WriteText(parser, "*");
            }
        }

        public void PostParse(IDotCodeParser parser)
        {
            // The content writer must be closed first so its buffer is flushed before being copied
            // raw into the style stream.
            _contentWriter.Close();
            _styleWriter.WriteRaw(_contentXml.ToString());
            _styleWriter.WriteEndElement();
            _styleWriter.Close();
        }

        public void WriteText(IDotCodeParser parser, string text)
        {
            string styleKey = GetStyleKey(parser);

            string styleName;
            // Runs with the same set of enabled codes and the same size change share one Style
            // element.
            if (!_styleDict.TryGetValue(styleKey, out styleName))
            {
                // No existing Style element matches the format specified by the DotCodeParser,
                // so write a new one and add this key/style combo to the cache.
                styleName = WriteStyleElement(styleKey, parser);
            }

            _contentWriter.WriteStartElement("Text");
            _contentWriter.WriteAttributeString("Style", styleName);
            _contentWriter.WriteCData(text);
            _contentWriter.WriteEndElement();
        }

        public void WriteLineBreak()
        {
            _contentWriter.WriteElementString("Newline", null);
        }

        public void WriteWebLink(IDotCodeParser parser, string linkUrl, string text)
        {
            _contentWriter.WriteStartElement("Xaml");
            // Links are written as embedded XAML rather than styled text, so they carry their own
            // font settings instead of a Style.
            _contentWriter.WriteStartElement("hd", "HDHyperlinkButton", DialogControl.DialogNamespace);

            Uri url = HtmlFormatter.MakeAbsoluteUrl(linkUrl, true);

            _contentWriter.WriteAttributeString("NavigateUri", url.OriginalString);
            // Only non-javascript links open in a new window.
            if (url.Scheme != "javascript")
            {
                _contentWriter.WriteAttributeString("TargetName", "_blank");
            }

            _contentWriter.WriteAttributeString("Content", text);

            double sizeAdj = _fontSize;
            if (parser.IsCodeEnabled(PairedCode.Bold))
            {
                _contentWriter.WriteAttributeString("FontWeight", "Bold");
            }
            if (parser.IsCodeEnabled(PairedCode.Italic))
            {
                _contentWriter.WriteAttributeString("FontStyle", "Italic");
            }
            if (parser.IsCodeEnabled(PairedCode.SmallCaps))
            {
                // SmallCaps text is drawn at three quarters of the base size, for example 12
                // becomes 9.
                sizeAdj = sizeAdj * .75;
            }
            if (parser.IsCodeEnabled(PairedCode.FontSizeChange))
            {
                sizeAdj = parser.ChangeFontSize(sizeAdj);
            }
            _contentWriter.WriteAttributeString("FontSize", sizeAdj.ToString(CultureInfo.InvariantCulture));

            _contentWriter.WriteAttributeString("Foreground", "#FF0000FF");
            _contentWriter.WriteAttributeString("FontFamily", _fontFamily.Source);

            _contentWriter.WriteEndElement();
            _contentWriter.WriteEndElement();
            // Raw carriage return written directly to the content stream after the link element.
            _contentWriter.WriteRaw("\r");
        }

        /// <summary>
        /// Builds a key from the indexes of enabled paired codes 0 to 5, plus the size change for
        /// FontSizeChange; for example Bold, Italic and a bigger-by-2 change might give "01"
        /// followed by the code index and "+2".
        /// </summary>
        private static string GetStyleKey(IDotCodeParser parser)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < 6; ++i)
            {
                if (parser.IsCodeEnabled((PairedCode)i))
                {
                    builder.AppendFormat(CultureInfo.InvariantCulture, "{0}", i);

                    // The FontSizeChange code is the only paired code that has an associated parameter.
                    // So, we use this value in our style key which determines the set of Style elements that we have
                    // previously published. There is a rare, but valid case where two calls to IDotCodeParser.IsCodeEnabled 
                    // would return true for the FontSizeChange code. However, the formatting would then be different because
                    // the FontSizeChange structures would e different. e.g.
                    //
                    //     Default font size = 12 pt,
                    //     First call to IsCodeEnabled selects the FontSizeChange = {Direction: ChangeDirection.Decrease; Amount: 2;}
                    //     Second call to IsCodeEnabled selects the FontSizeChange = {Direction: ChangeDirection.Increase; Amount: 4;}
                    //
                    // In this rare case, the resulting font sizes applied to the text are 10 and 16, respectively. We must
                    // be careful to use different styles in these cases (we could use the same style, but we would need to
                    // either split the run of text into two and/or use nesting the Span elements.
                    if (i == (int)PairedCode.FontSizeChange)
                    {
                        FontSizeChange fontsSizeChange = parser.FontSizeChange;
                        builder.AppendFormat(CultureInfo.InvariantCulture, "{0}{1}", fontsSizeChange.Direction == FontSizeChange.ChangeDirection.Increase ? '+' : '-', fontsSizeChange.Amount);
                    }
                }
            }
            return builder.ToString();
        }

        private string WriteStyleElement(string styleKey, IDotCodeParser parser)
        {
            // Names follow the dictionary count ("Custom0", "Custom1", and so on), so each new
            // style gets the next unused number.
            string styleName = string.Format(CultureInfo.InvariantCulture, "Custom{0}", _styleDict.Count);

            _styleWriter.WriteStartElement("Style");
            _styleWriter.WriteAttributeString("ID", styleName);

            double sizeAdj = _fontSize;
            if (parser.IsCodeEnabled(PairedCode.Bold))
            {
                _styleWriter.WriteAttributeString("FontWeight", "Bold");
            }
            if (parser.IsCodeEnabled(PairedCode.Italic))
            {
                _styleWriter.WriteAttributeString("FontStyle", "Italic");
            }
            if (parser.IsCodeEnabled(PairedCode.Strikethrough))
            {
                _styleWriter.WriteAttributeString("Effect", "Strike");
            }
            if (parser.IsCodeEnabled(PairedCode.Underline))
            {
                _styleWriter.WriteAttributeString("Decoration", "Underline");
            }
            if (parser.IsCodeEnabled(PairedCode.SmallCaps))
            {
                // SmallCaps is scaled before the FontSizeChange code, so the parser's adjustment
                // applies to the already reduced size.
                sizeAdj = sizeAdj * .75;
            }
            if (parser.IsCodeEnabled(PairedCode.FontSizeChange))
            {
                sizeAdj = parser.ChangeFontSize(sizeAdj);
            }
            _styleWriter.WriteAttributeString("FontSize", sizeAdj.ToString(CultureInfo.InvariantCulture));

            _styleWriter.WriteAttributeString("Foreground", _textColor.ToString());
            _styleWriter.WriteAttributeString("Alignment", _textAlignment);
            _styleWriter.WriteAttributeString("FontFamily", _fontFamily.Source);
            _styleWriter.WriteAttributeString("VerticalAlignment", "Center");
            _styleWriter.WriteEndElement();
            // Adding a key that already exists would throw, so callers write a style only after a
            // failed lookup.
            _styleDict.Add(styleKey, styleName);
            return styleName;
        }
    }
}
