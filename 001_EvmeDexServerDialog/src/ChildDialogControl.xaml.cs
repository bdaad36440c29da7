/*
 * A control that stands for one child dialog inside a parent dialog, with a navigation button, an
 * image showing its answered status and, optionally, a radio button or check box for grouped
 * true/false selection. A mouse-up on the button area or a click on the button raises
 * NavigateToChild and runs the bound NavigateToChildCommand. GroupType creates or removes the
 * toggle button. IsChecked and IsButtonEnabled are pushed onto that button when they change, and
 * its Checked and Unchecked events write back to IsChecked and are raised again with this control
 * as the sender. AnsweredStatus together with IsEnabled picks one of six shared sprite images.
 * IsChecked and IsButtonEnabled values set before GroupType creates the toggle are not copied onto
 * it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog
{
    public partial class ChildDialogControl : UserControl
    {
        public ChildDialogControl()
        {
            InitializeComponent();
            _trueFalseGroupType = TrueFalseGroupType.None;
            // Unanswered may equal the property's default, and in that case setting it raises no
            // change callback, so UpdateImage is also called directly.
            this.AnsweredStatus = AnsweredStatus.Unanswered;
            this.UpdateImage();
            // Lets the image switch between its enabled and disabled variants.
            this.IsEnabledChanged += new DependencyPropertyChangedEventHandler(ChildDialogControl_IsEnabledChanged);

            // With this control as the source, setting NavigateToChildCommand later also updates
            // the button's command.
            this.NavigateButton.SetBinding(ButtonBase.CommandProperty, new Binding("NavigateToChildCommand") { Source = this, Mode = BindingMode.OneWay });
            this.NavigateButton.Click += new RoutedEventHandler(NavigateButton_Click);

            // Mouse-up anywhere in the button grid is forwarded to the button through
            // ButtonGrid_MouseLeftButtonUp.
            this.ButtonGrid.MouseLeftButtonUp += new MouseButtonEventHandler(ButtonGrid_MouseLeftButtonUp);
        }

        #region Properties

        #region GroupType

        /// <summary>
        /// Non-null only while GroupType is not None.
        /// </summary>
        private ToggleButton _toggleButton;
        /// <summary>
        /// Starts as None in the constructor, so no toggle exists until GroupType is set.
        /// </summary>
        private TrueFalseGroupType _trueFalseGroupType;

        public TrueFalseGroupType GroupType
        {
            get { return _trueFalseGroupType; }
            set
            {
                // Setting the current value again is a no-op, so no second toggle is created.
                if (value != _trueFalseGroupType)
                {
                    if (value == TrueFalseGroupType.None)
                    {
                        // Remove toggle button.
                        this.LayoutRoot.Children.Remove(_toggleButton);
                        _toggleButton = null;
                    }
                    else
                    {
                        // Add toggle button.
                        if (value == TrueFalseGroupType.SingleSelect)
                        {
                            _toggleButton = new RadioButton();
                            // A fresh GUID makes each control's radio button the only member of
                            // its group, so grouping never clears radio buttons in other controls.
                            string groupName = Guid.NewGuid().ToString();
                            (_toggleButton as RadioButton).GroupName = groupName;
                        }
                        else
                        {
                            // Only the check box listens for Unchecked, because a radio button is
                            // not cleared by clicking it.
                            _toggleButton = new CheckBox();
                            (_toggleButton as CheckBox).Unchecked += new RoutedEventHandler(_toggleButton_Unchecked);
                        }

                        // Empty content shows only the box or circle, with no label.
                        _toggleButton.Content = string.Empty;
                        _toggleButton.Checked += new RoutedEventHandler(_toggleButton_Checked);
                        _toggleButton.VerticalAlignment = VerticalAlignment.Center;
                        this.LayoutRoot.Children.Add(_toggleButton);
                    }

                    _trueFalseGroupType = value;
                }
            }
        }
        #endregion

        #region IsChecked

        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register("IsChecked",
            typeof(bool?),
            typeof(ChildDialogControl),
            new PropertyMetadata(new PropertyChangedCallback(OnIsCheckedPropertyChanged)));

        public bool? IsChecked
        {
            get { return (bool?)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        private static void OnIsCheckedPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var childDialogControl = d as ChildDialogControl;
            if (childDialogControl._toggleButton != null)
            {
                // Setting the toggle raises its Checked or Unchecked event, which sets IsChecked
                // to the same value again; an unchanged value raises no new callback, so this does
                // not loop.
                childDialogControl._toggleButton.IsChecked = (bool?)e.NewValue;
            }
        }

        /// <summary>
        /// Raised with this control as the sender, not the inner toggle.
        /// </summary>
        public event EventHandler<RoutedEventArgs> Checked;

        private void _toggleButton_Checked(object sender, RoutedEventArgs e)
        {
            // IsChecked is updated before handlers run, so they see the new value.
            this.IsChecked = true;
            if (this.Checked != null)
            {
                this.Checked(this, e);
            }
        }
        #endregion

        #region IsButtonEnabled

        public static readonly DependencyProperty IsButtonEnabledProperty =
            DependencyProperty.Register("IsButtonEnabled",
            typeof(bool),
            typeof(ChildDialogControl),
            new PropertyMetadata(true, new PropertyChangedCallback(OnIsButtonEnabledChanged)));

        public bool IsButtonEnabled
        {
            get { return (bool)GetValue(IsButtonEnabledProperty); }
            set { SetValue(IsButtonEnabledProperty, value); }
        }

        private static void OnIsButtonEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var childDialogControl = d as ChildDialogControl;
            if (childDialogControl._toggleButton != null)
            {
                childDialogControl._toggleButton.IsEnabled = (bool)e.NewValue;
            }
        }

        #endregion

        #region NavigateToChild

        /// <summary>
        /// Raised only when the toggle is a check box, since only check boxes are hooked to
        /// _toggleButton_Unchecked.
        /// </summary>
        public event EventHandler<RoutedEventArgs> Unchecked;

        private void _toggleButton_Unchecked(object sender, RoutedEventArgs e)
        {
            this.IsChecked = false;
            if (this.Unchecked != null)
            {
                this.Unchecked(this, e);
            }
        }

        #endregion

        #region Dynamic Images

        /// <summary>
        /// Pick an image depending on the current state of the control.        /// </summary>
        private void UpdateImage()
        {
            // Choose an image.
            if (this.AnsweredStatus == AnsweredStatus.Answered)
            {
                // Any status other than Answered or PartiallyAnswered falls through to the
                // unanswered image.
                this.AnswerStatusImage.Source = IsEnabled ? s_dlg_ans : s_dlg_ansd;
            }
            else if (this.AnsweredStatus == AnsweredStatus.PartiallyAnswered)
            {
                this.AnswerStatusImage.Source = IsEnabled ? s_dlg_part : s_dlg_partd;
            }
            else
            {
                this.AnswerStatusImage.Source = IsEnabled ? s_dlg_unans : s_dlg_unansd;
            }
        }

        private void ChildDialogControl_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            this.UpdateImage();
        }

        #region AnsweredStatus

        /// <summary>
        /// Static initializers run before the first instance is built, so the constructor's
        /// UpdateImage call can use these six shared images.
        /// </summary>
        private static ImageSource s_dlg_ans = SpriteCache.GetImage("hd-dlg-a", ImageState.Enabled);
        private static ImageSource s_dlg_ansd = SpriteCache.GetImage("hd-dlg-a", ImageState.Disabled);
        private static ImageSource s_dlg_part = SpriteCache.GetImage("hd-dlg-p", ImageState.Enabled);
        private static ImageSource s_dlg_partd = SpriteCache.GetImage("hd-dlg-p", ImageState.Disabled);
        private static ImageSource s_dlg_unans = SpriteCache.GetImage("hd-dlg-u", ImageState.Enabled);
        private static ImageSource s_dlg_unansd = SpriteCache.GetImage("hd-dlg-u", ImageState.Disabled);

        public static readonly DependencyProperty AnsweredStatusProperty =
            DependencyProperty.Register("AnsweredStatus",
            typeof(AnsweredStatus),
            typeof(ChildDialogControl),
            new PropertyMetadata(new PropertyChangedCallback(OnAnsweredStatusChanged)));

        public AnsweredStatus AnsweredStatus
        {
            get { return (AnsweredStatus)GetValue(AnsweredStatusProperty); }
            set { SetValue(AnsweredStatusProperty, value); }
        }

        private static void OnAnsweredStatusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var childDialogControl = d as ChildDialogControl;
            childDialogControl.UpdateImage();
        }
        #endregion

        #endregion

        #endregion

        #region Navigation
        /// <summary>
        /// Null metadata leaves the default null, so the button has no command until one is set.
        /// </summary>
        public static readonly DependencyProperty NavigateToChildCommandProperty =
            DependencyProperty.Register("NavigateToChildCommand",
            typeof(System.Windows.Input.ICommand),
            typeof(ChildDialogControl), null);

        public ICommand NavigateToChildCommand
        {
            get { return (ICommand)GetValue(NavigateToChildCommandProperty); }
            set { SetValue(NavigateToChildCommandProperty, value); }
        }

        /// <summary>
        /// The child dialog has been requested by the user for a navigation step - either the main button
        /// has been pressed or the escape key has been pressed.
        /// </summary>
        public event EventHandler<RoutedEventArgs> NavigateToChild;

        private void OnNavigate(RoutedEventArgs e)
        {
            if (this.NavigateToChild != null)
            {
                this.NavigateToChild(this, e);
            }
        }

        private void ButtonGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // On mouse up in the navigation button, invoke the button. This means that we don't have to
            // do as much in the different event handling methods at the expense of a bit of code smell here. The
            // hit testing may not work correctly if the button has different sized padding.
            ButtonAutomationPeer peer = new ButtonAutomationPeer(this.NavigateButton);
            // A peer without the Invoke pattern is skipped, so nothing happens on mouse-up.
            IInvokeProvider invokeProv = peer.GetPattern(PatternInterface.Invoke) as IInvokeProvider;
            if (invokeProv != null)
            {
                // Invoking through the peer raises the button's Click and runs its command, the
                // same path as a real click.
                invokeProv.Invoke();
            }
        }

        private void NavigateButton_Click(object sender, RoutedEventArgs e)
        {
            // When the Button is clicked, pass this on to an event so that the owning dialog control can navigate.
            OnNavigate(e);
        }

        public void SetFocus(string optionName)
        {
            // Only the option name "$00GROUPED" targets the toggle, and only when one exists. For
            // example, with GroupType None the same name focuses the navigate button.
            if (_trueFalseGroupType != TrueFalseGroupType.None && optionName != null && optionName == "$00GROUPED")
            {
                _toggleButton.Focus();
            }
            else
            {
                this.NavigateButton.Focus();
            }
        }

        #endregion
    }
}
