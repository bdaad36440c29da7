/*
 * Builds a navigation-bar button from an id, three delegates, a layout type, a separator position,
 * text, a tooltip and an image path. The constructor loads an image only when the layout allows
 * one. It then sets the content to image and text in a horizontal panel, the image alone, the text
 * alone, or a blank placeholder. A click runs _clickedDel with the id only when _clickEnabledDel
 * returns true. CheckActive runs at construction and on every mouse enter, leave and left press,
 * and lets _activeDel set IsEnabled through a callback; with no _activeDel the button stays
 * enabled. ShowText shrinks or restores the text without rebuilding the content.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog
{
    public class CustomNavigationbarButton : Button
    {
        private string _id;
        /// <summary>
        /// Consulted on every click; a false result swallows the click even though the button looks
        /// enabled.
        /// </summary>
        private ButtonClickEnabledDel _clickEnabledDel;
        private ButtonClickedDel _clickedDel;
        /// <summary>
        /// Optional; when null the button is always enabled and IsToggleButton is false.
        /// </summary>
        private ButtonActiveDel _activeDel;
        private HDNavSepPos _separator;
        /// <summary>
        /// The loaded image; it is replaced by the missing-image sprite if loading fails while this
        /// image is displayed.
        /// </summary>
        private ImageSource _normalBitmapImage;
        private string _toolTip;
        private bool _showText;
        private TextBlock _textblock;
        /// <summary>
        /// True only when the content is text alone; ShowText then truncates the text instead of
        /// hiding it.
        /// </summary>
        private bool _isTextOnly;
        private string _origText;

        public CustomNavigationbarButton(string id,
                            ButtonClickEnabledDel clickEnabledDel,
                            ButtonClickedDel clickedDel,
                            ButtonActiveDel activeDel,
                            HDNavBtnType buttonType,
                            HDNavSepPos separator,
                            string buttonText,
                            string tooltip,
                            string imageName)
        {
            Image buttonImage = null;
            TextBlock buttonTextBlock = null;
            StackPanel sp = null;

            // Both click delegates are required; activeDel alone may be null.
            if (clickEnabledDel == null)
                throw new ArgumentNullException("clickEnabledDel");

            if (clickedDel == null)
                throw new ArgumentNullException("clickedDel");


            _id = id;
            this.Name = _id;
            _clickEnabledDel = clickEnabledDel;
            _clickedDel = clickedDel;
            _activeDel = activeDel;
            _separator = separator;

            //default button type is always TextOnly (in case supplied buttonType is invalid or button has no image)
            if (buttonType != HDNavBtnType.TextOnly && !string.IsNullOrEmpty(imageName))
                _normalBitmapImage = GetCustomButtonImageSource(imageName);

            _toolTip = tooltip;
            if (!(string.IsNullOrEmpty(tooltip)))
                ToolTipService.SetToolTip(this, tooltip);

            // The style is applied only if the application defines it; otherwise the default
            // button look stays.
            if (Application.Current.Resources.Contains("NavigationButtonStyle"))
                Style = Application.Current.Resources["NavigationButtonStyle"] as Style;
            HorizontalAlignment = HorizontalAlignment.Right;
            VerticalAlignment = VerticalAlignment.Center;

            // The margin read here already includes any value set by NavigationButtonStyle, so
            // only an all-zero margin is replaced with 2,4,2,4.
            if (this.Margin.Equals(new Thickness(0, 0, 0, 0)))  //don't override margin if user has supplied one
                this.Margin = new Thickness(2, 4, 2, 4);

            _showText = true;
            _textblock = null;
            _isTextOnly = false;
            _origText = string.Empty;

            //determine the custom button's layout ---------------------
            //create Image object if there is an image
            if (buttonType != HDNavBtnType.TextOnly && _normalBitmapImage != null)
            {
                buttonImage = new Image();
                buttonImage.Stretch = Stretch.None;
                buttonImage.HorizontalAlignment = HorizontalAlignment.Left;
                buttonImage.VerticalAlignment = VerticalAlignment.Center;
                // The failure handler is attached before Source is set, so a failed load of this
                // source is caught.
                buttonImage.ImageFailed += new EventHandler<ExceptionRoutedEventArgs>(customNavigationbarButton_ImageFailed);
                buttonImage.Source = _normalBitmapImage; 
            }

            //create TextBlock object if there is text
            if ((buttonType != HDNavBtnType.ImageOnly) && (!string.IsNullOrEmpty(buttonText)))
            {
                buttonTextBlock = new TextBlock();
                buttonTextBlock.Style = Application.Current.Resources["NavigationTextStyle"] as Style;
                buttonTextBlock.TextWrapping = TextWrapping.NoWrap;
                buttonTextBlock.HorizontalAlignment = HorizontalAlignment.Stretch;
                buttonTextBlock.VerticalAlignment = VerticalAlignment.Center;
                buttonTextBlock.Margin = new Thickness(3, 0, 3, 0);
                buttonTextBlock.Text = InterviewNode.FixAmpersands(buttonText, false); //action button text is url-encoded
            }

            //if both text and image exist, create stackpanel that lays out image with text
            if ((buttonImage != null) && (buttonTextBlock != null))
            {
                sp = new StackPanel();
                sp.Orientation = System.Windows.Controls.Orientation.Horizontal;
                // ImageLeft puts the image first and aligns the button left; any other type with
                // both parts puts the text first and aligns right.
                if (buttonType == HDNavBtnType.ImageLeft)
                {
                    HorizontalAlignment = HorizontalAlignment.Left;
                    sp.Children.Add(buttonImage);
                    sp.Children.Add(buttonTextBlock);
                }
                else
                {
                    HorizontalAlignment = HorizontalAlignment.Right;
                    sp.Children.Add(buttonTextBlock);
                    sp.Children.Add(buttonImage);
                }
                Content = sp;
                // Kept so ShowText can hide this text block while the image stays visible.
                _textblock = buttonTextBlock;
            }
            //else if there is just a button image
            else if (buttonImage != null)
            {
                VerticalAlignment = System.Windows.VerticalAlignment.Stretch; //pill-style image button
                Content = buttonImage;
            }
            //if there is just button text
            else if (buttonTextBlock != null)
            {
                Content = buttonTextBlock;
                _textblock = buttonTextBlock;
                _isTextOnly = true;
                // The full text is saved so ShowText can restore it after shortening it to one
                // character.
                _origText = buttonTextBlock.Text;
            }
            //neither button image nor text exist - give the button content and a minimum width so it does not collapse to 0 width
            else
            {
                Content = " ";
                MinWidth = 15;
            }

            this.MouseEnter += new System.Windows.Input.MouseEventHandler(customNavigationbarButton__MouseEnter);
            this.MouseLeave += new System.Windows.Input.MouseEventHandler(customNavigationbarButton__MouseLeave);
            this.MouseLeftButtonDown += new MouseButtonEventHandler(customNavigationbarButton__MouseLeftButtonDown);
            this.Click += new RoutedEventHandler(customNavigationbarButton_Click);
            // Sets the initial enabled state before any mouse event has occurred.
            CheckActive();
        }

        /// <summary>
        /// Swaps in the missing-image sprite; _normalBitmapImage is replaced only if the failing
        /// Image was showing it, so the field keeps tracking what the button displays.
        /// </summary>
        void customNavigationbarButton_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            Image image = sender as Image;
            ImageSource missingImage = SpriteCache.GetImage("hd-img-missing", ImageState.Enabled);
            if (image.Source == _normalBitmapImage)
                _normalBitmapImage = missingImage;
            image.Source = missingImage;
        }

        void customNavigationbarButton__MouseEnter(object sender, MouseEventArgs e)
        {
            CheckActive();
        }

        void customNavigationbarButton__MouseLeave(object sender, MouseEventArgs e)
        {
            CheckActive();
        }

        void customNavigationbarButton__MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CheckActive();
        }

        void customNavigationbarButton_Click(object sender, RoutedEventArgs e)
        {
            // The check runs first, then the action receives this button's id.
            if (_clickEnabledDel())
                _clickedDel(_id);
        }


        public ImageSource GetCustomButtonImageSource(string path)
        {
            // Resolves the path to an absolute URI for the BitmapImage; load failures surface
            // later through ImageFailed, not here.
            return new BitmapImage(HtmlFormatter.MakeAbsoluteUrl(path, false));
        }

        public void CheckActive()
        {
            // Without an active delegate there is nothing to ask, so the button is simply enabled.
            if (_activeDel == null)
            {
                IsEnabled = true;
                return;
            }
            // IsEnabled changes only when the delegate invokes the callback, which it may do at
            // once or later.
            _activeDel(_id, (bool isActive) => { IsEnabled = isActive; });
        }

        public string ID
        {
            get { return _id; }
        }

        public string ToolTip
        {
            get { return _toolTip; }
        }

        public bool IsToggleButton
        {
            // Derived from whether an active delegate was given; no separate flag is stored.
            get { return (_activeDel != null); }
        }

        public HDNavSepPos Separator
        {
            get { return _separator; }
        }

        public bool ShowText
        {
            get
            {
                return _showText;
            }
            set
            {
                // Setting the same value again does nothing.
                if (_showText != value)
                {
                    // Image-only and placeholder buttons have no text block, so only the flag
                    // changes for them.
                    if (_textblock != null)
                    {
                        if (_isTextOnly)
                        {
                            // Example: Next collapses to N and expands back to Next from
                            // _origText.
                            _textblock.Text = value ? _origText : _origText.Substring(0, 1); //show first character of text string if text is collapsed
                        }
                        else
                        {
                            // With both image and text, only the text block is hidden, leaving the
                            // image in place.
                            _textblock.Visibility = value ? Visibility.Visible : System.Windows.Visibility.Collapsed;
                        }
                    }
                    _showText = value;
                }
            }
        }
    }
}
