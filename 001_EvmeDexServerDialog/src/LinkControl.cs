namespace EvmeDex.Server.Dialog
{
    using EvmeDex.Server.Engine;
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Browser;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    public partial class LinkControl : UserControl, IDialogItemNodeControl
    {
        private const int HyperlinkButtonPadding = 5;

        /// <summary>
        /// Button sizes from the dialog element are given in units of this width rather than
        /// pixels. With a measured width of 7, for example, a ButtonWidth of 20 gives 140 pixels.
        /// It is read once for all instances and is taken from the shared DialogButtonTextStyle
        /// resource.
        /// </summary>
        static LinkControl()
        {
            // Measure the width of a "5" in the dialog button text style
            TextBlock fiveTextBlock = new TextBlock() { Style = Application.Current.Resources["DialogButtonTextStyle"] as Style };
            fiveTextBlock.Text = "5";
            s_quixelWidth = fiveTextBlock.ActualWidth;
        }

        private DialogItemNode _dialogItemNode;
        private TextBlock _linkTextBlock;
        private static double s_quixelWidth;
        private PopupInterviewWindow _popupInterviewWindow;

        public LinkControl(DialogItemNode dialogItemNode)
        {
            InitializeComponent();
            this.GotFocus += new RoutedEventHandler(LinkControl_GotFocus);

            // Set our data context
            _dialogItemNode = dialogItemNode;
            _dialogItemNode.FocusEntering += new EventHandler<MoveFocusEventArgs>(_dialogItemNode_FocusEntering);

            LinkDialogElement linkDialogElement = _dialogItemNode.DialogItem as LinkDialogElement;

            // One row and one column in the layout
            LayoutRoot.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

            // Create our button
            LayoutRoot.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            Button hyperlink = new Button() { HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Padding = new Thickness(HyperlinkButtonPadding)};
            hyperlink.Click += new RoutedEventHandler(hyperlink_Click);
            LayoutRoot.Children.Add(hyperlink);

            if (linkDialogElement.LinkDisplayType == LinkDisplayType.Button)
            {
                // Button Style
                if (linkDialogElement.ButtonWidth > 0) 
                    hyperlink.Width = linkDialogElement.ButtonWidth * s_quixelWidth;
                
                // Height is scaled by the same character width as Width, not by a line height, so
                // 3 units at a measured width of 7 is 21 pixels. Zero or negative values leave the
                // button to size to its content.
                if (linkDialogElement.ButtonHeight > 0)
                    hyperlink.Height = linkDialogElement.ButtonHeight * s_quixelWidth;

                // An image alone replaces the button content only when the Image flag is set and
                // Text is not. Image plus Text, or neither flag, takes the text branch, so a
                // button never shows both.
                if (((linkDialogElement.LinkDisplayStyle & LinkDisplayStyle.Image) == LinkDisplayStyle.Image) &&
                    ((linkDialogElement.LinkDisplayStyle & LinkDisplayStyle.Text) != LinkDisplayStyle.Text))
                {
                    // Create our image and set it before adding to the in-progress visual
                    Image image = new Image()
                    {
                        Stretch = Stretch.None,
                    };
                    // The image address is the parent interview's image base URL with the file
                    // name appended by plain string concatenation. RelativeOrAbsolute accepts
                    // either form of the result.
                    image.Source = new BitmapImage(new Uri(((BaseInterviewNode)_dialogItemNode.Parent).InterviewImageUrl + linkDialogElement.ImageFile, UriKind.RelativeOrAbsolute));
                    image.ImageFailed += new EventHandler<ExceptionRoutedEventArgs>(image_ImageFailed);

                    // Show the image as the button content
                    hyperlink.Content = image;
                }
                else
                {
                    _linkTextBlock = new TextBlock() { Style = Application.Current.Resources["DialogButtonTextStyle"] as Style};
                    _linkTextBlock.TextWrapping = TextWrapping.Wrap;
                    hyperlink.Content = _linkTextBlock;
                }
            }
            else
            {
                // Link Style
                LayoutRoot.Cursor = Cursors.Hand;

                Grid hyperlinkGrid = new Grid() { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
                hyperlinkGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

                int columnCount = 0;
                if ((linkDialogElement.LinkDisplayStyle & LinkDisplayStyle.Image) == LinkDisplayStyle.Image)
                {
                    // Add our image as the first column
                    hyperlinkGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

                    // Create our image and set it before adding to the in-progress visual
                    Image image = new Image()
                    {
                        Stretch = Stretch.None,
                    };
                    image.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    image.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                    image.Margin = new Thickness(0, 2, 0, 0);
                    image.Source = new BitmapImage(new Uri(((BaseInterviewNode)_dialogItemNode.Parent).InterviewImageUrl + linkDialogElement.ImageFile, UriKind.RelativeOrAbsolute));
                    image.ImageFailed += new EventHandler<ExceptionRoutedEventArgs>(image_ImageFailed);
                    image.SetValue(Grid.RowProperty, 0);
                    // columnCount advances after the image is placed, so the text block lands in
                    // column 1 when there is an image and in column 0 when there is not.
                    image.SetValue(Grid.ColumnProperty, columnCount++);
                    hyperlinkGrid.Children.Add(image);
                }

                // Text is shown when the Text flag is set, or when the Image flag is absent, so a
                // style with neither flag still falls back to text only. With both flags, the
                // image takes column 0 and the text column 1.
                if (((linkDialogElement.LinkDisplayStyle & LinkDisplayStyle.Text) == LinkDisplayStyle.Text) ||
                        (linkDialogElement.LinkDisplayStyle & LinkDisplayStyle.Image) != LinkDisplayStyle.Image)
                {
                    // Add our text as the second column
                    hyperlinkGrid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });

                    // Create our text and add to the in-progress visual after the image
                    _linkTextBlock = new TextBlock() { Style = Application.Current.Resources["DialogTextStyle"] as Style };
                    _linkTextBlock.TextDecorations = TextDecorations.Underline;
                    _linkTextBlock.TextWrapping = TextWrapping.Wrap;
                    // The 5 pixel left gap is added only when an image already occupies the first
                    // column, so text shown alone starts flush left.
                    if (hyperlinkGrid.Children.Count > 0) 
                        _linkTextBlock.Margin = new Thickness(5, 0, 0, 0);
                    _linkTextBlock.SetValue(Grid.RowProperty, 0);
                    _linkTextBlock.SetValue(Grid.ColumnProperty, columnCount);
                    hyperlinkGrid.Children.Add(_linkTextBlock);
                }

                // The hyperlink style is looked up in this control's own Resources, not the
                // application's, so it must be defined on this UserControl.
                hyperlink.Style = Resources["ButtonStyleHyperlink"] as Style;
                hyperlink.Content = hyperlinkGrid;
            }
        }

        /// <summary>
        /// If the specified image failed to load, show a missing image icon
        /// </summary>
        void image_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            (sender as Image).Source = SpriteCache.GetImage("hd-img-missing", ImageState.Enabled);
        }

        #region IDispose

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region IDialogItemNodeControl Members
        /// <summary>
        /// Updates the state of the dialog item.
        /// </summary>
        /// <param name="forceUpdate">If true, forces the control to reload all values from the dialog item.</param>
        public void Update(Boolean forceUpdate)
        {
            LinkDialogElement linkDialogElement = _dialogItemNode.DialogItem as LinkDialogElement;
            DialogUpdateFlags updateFlags = _dialogItemNode.UpdateFlags;

            if (forceUpdate || (updateFlags & DialogUpdateFlags.Hidden) == DialogUpdateFlags.Hidden)
            {
                LayoutRoot.Visibility = _dialogItemNode.Hidden ? Visibility.Collapsed : Visibility.Visible;
            }

            if (forceUpdate || (updateFlags & DialogUpdateFlags.Gray) == DialogUpdateFlags.Gray)
            {
                // Only the underlined text of the Hyperlink display type is recoloured. The Button
                // display type relies on IsEnabled alone for its greyed look.
                if (linkDialogElement.LinkDisplayType == LinkDisplayType.Hyperlink && _linkTextBlock != null)
                    _linkTextBlock.Foreground = new SolidColorBrush((_dialogItemNode.Gray) ? Colors.Gray : Colors.Blue);

                ((LayoutRoot.Children[0] as Button)).IsEnabled = !(_dialogItemNode.Gray);
            }

            // Prompt text is parsed only into a text block, so an image-only button ignores Prompt
            // updates.
            if (_linkTextBlock != null)
            {
                if (forceUpdate || (updateFlags & DialogUpdateFlags.Prompt) == DialogUpdateFlags.Prompt)
                {
                    PromptParserSource source = new PromptParserSource(this._dialogItemNode);
                    // The text is formatted with the text block's current font size and black as
                    // the base colour, so the parser's output can override the blue or grey
                    // applied above.
                    DialogControl.DotCodeParser.Parse(source, new TextBlockFormatter(_linkTextBlock, _linkTextBlock.FontSize, Colors.Black, source.Required), false);            
                }
            }
        }
        #endregion

        #region IDialogNodeControl Members
        /// <summary>
        /// Occurs when a navigation key is pressed.
        /// </summary>
        public event EventHandler<KeyEventArgs> NavigationKeyPress;
        private void FireNavigationKeyPress(KeyEventArgs e)
        {
            if (NavigationKeyPress != null)
            {
                NavigationKeyPress(this, e);
            }
        }

        /// <summary>
        /// Event that occurs when the dialog control needs to update the current resoure list
        /// </summary>
        public event EventHandler<ResourceUpdateEventArgs> ResourceUpdate;
        private void FireResourceUpdate(ResourceUpdateEventArgs e)
        {
            if (ResourceUpdate != null)
            {
                ResourceUpdate(this, e);
            }
        }
        #endregion

        #region INodeControl Members
        /// <summary>
        /// Represents the interview node underlying the dialog item.
        /// </summary>
        public DialogItemNode DialogItemNode
        {
            get
            {
                return _dialogItemNode;
            }
        }

        /// <summary>
        /// Performs the actual disposal work.
        /// </summary>
        /// <param name="disposing">True to clean up managed resources. False to clean up unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Both handlers are detached here so that the node's FocusEntering event no longer
                // points at this control after disposal.
                this.GotFocus -= new RoutedEventHandler(LinkControl_GotFocus);

                // Unsubscribe from focus events
                _dialogItemNode.FocusEntering -= new EventHandler<MoveFocusEventArgs>(_dialogItemNode_FocusEntering);
            }
        }
        #endregion

        /// <summary>
        /// The user has clicked a link button
        /// Invoke the script attached or launch the URL in a new window
        /// NOTE: This will be a pop blocked action under most browsers
        /// </summary>
        private void hyperlink_Click(object sender, RoutedEventArgs e)
        {
            LinkDialogElement linkDialogElement = _dialogItemNode.DialogItem as LinkDialogElement;
            // Script links open a popup interview built from the node's computed variable. Any
            // other element is treated as a web link, so a LinkDialogElement of another subtype
            // reaches the web branch.
            if (linkDialogElement is ScriptLinkDialogElement)
            {
                Interview popupInterview = _dialogItemNode.EvaluateComputedVariable();
                // A null interview from the computed variable means no popup is shown and nothing
                // else happens.
                if (popupInterview != null)
                {
                    ScriptLinkDialogElement slde = (ScriptLinkDialogElement)linkDialogElement;

                    _popupInterviewWindow = new PopupInterviewWindow(popupInterview, slde.Name, slde.ComputedVariableName);
                    ResizePopupInterviewWindow();
                    // Resize tracking is tied to the popup's lifetime and removed again in
                    // popupInterviewWindow_Closed. A fresh delegate instance is enough for removal
                    // because delegates with the same target and method compare equal.
                    Application.Current.Host.Content.Resized += new EventHandler(Content_Resized);
                    _popupInterviewWindow.Closed += new EventHandler(popupInterviewWindow_Closed);
                    _popupInterviewWindow.Show();
                }
            }
            else
            {
                // Launch Url
                WebLinkDialogElement wlde = linkDialogElement as WebLinkDialogElement;
                Uri url = HtmlFormatter.MakeAbsoluteUrl(wlde.Url, true);
                try
                {
                    // javascript: addresses are not navigated to. Their path is handed to the
                    // page's HDAPI object, so this requires that object on the hosting page.
                    if (url.Scheme == "javascript")
                    {
                        ScriptObject api = HtmlPage.Window.Eval("HDAPI") as ScriptObject;
                        api.Invoke("_DoWebLinkAction", url.AbsolutePath);
                    }
                    else
                        HtmlPage.Window.Navigate(url, "_blank", wlde.WindowOpenFeatures);
                }
                catch (Exception)
                { }
            }
        }

        /// <summary>
        /// We want the window to occupy 80 percent of the main content (we don't want it to be in between two values)
        /// </summary>
        private void ResizePopupInterviewWindow()
        {
            // The popup is always 80 percent of the host content in each direction. For example, a
            // 1000 by 600 host gives an 800 by 480 window.
            _popupInterviewWindow.Height = Application.Current.Host.Content.ActualHeight * 0.8;
            _popupInterviewWindow.Width = Application.Current.Host.Content.ActualWidth * 0.8;
        }

        /// <summary>
        /// The main content of our app has resized. Adjust the size of the popup interview window accordingly
        /// </summary>
        private void Content_Resized(object sender, EventArgs e)
        {
            // The resize is deferred through the dispatcher so that it runs after the current
            // Resized notification has finished.
            Dispatcher.BeginInvoke((Action)(() => {
                ResizePopupInterviewWindow();
            }));
        }

        /// <summary>
        /// Our popup window was Closed
        /// </summary>
        private void popupInterviewWindow_Closed(object sender, EventArgs e)
        {
            Application.Current.Host.Content.Resized -= new EventHandler(Content_Resized);
            _popupInterviewWindow.Closed -= new EventHandler(popupInterviewWindow_Closed);
            // Clearing the reference lets the next click create a new window.
            _popupInterviewWindow = null;
        }

        /// <summary>
        /// Handles the FocusEntering event of the _dialogItemNode control.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "It's not our fault that Silverlight provides inadequate null-checking :(")]
        void _dialogItemNode_FocusEntering(object sender, MoveFocusEventArgs e)
        {
            // LayoutRoot.Children[0] is always the Button added in the constructor, so focus goes
            // to it.
            TraceHelper.Focus(_dialogItemNode, String.Format(CultureInfo.InvariantCulture, "FocusEntering({0})", e.OptionName));
            (LayoutRoot.Children[0] as Button).Focus();
        }

        /// <summary>
        /// Handles the GotFocus event of the user control.
        /// </summary>
        void LinkControl_GotFocus(object sender, RoutedEventArgs e)
        {
            TraceHelper.Focus(_dialogItemNode, String.Format(CultureInfo.InvariantCulture, "GotFocus({0})", String.Empty));
            // The empty option name passed here matches the one written to the trace above it.
            _dialogItemNode.SetFocus(String.Empty);
        }
    }
}
