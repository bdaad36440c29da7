using EvmeDex.Server.Engine;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using System.Windows.Automation.Peers;
using System.Windows.Browser;


namespace EvmeDex.Server.Dialog
{
    public partial class DialogControl : UserControl
    {

      

        #region Data members

        public static readonly string DialogNamespace = "clr-namespace:EvmeDex.Server.Dialog;assembly=Dialog";

        public const int ButtonGlyphWidth = 18;

        private static DotCodeParser s_dotCodeParser = new DotCodeParser();
        private Interview _interview;
        private ResourceDefinition _currentResource;
        private double _resourcePaneHeight;
        private bool _reassertFocus;
        private double _navigationButtonMinHeight;
        private double _navigationBarMinWidth;
        private Visibility _navigationBarTextVisibility;
        private HashSet<string> _hiddenNavigationbarButtons;
        private List<CustomNavigationbarButton> _customEnabledStateNavigationbarButtons;
        private string _finishButtonToolTipKey;
        #endregion

        #region Properties, construction, initialization

        public static DotCodeParser DotCodeParser
        {
            get
            {
                return s_dotCodeParser;
            }
        }

        /// <summary>
        /// Scrolls content to make control visible.
        /// </summary>
        /// <param name="scrollViewer">ScrollViewer</param>
        /// <param name="frameworkElement"></param>
        internal static void ScollIntoView(ScrollViewer scrollViewer, FrameworkElement frameworkElement)
        {
            // Measures the element's offset inside the scroll viewer's viewport; adding
            // VerticalOffset turns it into an absolute position in the scrolled content.
            GeneralTransform transform = frameworkElement.TransformToVisual(scrollViewer);
            Point point = transform.Transform(new Point(0, 0));
            double viewportStart = scrollViewer.VerticalOffset;
            double viewportHeight = scrollViewer.ViewportHeight;
            double elementStart = scrollViewer.VerticalOffset + point.Y;
            double elementHeight = frameworkElement.ActualHeight;
            // An element taller than the viewport can never fit, so it is only nudged enough to
            // show an edge, and only when it is partly out of view.
            if (elementHeight > viewportHeight)
            {
                // Spreadsheets and multiple-choice lists are left where they are when taller than
                // the viewport, so scrolling does not jump away from the row or option in use.
                if (frameworkElement is SpreadsheetControl) return;
                if (frameworkElement is MultipleChoiceInputControl) return;
                if (elementStart < viewportStart)
                {
                    // The element starts above the viewport and ends inside it, so its bottom edge
                    // is aligned with the viewport bottom.
                    if (elementStart + elementHeight < viewportStart + viewportHeight)
                    {
                        scrollViewer.ScrollToVerticalOffset(Math.Max(elementStart + elementHeight - viewportHeight, 0));
                    }
                }
                else
                {
                    // The element starts inside the viewport and runs past its bottom, so its top
                    // edge is moved to the viewport top.
                    if (elementStart + elementHeight > viewportStart + viewportHeight && elementStart > viewportStart)
                    {
                        scrollViewer.ScrollToVerticalOffset(elementStart);
                    }
                }
            }
            else
            {
                // An element that fits is moved the least needed: its top goes to the viewport top
                // if it is above, or its bottom goes to the viewport bottom if it is below. For
                // example, with offset 100, viewport 300, element at 380 and height 50, the new
                // offset is 380+50-300 = 130.
                if (elementStart < viewportStart)
                {
                    scrollViewer.ScrollToVerticalOffset(elementStart);
                }
                else
                {
                    if (elementStart + elementHeight > viewportStart + viewportHeight)
                    {
                        scrollViewer.ScrollToVerticalOffset(Math.Max(elementStart + elementHeight - viewportHeight, 0));
                    }
                }
            }
        }


        // Scroll the control intoview if needd
        internal static void ScrollIntoView(Control control)
        {
            // Walks up the visual tree to the nearest enclosing ScrollViewer. If there is none,
            // nothing scrolls.
            DependencyObject obj = control;
            while (obj != null && !(obj is ScrollViewer))
            {
                obj = VisualTreeHelper.GetParent(obj);
            }
            if (obj != null)
            {
                ScollIntoView(obj as ScrollViewer, control);
            }
        }

        /// <summary>
        /// Called from JavaScript to display the resource page in a window.
        /// </summary>
        internal static void DisplayResourceWindow(string resourceText, string caption)
        {
             ScriptObject jsAPI = HtmlPage.Window.Eval("HDAPI") as ScriptObject;
             jsAPI.Invoke("_OpenResourceWindow", new object[]{resourceText, caption});


        }

        /// <summary>
        /// Strips ampersand from a string.
        /// </summary>
        internal static string StripAmpersand(string text)
        {
            // Only the first ampersand is removed, so "A&&B" becomes "A&B". Null text throws.
            int ampIndex = text.IndexOf('&');
            if (ampIndex >= 0)
            {
                text = text.Remove(ampIndex, 1);
            }
            return text;
        }

        /// <summary>
        /// Returns true if the answer source button should be displayed for a given interview node.
        /// </summary>
        internal static bool DisplayAnswerSourceButton(InterviewNode interviewNode)
        {
            // Current-answer-file sources always show the button. Answer-file and custom sources
            // show it only when the engine has an address registered for the source name.
            if (interviewNode.HasAnswerSource)
            {
                DataSource dataSource = interviewNode.Dialog.DataSource;
                switch (dataSource.Type)
                {
                    case DataSourceType.CurrentAnswerFile:
                        return true;

                    case DataSourceType.AnswerFile:
                    case DataSourceType.Custom:
                        return Engine.Engine.DataSourceAddressDict != null && Engine.Engine.DataSourceAddressDict.ContainsKey(dataSource.Name);                        
                }
            }
            return false;
        }

        /// <summary>
        /// Constructor. Instantiates all controls based on the specified interview.
        /// </summary>
        /// <param name="interview">Interview object.</param>
        public DialogControl(Interview interview)
        {
            
           // InitializeComponent runs before the null check, so the named XAML elements exist
           // before anything else touches them.
           InitializeComponent();

            if (interview == null)
            {
                throw new ArgumentNullException("interview");
            }

            LayoutUpdated += new EventHandler(DialogControl_LayoutUpdated);
            _navigationBarTextVisibility = Visibility.Visible;

            _interview = interview;
            _interview.PageModeChanging += new EventHandler<PageModeChangingEventArgs>(_interview_PageModeChanging);
            _interview.RefreshDialogContent += new EventHandler<RefreshInterviewEventArgs>(_interview_RefreshDialogContent);
            _interview.RefreshInterviewProgress += new EventHandler<RefreshInterviewProgressEventArgs>(_interview_RefreshInterviewProgress);
            _interview.Navigated += new EventHandler<NavigatedEventArgs>(_interview_Navigated);
            _interview.MoveFocus += new EventHandler<MoveFocusEventArgs>(_interview_MoveFocus);
            // The interview's Closing is forwarded as this control's Closed event.
            _interview.Closing += (s, e) => OnClosed();

            FirstLabel.Text = _interview.GetResourceString("navb_First");
            PreviousLabel.Text = _interview.GetResourceString("navb_Prev");
            NextLabel.Text = _interview.GetResourceString("navb_Next");
            LastLabel.Text = _interview.GetResourceString("navb_Last");
            FinishLabel.Text = _interview.GetResourceString("navb_Finish");

            FirstImage.Source = NavigationUIState.GetBuiltInButtonImageSource("First");
            PreviousUnansweredImage.Source = NavigationUIState.GetBuiltInButtonImageSource("PreviousUnanswered");
            PreviousImage.Source = NavigationUIState.GetBuiltInButtonImageSource("Previous");
            NextImage.Source = NavigationUIState.GetBuiltInButtonImageSource("Next");
            NextUnansweredImage.Source = NavigationUIState.GetBuiltInButtonImageSource("NextUnanswered");
            LastImage.Source = NavigationUIState.GetBuiltInButtonImageSource("Last");
            // A popup interview uses the "FinishPopup" image, visibility and tooltip; every other
            // interview uses "Finish".
            FinishImage.Source = NavigationUIState.GetBuiltInButtonImageSource(_interview.IsPopup ? "FinishPopup" : "Finish");
            First.Visibility = NavigationUIState.GetBuiltInButtonVisible("First") ? Visibility.Visible : Visibility.Collapsed;
            PreviousUnanswered.Visibility = NavigationUIState.GetBuiltInButtonVisible("PreviousUnanswered") ? Visibility.Visible : Visibility.Collapsed;
            Previous.Visibility = NavigationUIState.GetBuiltInButtonVisible("Previous") ? Visibility.Visible : Visibility.Collapsed;
            Next.Visibility = NavigationUIState.GetBuiltInButtonVisible("Next") ? Visibility.Visible : Visibility.Collapsed;
            NextUnanswered.Visibility = NavigationUIState.GetBuiltInButtonVisible("NextUnanswered") ? Visibility.Visible : Visibility.Collapsed;
            Last.Visibility = NavigationUIState.GetBuiltInButtonVisible("Last") ? Visibility.Visible : Visibility.Collapsed;
            Finish.Visibility = NavigationUIState.GetBuiltInButtonVisible(_interview.IsPopup ? "FinishPopup" : "Finish") ? Visibility.Visible : Visibility.Collapsed;

            ToolTipService.SetToolTip(First, _interview.GetResourceString("uitt_First"));
            ToolTipService.SetToolTip(PreviousUnanswered, _interview.GetResourceString("uitt_PrevU"));
            ToolTipService.SetToolTip(Previous, _interview.GetResourceString("uitt_Prev"));
            ToolTipService.SetToolTip(Next, _interview.GetResourceString("uitt_Next"));
            ToolTipService.SetToolTip(NextUnanswered, _interview.GetResourceString("uitt_NextU"));
            ToolTipService.SetToolTip(Last, _interview.GetResourceString("uitt_Last"));
            ToolTipService.SetToolTip(Finish, _interview.GetResourceString(_interview.IsPopup ? "nav_FinPopup" : "nav_Finish"));

            
            // Tab on Finish raises FocusLeaving so the host page can take focus past the plug-in.
            Finish.KeyDown += new KeyEventHandler(Finish_KeyDown);

            ContentScrollViewer.MouseWheel += new MouseWheelEventHandler(ContentScrollViewer_MouseWheel);

            ProgressBarEnabled = _interview.ProgressBarEnabled;
            // Seeds the progress bar and reports initial progress to the page script before any
            // refresh event arrives.
            UpdateProgressBar(_interview.HasRequiredUnansweredQuestions, _interview.HasErrorText, _interview.AnsweredCount, _interview.TotalCount);


        }

        #endregion

        #region Navigationbar private methods

        /// <summary>
        /// Can we call the button? Returns true when MayInvokeButton is not 
        /// animating or if the server response is not visible.
        /// </summary>
        public static bool MayInvokeButton()
        {
            // Asks the page script whether the server response overlay is hidden. The result is
            // cast to bool, so a missing HDAPI object or a non-bool return throws.
            ScriptObject jsAPI = HtmlPage.Window.Eval("HDAPI") as ScriptObject;
            return (bool)jsAPI.Invoke("_assertSvrRspHidden");
        }

        /// <summary>
        /// Custom Navigationbar button clicked.
        /// </summary>
        /// <param name="id">Button ID</param>
        private void CustomNavigationbarClicked(string id)
        {
            ScriptObject jsAPI = HtmlPage.Window.Eval("HDAPI") as ScriptObject;
            jsAPI.Invoke("_clickCustNBBtn", new object[] { id });
        }

        /// <summary>
        /// Check the custom Navigationbar button active (enabled) state.
        /// </summary>
        /// <param name="id">Button ID</param>
        /// <param name="isActiveDel">Function to be invoked to calulate the active state.</param>
        private void CustomNavigationbarEnabled(string id, ButtonIsActiveDel isActiveDel)
        {
            ScriptObject jsAPI = HtmlPage.Window.Eval("HDAPI") as ScriptObject;
            jsAPI.Invoke("_custNBBtnIsEnabled", new object[] { id, isActiveDel });
        }

        /// <summary>
        /// Make the new custom Navigationbar buttons defined by ApplyCustomNavigationbarButtonDefs.
        /// </summary>
        /// <param name="buttonDefinitions"></param>
        public void ApplyCustomNavigationbarButtonDefinitions(IEnumerable<CustomNavigationbarButtonDef> buttonDefinitions)
        {
            foreach (CustomNavigationbarButtonDef btnDef in buttonDefinitions)
            {
                // The enabled-state delegate is attached only when the definition has an enabled
                // state; without it the button's enabled state is never checked through the
                // script.
                var button = new CustomNavigationbarButton(btnDef.ID, MayInvokeButton, CustomNavigationbarClicked, 
                                                           btnDef.HasEnabledState ? new ButtonActiveDel(CustomNavigationbarEnabled) : null,
                                                           btnDef.ButtonType, btnDef.SeparatorPos, btnDef.ButtonText, btnDef.Tooltip, btnDef.ImageName);
                button.Name = btnDef.Name;
                // An ID hidden before its button existed is applied now and removed from the
                // pending set, so the set only holds IDs with no button yet.
                if (_hiddenNavigationbarButtons != null && _hiddenNavigationbarButtons.Contains(button.ID))
                {
                    button.Visibility = Visibility.Collapsed;
                    _hiddenNavigationbarButtons.Remove(button.ID);
                }
                // Determine the index into the navigatation button columns of the stack panel,
                // taking into account separators and as well as skipping over expansion buttons.
                List<int> childButtonIndexList = new List<int>();
                StackPanel navigationGroupStackPanel = GetNavigationGroupPanel(btnDef.Cell);
                for (int i = 0; i < navigationGroupStackPanel.Children.Count; ++i)
                {
                    if (navigationGroupStackPanel.Children[i] is Button)
                    {
                        childButtonIndexList.Add(i);
                    }
                }
                int columnIndex = btnDef.ButtonIndex;
                // An out-of-range index, including a negative one, appends the button at the end
                // of the group.
                if (columnIndex < 0 || columnIndex >= childButtonIndexList.Count)
                {
                    columnIndex = navigationGroupStackPanel.Children.Count;
                }
                else
                {
                    columnIndex = childButtonIndexList[columnIndex];
                    // When the button at the target position has a left separator, the insert
                    // point moves before that separator so the separator stays attached to its
                    // button.
                    if (HasLeftSeparator(navigationGroupStackPanel.Children[columnIndex] as Button))
                    {
                        columnIndex--;
                    }
                }
                if (btnDef.SeparatorPos == HDNavSepPos.Left || btnDef.SeparatorPos == HDNavSepPos.Both)
                {
                    // The post-increment keeps columnIndex pointing just past the last inserted
                    // item, so the separator, button and separator land in order.
                    navigationGroupStackPanel.Children.Insert(columnIndex++, CreateSeparatorImage());
                }
                navigationGroupStackPanel.Children.Insert(columnIndex++, button);
                if (btnDef.SeparatorPos == HDNavSepPos.Right || btnDef.SeparatorPos == HDNavSepPos.Both)
                {
                    navigationGroupStackPanel.Children.Insert(columnIndex++, CreateSeparatorImage());
                }
                // Recomputed after every insert because a new button can change which separators
                // sit between visible buttons.
                UpdateNavigationbarSeparatorVisibility(navigationGroupStackPanel);
                if (btnDef.HasEnabledState)
                {
                    _customEnabledStateNavigationbarButtons = _customEnabledStateNavigationbarButtons ?? new List<CustomNavigationbarButton>();
                    _customEnabledStateNavigationbarButtons.Add(button);
                }
                // Only the first custom button ever added is kept; forward tabbing falls back to
                // it when Next is hidden.
                FirstCustomNavButton = FirstCustomNavButton ?? button;
            }
        }


        /// <summary>
        /// If the button is an internal button return the name of the button else the button ID.
        /// </summary>
        /// <param name="btnID">Button ID</param>
        private string GetNavigationbarButtonInternalName(string btnID)
        {
                // Maps a public button ID to the XAML name of a built-in button. An unknown ID is
                // treated as a custom button ID.
                string internalBtnId = NavigationUIState.GetBuiltInButtonInternalName(btnID);
                if (string.IsNullOrEmpty(internalBtnId))
                {
                    return btnID;
                }
                return internalBtnId;
        }


        /// <summary>
        /// Clicked the specified button in the Navigationbar.
        /// </summary>
        /// <param name="button">Button to click</param>
        private void ClickTheButton(Button button)
        {
            // Invoking through the automation peer raises Click just like a user press, so the
            // same handlers and checks run.
            var buttonPeer = new ButtonAutomationPeer(button);
            var provider = buttonPeer.GetPattern(PatternInterface.Invoke) as IInvokeProvider;
            if (provider != null)
            {
                provider.Invoke();
            }
        }
        /// <summary>
        /// Create a seperator image. Used for the custom buttons.
        /// </summary>
        /// <returns>Image control</returns>
        private Image CreateSeparatorImage()
        {
            // New separators copy the XAML NavSep image, so custom separators look the same as the
            // built-in one.
            var templateSeperator = Navigationbar.FindName("NavSep") as Image;
            return new Image() { Margin = templateSeperator.Margin, Stretch = templateSeperator.Stretch, Source = templateSeperator.Source };
        }

        /// <summary>
        /// Returns the Separator of the specified button.
        /// </summary>
        /// <param name="button">Button to check</param>
        /// <returns></returns>
        private HDNavSepPos GetSeparator(Button button)
        {
            CustomNavigationbarButton customButton = button as CustomNavigationbarButton;
            if (customButton != null)
            {
                return customButton.Separator;
            }
            else if (button.Name == "Finish")    // Only the Finish button has a seperator.
            {
                return HDNavSepPos.Left;
            }
            return HDNavSepPos.None;
        }

        /// <summary>
        /// Returns true if the specified button has a left side seperator.
        /// </summary>
        /// <param name="button">Button to check</param>
        /// <returns></returns>
        private bool HasLeftSeparator(Button button)
        {
            HDNavSepPos sep = GetSeparator(button);
            return sep == HDNavSepPos.Left || sep == HDNavSepPos.Both;
        }


        /// <summary>
        /// Get the stack panel for building the Navigationbar. The Navigationbar 
        /// has three cells Left, Middle, Right.
        /// </summary>
        private StackPanel GetNavigationGroupPanel(HDNavBarCell navGroup)
        {
            switch (navGroup)
            {
                case HDNavBarCell.Left:
                    // Any cell value other than Left or Middle falls into the right group.
                    return Navigationbar.FindName("NavGroupLeft") as StackPanel;
                case HDNavBarCell.Middle:
                    return Navigationbar.FindName("NavGroupMiddle") as StackPanel;
                default:
                    return Navigationbar.FindName("NavGroupRight") as StackPanel;
            }
        }

        /// <summary>
        /// Called to set to true or false depending on if there is a visible button to its right.
        /// The goal is to have a seperator between each group of expansion buttons.
        /// The way this algorithim works is that it finds all of the visible buttons and sets
        /// the seperator images accordingly. The seperator positions are adjusted when a 
        /// button is made visible or invisible by the application.
        /// </summary>
        private void UpdateNavigationbarSeparatorVisibility(StackPanel stackpanel)
        {
            int i, j, len;
            Button button;
            Image image;
            List<int> visibleButtonIndexes = new List<int>();
            // Find the visible expansion buttons.
            for (i = 0; i < stackpanel.Children.Count; i++)
            {
                button = stackpanel.Children[i] as Button;
                if (button != null && button.Visibility == Visibility.Visible)
                {
                    visibleButtonIndexes.Add(i);
                }
            }
            len = visibleButtonIndexes.Count;
            // If there are no visible expanion buttons then hide all of the seperator images.
            i = len > 0 ? visibleButtonIndexes[0] : stackpanel.Children.Count;
            for (j = 0; j < i; j++)
            {
                image = stackpanel.Children[j] as Image;
                if (image != null)
                {
                    image.Visibility = Visibility.Collapsed;
                }
            }
            if (len == 0) return;
            // Show every other seperator image.
            for (i = 1; i < len; i++)
            {
                bool show = true;
                for (j = visibleButtonIndexes[i - 1] + 1; j < visibleButtonIndexes[i]; j++)
                {
                    image = stackpanel.Children[j] as Image;
                    if (image != null)
                    {
                        image.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                        show = false;
                    }
                }
            }
            // Hide seperat images to the right of the last visible expansion button.
            for (j = visibleButtonIndexes[len - 1] + 1; j < stackpanel.Children.Count; j++)
            {
                image = stackpanel.Children[j] as Image;
                if (image != null)
                {
                    image.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Called to show and hide the seperator images.
        /// </summary>
        private void UpdateNavigationbarSeparatorVisibility()
        {
            UpdateNavigationbarSeparatorVisibility(GetNavigationGroupPanel(HDNavBarCell.Left));
            UpdateNavigationbarSeparatorVisibility(GetNavigationGroupPanel(HDNavBarCell.Middle));
            UpdateNavigationbarSeparatorVisibility(GetNavigationGroupPanel(HDNavBarCell.Right));
        }

        #endregion

        #region Navigation bar public methods


        /// <summary>
        /// Gets and sets the page mode (see PageMode enumeration).
        /// </summary>
        public PageMode PageMode
        {
            get
            {
                // A true IsSinglePage maps to PageMode.SinglePage, and otherwise to NormalPaged.
                if (!_interview.IsSinglePage)
                {
                    return PageMode.NormalPaged;
                }
                else
                {
                    return PageMode.SinglePage;
                }
            }

            set
            {
                if (value != PageMode)
                {
                    // Answers are synced before switching, so input in the current page is not
                    // lost when the content is rebuilt.
                    _interview.DoAnswerSync();
                    // A refusal hands back its reason in errorMessage for the alert below.
                    string errorMessage = "";
                    if (_interview.SetPageMode(value, ref errorMessage, true))
                    {
                        _interview.Update();
                    }
                    else
                    {
                        Engine.Engine.Alert(errorMessage);
                    }
                    // Focus is set again on the next LayoutUpdated, after the rebuilt content has
                    // been laid out.
                    _reassertFocus = true;
                }
            }
        }


        /// <summary>
        /// Set the button's minimum height so when the toggle length changes the 
        /// toggle height remains the same.
        /// </summary>
        private void SetNavButtonMinHeight(DependencyObject elem)
        {
            if (elem == null) return;

            // The search stops at the first Button on a path and does not recurse into it.
            if (elem is Button)
            {
                (elem as Button).MinHeight = _navigationButtonMinHeight;
            }
            else
            {
                int count = VisualTreeHelper.GetChildrenCount(elem);
                for (int i = 0; i < count; ++i)
                {
                    SetNavButtonMinHeight(VisualTreeHelper.GetChild(elem, i));
                }
            }
        }

        /// <summary>
        /// Set text block visibility.
        /// </summary>
        private void SetTextBlockVisibility(DependencyObject elem, Visibility visibility)
        {
            if (elem == null) return;

            // Images are skipped so glyphs stay visible when labels collapse.
            if (elem is Image) return;               // Skip over images .. alert, arrows

            if (elem is CustomNavigationbarButton)
            {
                (elem as CustomNavigationbarButton).ShowText = visibility == Visibility.Visible;
            }
            else if (elem is TextBlock)
            {
                (elem as TextBlock).Visibility = visibility;
            }
            else
            {
                int count = VisualTreeHelper.GetChildrenCount(elem);
                for (int i = 0; i < count; ++i)
                {
                    SetTextBlockVisibility(VisualTreeHelper.GetChild(elem, i), visibility);
                }
            }
        }

        /// <summary>
        /// Toggles the Navigationbar text between collapsed and visible.
        /// </summary>
        private Visibility NavigationBarTextVisibility
        {
            get
            {
                return _navigationBarTextVisibility;
            }
            set
            {
                // Only a real change walks the tree, because LayoutUpdated can set this value on
                // every layout pass.
                if (value != _navigationBarTextVisibility)
                {
                    SetTextBlockVisibility(this.Navigationbar, value);
                    _navigationBarTextVisibility = value;
                }
            }
        }



        /// <summary>
        /// This runs on every layout pass. Changes are posted through the Dispatcher so the layout
        /// is not changed while it is still running.
        /// </summary>
        void DialogControl_LayoutUpdated(object sender, EventArgs e)
        {
            if (_reassertFocus)
            {
                _reassertFocus = false;
                _interview.CurrentOutlineNode.ReassertFocus(FocusDirection.Forward);
            }
            // The First button's height is captured once, on the first pass where it is non-zero,
            // and applied to all nav buttons so they keep that height when the labels collapse.
            // The method returns early so the width check waits for the next pass.
            if (_navigationButtonMinHeight <= 0.0)
            {
                Button btnFirst = FindName("First") as Button;
                if (btnFirst != null)
                {
                    _navigationButtonMinHeight = btnFirst.ActualHeight;
                    Dispatcher.BeginInvoke(() => SetNavButtonMinHeight(this.Navigationbar));
                    return;
                }
            }
            var navBarWidth = this.ActualWidth;
            var navBarActualWidth = this.Navigationbar.ActualWidth;
            if (NavigationBarTextVisibility == Visibility.Visible)
            {
                // Labels are hidden when the bar is wider than the control, and the full width is
                // remembered. They are shown again only when the control is more than 5 px wider
                // than that, which stops the labels from flickering at the boundary.
                if (navBarWidth < navBarActualWidth)
                {
                    _navigationBarMinWidth = navBarActualWidth;
                    this.Dispatcher.BeginInvoke(() => NavigationBarTextVisibility = Visibility.Collapsed);
                }
            }
            else
            {
                if (navBarWidth > _navigationBarMinWidth + 5.0)
                {
                    this.Dispatcher.BeginInvoke(() => NavigationBarTextVisibility = Visibility.Visible);
                }
            }
        }



        /// <summary>
        /// Update the progress bar with the answered and total questions.  
        /// </summary>
        /// <param name="answeredQuestions">Number of answered questions.</param>
        /// <param name="totalQuestions">Total number of questions.</param>
        private void UpdateProgressBar(bool hasRequiredUnanswerewdQuestions, bool hasErrorText, int answeredQuestions, int totalQuestions)
        {
            // Maximum is set before Value, so a larger answered count is not clamped by the old
            // maximum.
            ProgressBar.Maximum = totalQuestions;
            ProgressBar.Value = answeredQuestions;

            Brush style = null;
            if (hasRequiredUnanswerewdQuestions || hasErrorText)
            {
                style = Application.Current.Resources["RequiredUnansweredInterviewProgressBrush"] as Brush;
            }
            else if (answeredQuestions >= totalQuestions)
            {
                style = Application.Current.Resources["CompletedInterviewProgressBrush"] as Brush;
            }
            else
            {
                style = Application.Current.Resources["NormalInterviewProgressBrush"] as Brush;
            }
            if (style != null)
            {
                ProgressBar.Foreground = style;
            }

            // State is reported to the page as 0 for complete, 1 for in progress, 2 for required
            // questions unanswered, 3 for errors, and 4 for both required questions and errors.
            int per = 0;
            if (hasRequiredUnanswerewdQuestions)
            {
                per = hasErrorText ? 4 : 2;
            }
            else if (hasErrorText)
            {
                per = 3;
            }
            else
            {
                per = answeredQuestions >= totalQuestions ? 0 : 1;
            }
            ScriptObject jsAPI = HtmlPage.Window.Eval("HDAPI") as ScriptObject;
            jsAPI.Invoke("_invokeHandler", new object[] { "OnHDProgress", false, false,
                                                          "Answered", answeredQuestions,
                                                          "Total", totalQuestions,
                                                          "State", per });

        }



        /// <summary>
        /// Handles the event indicating that the interview progress bar info needs updating.
        /// </summary>
        private void _interview_RefreshInterviewProgress(object sender, RefreshInterviewProgressEventArgs e)
        {
            UpdateProgressBar(e.HasRequiredUnansweredQuestions, e.HasErrorText, e.AnsweredQuestions, e.TotalQuestions);
        }

        /// <summary>
        /// Handles the PageModeChanging event from the Interview object.
        /// </summary>
        private void _interview_PageModeChanging(object sender, PageModeChangingEventArgs e)
        {
            // Old node controls are removed before the interview switches modes, so the rebuild
            // starts from an empty grid and the top of the page.
            ClearContentGrid();
            ContentScrollViewer.ScrollToVerticalOffset(0);
        }

        /// <summary>
        /// Updates the Navigate buttons based on their enabled state.
        /// </summary>
        public void UpdateBuiltInNavigationbarButtons()
        {
            First.IsEnabled = _interview.IsFirstEnabled;
            PreviousUnanswered.IsEnabled = _interview.IsPreviousUnansEnabled;
            Previous.IsEnabled = _interview.IsPreviousEnabled;
            Next.IsEnabled = _interview.IsNextEnabled;
            NextUnanswered.IsEnabled = _interview.IsNextUnansEnabled;
            Last.IsEnabled = _interview.IsLastEnabled;
        }

        /// <summary>
        /// Set the specified Navigationbar button visibility.
        /// </summary>
        /// <param name="btnID">One of the Built-In type names, or the CustomNavigationbarButton's ID.</param>
        /// <param name="visible">True if visible, false if invisible.</param>
        public bool SetNavigationbarButtonVisible(string btnID, bool visible)
        {
            string btnName = GetNavigationbarButtonInternalName(btnID);
            if (!string.IsNullOrEmpty(btnName))
            {
                // "FinishPopup" and "Finish" both name the single Finish button.
                Button button = Navigationbar.FindName(btnName == "FinishPopup" ? "Finish" : btnName) as Button;
                if (button != null)
                {
                    button.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                    UpdateNavigationbarSeparatorVisibility();
                }
                // Hide state is tracked only for custom IDs. This lets a custom button hidden
                // before it is created start out collapsed.
                if (string.IsNullOrEmpty(NavigationUIState.GetBuiltInButtonInternalName(btnID)))
                {
                    if (!visible)
                    {
                        _hiddenNavigationbarButtons = _hiddenNavigationbarButtons ?? new HashSet<string>();
                        _hiddenNavigationbarButtons.Add(btnName);
                    }
                    else if (_hiddenNavigationbarButtons != null && _hiddenNavigationbarButtons.Contains(btnName))
                    {
                        _hiddenNavigationbarButtons.Remove(btnName);
                    }
                }
                // Returns false when no button exists yet, even though the hide request was
                // recorded.
                return button != null;
            }
            return false;
        }

        /// <summary>
        /// Set the button's image.
        /// </summary>
        private void SetNavButtonImage(DependencyObject elem, ImageSource imageSource)
        {
            if (elem == null) return;

            if (elem is Image)
            {
                ((Image)elem).Source = imageSource;
            }
            else
            {
                int count = VisualTreeHelper.GetChildrenCount(elem);
                for (int i = 0; i < count; ++i)
                {
                    SetNavButtonImage(VisualTreeHelper.GetChild(elem, i), imageSource);
                }
            }
        }

        /// <summary>
        /// Sets the specified Navigationbar button's image to the specifed image.
        /// </summary>
        /// <param name="btnID">Button ID. Builtin or CustomNavigationbarButton.ID.</param>
        /// <param name="imageName">Name of the image to use.</param>
        public void SetNavigationbarButtonImage(string btnID, string imageName)
        {
            string btnName = GetNavigationbarButtonInternalName(btnID);
            if (!string.IsNullOrEmpty(btnName))
            {
                Button button = Navigationbar.FindName(btnName == "FinishPopup" ? "Finish" : btnName) as Button;
                if (button != null && button.Content is DependencyObject)
                {
                    CustomNavigationbarButton customButton = button as CustomNavigationbarButton;
                    // Custom buttons take the named image. Built-in buttons ignore imageName and
                    // reload their own default image.
                    ImageSource source = (customButton != null) ? customButton.GetCustomButtonImageSource(imageName) : NavigationUIState.GetBuiltInButtonImageSource(btnName);
                    SetNavButtonImage(button.Content as DependencyObject, source);
                }
            }
        }

        /// <summary>
        /// Checks if the specified Navigationbar button is enabled. The enabled state for custom buttons
        /// is determine by a the evaluating the boolean return value of the javascript function OnHDNBBtn.
        /// </summary>
        /// <param name="btnID">Built-In button type name or the CustomNavigationBtnDefinition ID property.</param>
        /// <returns>True means it's enabled.</returns>
        public bool IsNavigationbarButtonEnabled(string btnID)
        {
           // Returns false while the server response is shown, whatever the button state is.
           if (MayInvokeButton())
           {
                string btnName = GetNavigationbarButtonInternalName(btnID);
                if (!string.IsNullOrEmpty(btnName))
                {
                    Button button = Navigationbar.FindName(btnName == "FinishPopup" ? "Finish" : btnName) as Button;
                    if (button != null)
                    {
                        CustomNavigationbarButton customButton = button as CustomNavigationbarButton;
                        if (customButton != null)
                        {
                            // The enabled state is refreshed before it is read, because it can be
                            // out of date since the last content refresh.
                            customButton.CheckActive();
                        }
                        else
                        {
                            UpdateBuiltInNavigationbarButtons();
                        }
                        if (button.IsEnabled)
                        {
                            return true;
                        }
                    }
                }
           }
           return false;
        }

        /// <summary>
        /// Invoke the specified Navigationbar button.
        /// </summary>
        /// <param name="btnID">Built-In button type name or the CustomNavigationBtnDefinition ID property.</param>
        /// <returns>True if invoke could be requested, false otherwise.</returns>
        public bool InvokeNavigationbarButton(string btnID)
        {
            if (MayInvokeButton())
            {
                string btnName = GetNavigationbarButtonInternalName(btnID);
                if (!string.IsNullOrEmpty(btnName))
                {
                    Button button = Navigationbar.FindName(btnName == "FinishPopup" ? "Finish" : btnName) as Button;
                    if (button != null)
                    {
                        CustomNavigationbarButton customButton = button as CustomNavigationbarButton;
                        if (customButton != null)
                        {
                            customButton.CheckActive();
                        }
                        else
                        {
                            UpdateBuiltInNavigationbarButtons();
                        }
                        if (button.IsEnabled)
                        {
                            ClickTheButton(button);
                        }
                        // Returns true when the button exists, even if it was disabled and not
                        // clicked.
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks if the custom buttons that have an enabled state function 
        /// indicate they should be enabled/disabled.
        /// </summary>
        private void UpdateCustomNavigationbarButtons()
        {
            if (_customEnabledStateNavigationbarButtons != null)
            {
                foreach (CustomNavigationbarButton customButton in _customEnabledStateNavigationbarButtons)
                {
                    customButton.CheckActive();
                }
            }
        }

        #endregion

        #region Interview event handlers


        /// <summary>
        /// Handles the event indicating that the interview content needs updating.
        /// </summary>
        private void _interview_RefreshDialogContent(object sender, RefreshInterviewEventArgs e)
        {
            if (_interview.IsSinglePage)
            {
                SinglePageUpdate();
            }
            else
            {
                MultiPageUpdate(e.CurrentNodeChanged);
            }
            // The resource is cleared here and set again by the Navigated handler for the new
            // current node.
            _currentResource = null;
            UpdateBuiltInNavigationbarButtons();
            UpdateCustomNavigationbarButtons();

            ImageSource finishImageSource;
            string toolTipKey;
            if (_interview.InEditSpreadsheetRow)
            {
                finishImageSource = SpriteCache.GetImage("hd-nav-FinishEM", ImageState.Enabled);
                toolTipKey = "nav_FinEM";
            }
            else if (_interview.IsPopup)
            {
                finishImageSource = NavigationUIState.GetBuiltInButtonImageSource("FinishPopup");
                toolTipKey = "nav_FinPopup";
            }
            else
            {
                finishImageSource = NavigationUIState.GetBuiltInButtonImageSource("Finish");
                toolTipKey = "nav_Finish";
            }
            // The Finish image and tooltip are replaced only when the mode key changes, which
            // avoids resetting them on every refresh.
            if (string.IsNullOrEmpty(_finishButtonToolTipKey) || _finishButtonToolTipKey != toolTipKey)
            {
                // This relies on the Finish content being a StackPanel with the image as its
                // second child, as in the XAML.
                Image imageCtrl = ((Finish.Content as StackPanel).Children[1] as Image);
                imageCtrl.Source = finishImageSource;
                ToolTipService.SetToolTip(Finish, _interview.GetResourceString(toolTipKey));
                _finishButtonToolTipKey = toolTipKey;
            }
        }

        /// <summary>
        /// Method to complete navigation as well if PerformScroll flag is set make sure
        /// the node is on the top part of the visible scroll area.
        /// </summary>
        private void _interview_Navigated(object sender, NavigatedEventArgs e)
        {
            if (e.PerformScroll && _interview.IsSinglePage && ContentScrollViewer.ScrollableHeight > 0)
            {
                // This assumes every child of ContentGrid is an IInterviewNodeControl; Cast throws
                // on any other child.
                IInterviewNodeControl nodeControl = _interview.CurrentOutlineNode != null ? ContentGrid.Children.Cast<IInterviewNodeControl>().FirstOrDefault(control => control.InterviewNode.ID == _interview.CurrentOutlineNode.ID) : null;
                if (nodeControl != null)
                {
                    GeneralTransform transform2 = ((nodeControl as FrameworkElement)).TransformToVisual(ContentScrollViewer);
                    var point = transform2.Transform(new Point(0, 0));
                    // The current node is scrolled to the top of the viewport, and layout is
                    // forced so later focus code sees the new positions.
                    ContentScrollViewer.ScrollToVerticalOffset(ContentScrollViewer.VerticalOffset + point.Y);
                    ContentScrollViewer.UpdateLayout();
                }
            }

            if (this._interview.CurrentNode != null && this._interview.CurrentNode.Dialog != null && this._interview.CurrentNode.Dialog.Resource != null)
            {
                var rDef = new ResourceDefinition(this._interview.CurrentNode);
                // The resource is replaced only when it differs by content, so the same node does
                // not count as a change.
                if (_currentResource == null || !_currentResource.Equals(rDef))
                {
                    _currentResource = rDef;
                }
            }
            else
            {
                _currentResource = null;
            }

            if (ResourcePaneVisibility == Visibility.Visible)
            {
                UpdateResourcePane();
            }

            if (e.MoveFocus)
            {
                // Focus is deferred until after the new content has been laid out.
                this.Dispatcher.BeginInvoke(
                    () =>
                    {
                        if (_interview.CurrentOutlineNode != null)
                        {
                            _interview.CurrentOutlineNode.AdvanceFocus(false, FocusDirection.Forward);
                        }
                    });
            }
        }

        /// <summary>
        /// Scrolls the focused element into if visible.
        /// </summary>
        public void ScrollFocusIntoView()
        {
            DependencyObject obj = FocusManager.GetFocusedElement() as DependencyObject;
            // Walks up from the focused element to its enclosing input, link or spreadsheet
            // control, so the whole field is brought into view.
            while (obj != null && !(obj is InputControl || obj is LinkControl || obj is SpreadsheetControl))
            {
                obj = VisualTreeHelper.GetParent(obj);
            }

            if ((obj != null) && (obj is FrameworkElement))
            {
                ScollIntoView(this.ContentScrollViewer, (obj as FrameworkElement));
            }
        }

        /// <summary>
        /// Handles the event indicating that an interview node requests move focus.
        /// </summary>
        private void _interview_MoveFocus(object sender, MoveFocusEventArgs e)
        {
            ScrollFocusIntoView();
        }

        /// <summary>
        /// Updates the content in the single page mode.  This is accomplished by adding InteriewNodeControl objects to
        /// the content grid.
        /// </summary>
        private void SinglePageUpdate()
        {
            TitleGrid.Visibility = Visibility.Collapsed;
            // The grid is updated only when a descendant reports a change in content, visibility,
            // enabled state or children.
            if ((_interview.Root.DescendantUpdateflags & (DialogUpdateFlags.DialogContentRelated | DialogUpdateFlags.Hidden | DialogUpdateFlags.NodeEnabled | DialogUpdateFlags.ChildCount)) != 0)
            {
                Thickness dialogMargin = (Thickness)Application.Current.Resources["InterDialogSpacing"];
                // Bottom margin is dropped and the first item also loses its top margin, so
                // spacing is only added between dialogs.
                dialogMargin.Bottom = 0;
                int i = 0;
                while (i < _interview.Root.Children.Count)
                {
                    InterviewNode node = _interview.Root.Children[i];
                    FrameworkElement uiElement = null;
                    // Controls are reused by node ID unless the node was newly added. Row i keeps
                    // the invariant that children 0..i-1 match Root.Children 0..i-1.
                    if ((node.UpdateFlags & DialogUpdateFlags.NewlyAdded) != DialogUpdateFlags.NewlyAdded)
                    {
                        // There is a chance that this node's control exists farther down the content grid when sections get collapsed, so look down further
                        int j;
                        // Searches forward for a matching control. The controls skipped over
                        // belong to nodes that are gone, such as collapsed sections.
                        for (j = i; j < ContentGrid.Children.Count && ((ContentGrid.Children[j] as IInterviewNodeControl).InterviewNode.ID != node.ID); j++);
                        if (j < ContentGrid.Children.Count)
                        {
                            for (int k = i; k < j; k++)
                            {
                                // Always removes at i, because each removal shifts the next stale
                                // control down into position i.
                                RemoveInterviewNodeControl(i);
                            }
                            IInterviewNodeControl nodeCtrl = ContentGrid.Children[i] as IInterviewNodeControl;
                            nodeCtrl.Update(false);
                            uiElement = nodeCtrl as FrameworkElement;
                            uiElement.SetValue(Grid.RowProperty, i);
                        }
                    }
                    if (uiElement == null)
                    {
                        IInterviewNodeControl newNodeControl;
                        if (node is RepeatNode && !((RepeatNode)node).IsSpreadsheet)
                        {
                            newNodeControl = (new RepeatControl((RepeatNode)node));
                        }
                        else
                        {
                            newNodeControl = new DialogContentControl(node, node.Type != InterviewNodeType.Repeat);
                        }
                        newNodeControl.NavigationKeyPress += interviewNodeControl_NavigationKeyPress;
                        newNodeControl.ResourceUpdate += new EventHandler<ResourceUpdateEventArgs>(interviewNodeControl_ResourceUpdate);
                        newNodeControl.Update(true);
                        uiElement = newNodeControl as FrameworkElement;
                        // A row definition is inserted with each child at the same index, so row
                        // and child counts stay equal; RemoveInterviewNodeControl depends on that.
                        ContentGrid.RowDefinitions.Insert(i, new RowDefinition() { Height = GridLength.Auto });
                        uiElement.SetValue(Grid.RowProperty, i);
                        uiElement.SetValue(Grid.ColumnProperty, 0);
                        ContentGrid.Children.Insert(i, uiElement);
                    }
                    if (i == 0)
                    {
                        Thickness margin = dialogMargin;
                        margin.Top = 0;
                        uiElement.Margin = margin;
                    }
                    else
                    {
                        uiElement.Margin = dialogMargin;
                    }
                    i++;
                }
                // Controls left past the last node belong to removed nodes.
                while (i < ContentGrid.Children.Count)
                {
                    RemoveInterviewNodeControl(i);
                }
            }
        }

        /// <summary>
        /// Updates the content in the Breadcrumb mode.  The current content is displayed with
        /// buttons for each parent node that can take a new answer.
        /// </summary>
        /// <param name="currentNodeChanged">True if the interview's currrent node changed.  This can
        /// indicate that focus should be changed and the progess bar updated.</param>
        private void MultiPageUpdate(bool currentNodeChanged)
        {
            TitleGrid.Visibility = Visibility.Visible;
            bool fullUpdate = false;
            if (currentNodeChanged)  // Interview current node changed.  Need to rebuild
            {
                // breadcrums (title grid)
                ClearContentGrid();
                ContentScrollViewer.ScrollToVerticalOffset(0);
                Stack<InterviewNode> breadCrumbStack = new Stack<InterviewNode>();
                InterviewNode breadCrumbNode = _interview.CurrentOutlineNode != null ? _interview.CurrentOutlineNode.Parent as InterviewNode : null;
                while (breadCrumbNode != null)
                {
                    // The breadcrumb keeps only ancestors that get their own page: dialogs,
                    // non-spreadsheet-row iterations, and spreadsheet repeats. Nodes shown on
                    // their parent are skipped.
                    if (!breadCrumbNode.IsOnParent &&
                            (breadCrumbNode.Type == InterviewNodeType.Dialog ||
                                (breadCrumbNode.Type == InterviewNodeType.Iteration && !(breadCrumbNode as IterationNode).IsSpreadsheetRow) ||
                                (breadCrumbNode.Type == InterviewNodeType.Repeat && (breadCrumbNode as RepeatNode).IsSpreadsheet)))
                    {
                        // The walk goes upward, so a stack reverses it and the breadcrumbs show
                        // root-first.
                        breadCrumbStack.Push(breadCrumbNode);
                    }
                    breadCrumbNode = breadCrumbNode.Parent as InterviewNode;
                }
                int breadCrumbCount = 0;
                while (breadCrumbStack.Count > 0)
                {
                    ParentTitleControl parentTitle = new ParentTitleControl(breadCrumbStack.Pop());
                    parentTitle.SetValue(Grid.RowProperty, breadCrumbCount++);
                    TitleGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                    TitleGrid.Children.Add(parentTitle);
                }

                // interview node (content grid)
                if (this._interview.CurrentOutlineNode != null)
                {
                    DialogContentControl dialogContentCtrl = new DialogContentControl(_interview.CurrentOutlineNode, true);
                    dialogContentCtrl.NavigationKeyPress += interviewNodeControl_NavigationKeyPress;
                    dialogContentCtrl.ResourceUpdate += new EventHandler<ResourceUpdateEventArgs>(interviewNodeControl_ResourceUpdate);
                    ContentGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });
                    ContentGrid.Children.Add(dialogContentCtrl);
                }
                fullUpdate = true;
            }
            // Unlike single-page mode, a ChildCount flag alone does not trigger an update
            // here.
            if (fullUpdate || (_interview.Root.DescendantUpdateflags &
                (DialogUpdateFlags.DialogContentRelated | DialogUpdateFlags.NodeEnabled | DialogUpdateFlags.Hidden)) != 0)
            {
                for (int i = 0; i < TitleGrid.Children.Count; i++)
                {
                    ParentTitleControl parentTitleCtrl = TitleGrid.Children[i] as ParentTitleControl;
                    parentTitleCtrl.Update(fullUpdate);
                }

                if (ContentGrid.Children.Count > 0)
                {
                    DialogContentControl dialogContentCtrl = this.ContentGrid.Children[0] as DialogContentControl;
                    dialogContentCtrl.Update(fullUpdate);
                    if (dialogContentCtrl.InterviewNode.Type == InterviewNodeType.Iteration)
                    {
                        IterationNode iterNode = dialogContentCtrl.InterviewNode as IterationNode;
                        if (iterNode.DisplayAddButton && !iterNode.IsHiddenNew)
                        {
                            dialogContentCtrl.UpdateAddButton(fullUpdate);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes an interview node control from the specified position in the content grid.
        /// </summary>
        private void RemoveInterviewNodeControl(int index)
        {
            IInterviewNodeControl nodeCtrl = ContentGrid.Children[index] as IInterviewNodeControl;
            // Handlers are detached and the control disposed before removal, so removed controls
            // do not keep raising key or resource events.
            nodeCtrl.NavigationKeyPress -= interviewNodeControl_NavigationKeyPress;
            nodeCtrl.ResourceUpdate -= interviewNodeControl_ResourceUpdate;
            nodeCtrl.Dispose();
            ContentGrid.RowDefinitions.RemoveAt(index);
            ContentGrid.Children.RemoveAt(index);
        }

        /// <summary>
        /// Clears the title and content grids.  Called when switching page modes as well as
        /// single page mode if every node in the interview needs to be rebuilt.
        /// </summary>
        private void ClearContentGrid()
        {
            TitleGrid.RowDefinitions.Clear();
            TitleGrid.Children.Clear();
            while (ContentGrid.Children.Count > 0)
            {
                RemoveInterviewNodeControl(0);
            }
        }

        #endregion

        /// <summary>
        /// The navigation bar.
        /// </summary>
        public Grid Navigationbar
        {
            get { return NavigationGrid; }
        }

        /// <summary>
        /// The first custom button added to the first column of expansion buttons.
        /// </summary>
        private Button FirstCustomNavButton
        {
            get;
            set;
        }


        /// <summary>
        /// Recursive helper method for finding a DialogContentControl. 
        /// Iterates children looking for the control with a specific InterviewNode ID.
        /// </summary>
        /// <param name="uiElements">Children to look at.</param>
        /// <param name="id">InterviewNode ID</param>
        /// <returns>DialogContentControl or null.</returns>
        private DialogContentControl FindDialogContentControl(UIElementCollection uiElements, int id)
        {
            DialogContentControl c = null;
            for (int i = 0; c == null && i < uiElements.Count; i++)
            {
                c = uiElements[i] as DialogContentControl;
                if (c != null)
                {
                    if (c.InterviewNode.ID != id)
                    {
                        c = null;
                    }
                }
                else
                {
                    // Any non-DialogContentControl child is assumed to be a RepeatControl; other
                    // child types throw.
                    c = FindDialogContentControl((uiElements[i] as RepeatControl).LayoutRoot.Children, id);
                }
            }
            return c;
        }



        /// <summary>
        /// Raised when focus is leaving the control.  Happens when tabbing forward or backward
        /// through the last field.
        /// </summary>
        public event EventHandler<FocusLeavingEventArgs> FocusLeaving;




        /// <summary>
        /// Moves the focus forward or reverse based on the key pressed and the current control with focus.
        /// </summary>
        /// <remarks>
        /// This method is called when the interview returns and after the FocusManager has reset the focus.
        /// </remarks>
        private void AdvanceFocus(FocusDirection direction, AdvanceFocusDel callbackFunction)
        {
            if (callbackFunction == null)
            {
                // A no-op callback lets the rest of the method call it without null checks.
                callbackFunction = advance => { };
            }
            if (_interview.CurrentOutlineNode == null)
            {
                callbackFunction(false);

                return;
            }
            InterviewNode nextFocusNode = _interview.CurrentOutlineNode.GetNextFocusNode(direction);
            gotoDialogLoop(nextFocusNode, direction, callbackFunction);
        }












        /// <summary>
        /// The next back or forward dialog needs to be navigated to in order to see if it can
        /// receive focus. Recursive method looping until the focus can be set or the first or
        /// last node is reached.
        /// </summary>
        /// <param name="interviewNode">Dialog node that may get focus.</param>
        /// <param name="direction">Direction, forward or backwards, to GoTo dialog.</param>
        /// <param name="callbackFunction">Called with true when focus was set, false otherwise.</param>
        private void gotoDialogLoop(InterviewNode interviewNode, FocusDirection direction, AdvanceFocusDel callbackFunction)
        {
            // rollbackReason is passed by value and is never read back here.
            string rollbackReason = "";

            if (interviewNode != null)
            {

                this._interview.GotoDialog(interviewNode, rollbackReason, false, false,
                    (gotoSuccess, message) =>
                    {
                        if (!gotoSuccess)
                        {
                            Engine.Engine.Alert(message);
                        }

                        // Going backward into an iteration, its visible, enabled Add button,
                        // the last button of the last layout child, takes focus before the fields.
                        if (direction == FocusDirection.Reverse && interviewNode.Type == InterviewNodeType.Iteration)
                        {
                            IterationNode node = interviewNode as IterationNode;
                            if (node.DisplayAddButton && node.AddButtonVisibility == Visibility.Visible && node.AddButtonIsEnabled)
                            {
                                DialogContentControl dialogNodeCtrl = FindDialogContentControl(this.ContentGrid.Children, node.ID);
                                Button addButton = (dialogNodeCtrl.LayoutRoot.Children[dialogNodeCtrl.LayoutRoot.Children.Count - 1] as Grid).Children.Last() as Button;
                                addButton.Focus();

                                callbackFunction(true);
                                return;
                            }
                        }

                        interviewNode.AdvanceFocus(false, direction,
                            (shouldAdvance, mn) =>
                            {
                                if (shouldAdvance)
                                {
                                    callbackFunction(true);
                                }
                                else
                                {
                                    // When the dialog has no focusable field, the search moves to
                                    // the next node in the same direction. A null node ends the
                                    // recursion at the edge.
                                    gotoDialogLoop(interviewNode.GetNextFocusNode(direction), direction, callbackFunction);
                                }
                            });
                    });
            }
            else
            {
                
                // Past the last dialog, focus goes to Next, then to the first custom button; it
                // fails when the bar is collapsed or neither button can take it.
                if (direction == FocusDirection.Forward)
                {
                    if(this.Navigationbar.Visibility == Visibility.Collapsed)
                    {
                        callbackFunction(false);
                        return;
                    }
                    // Gone all the way around to the Navigationbar.
                    if (this.Next.Visibility != Visibility.Collapsed)
                    {
                        // set focus to Next button
                        this.Next.Focus();
                    }
                    else if (this.FirstCustomNavButton != null && this.FirstCustomNavButton.Visibility != Visibility.Collapsed && this.FirstCustomNavButton.IsEnabled)
                    {
                        // set focus to first enabled custom button
                        this.FirstCustomNavButton.Focus();
                    }
                    else
                    {
                        callbackFunction(false);
                        return;
                    }
                    callbackFunction(true);
                }
                else
                {
                    // Past the first dialog backward, focus is handed to the host through
                    // FocusLeaving. With no subscriber it fails.
                    if (FocusLeaving != null)
                    {
                        FocusLeaving(this, new FocusLeavingEventArgs(FocusDirection.Reverse));
                        callbackFunction(true);
                    }
                    else
                    {
                        callbackFunction(false);
                    }
                }
            }
        }
        public delegate void AdvanceFocusDel(bool advance);

        private delegate void DoNavigationDelegate(NavigationDelegate navigateHandler);

        public delegate void NavigationDelegate(string message, Engine.Engine.NavigationDelegateContinuationDel continuationDelegate);

        /// <summary>
        /// Handler for navigation key press notifications.
        /// </summary>
        private void OnNavigationKeyPress(KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Tab:
                    {
                        // Move the focus around based on the direction specified when tab key pressed.
                        FocusDirection direction = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift ? FocusDirection.Reverse : FocusDirection.Forward;
                        Button btnNode = null;
                        object focusedElement = FocusManager.GetFocusedElement();
                        if (focusedElement != null)
                        {
                            btnNode = focusedElement as Button;
                        }
                        // Buttons tagged with an InterviewNode are assumed to be breadcrumb
                        // buttons placed side by side in one grid; Tab steps between them first.
                        if (btnNode != null && btnNode.Tag != null && btnNode.Tag is InterviewNode)
                        {
                            Grid gridNode = btnNode.Parent as Grid;
                            int index = gridNode.Children.IndexOf(btnNode);
                            if (direction == FocusDirection.Forward)
                            {
                                if (index < gridNode.Children.Count - 1)
                                {
                                    (gridNode.Children[index + 1] as Button).Focus();
                                    e.Handled = true;
                                }
                                else
                                {
                                    // Handled is set from the callback. If it completes
                                    // asynchronously, the key event may already have been routed.
                                    AdvanceFocus(direction, v=>e.Handled = v);
                                }
                            }
                            else
                            {
                                if (index > 0)
                                {
                                    (gridNode.Children[index - 1] as Button).Focus();
                                    e.Handled = true;
                                }
                                else
                                {
                                    if (this._interview.CurrentOutlineNode != null)
                                    {
                                        _interview.CurrentOutlineNode.AdvanceFocus(false, direction, (proceed, message) =>
                                            {
                                                if (proceed)
                                                {
                                                    e.Handled = true;
                                                }
                                                else
                                                {
                                                    AdvanceFocus(direction, v => e.Handled = v);
                                                }
                                            });
                                    }
                                    else
                                    {
                                        AdvanceFocus(direction, v => e.Handled = v);
                                    }
                                }
                            }
                        }
                        else if (this._interview.CurrentOutlineNode != null)
                        {
                            // The first argument of AdvanceFocus is true here, unlike the
                            // breadcrumb path.
                            this._interview.CurrentOutlineNode.AdvanceFocus(true, direction, (proceed, message) =>
                            {
                                bool addButtonFocussed = false;
                                if (proceed)
                                {
                                    e.Handled = true;
                                    return;
                                }
                                if (this._interview.CurrentOutlineNode != null)
                                {
                                    if (direction == FocusDirection.Forward)
                                    {
                                        if (DialogControl.DisplayAnswerSourceButton(this._interview.CurrentOutlineNode))
                                        {
                                            // When the node shows an answer source button or an
                                            // enabled Add button, that button, taken from the last
                                            // layout child, gets focus before the focus moves on.
                                            addButtonFocussed = true;
                                        }
                                        else if (this._interview.CurrentOutlineNode.Type == InterviewNodeType.Iteration)
                                        {
                                            IterationNode node = this._interview.CurrentOutlineNode as IterationNode;
                                            if (node.DisplayAddButton && node.AddButtonVisibility == Visibility.Visible && node.AddButtonIsEnabled)
                                            {
                                                addButtonFocussed = true;
                                            }
                                        }
                                        if (addButtonFocussed)
                                        {
                                            DialogContentControl dialogNodeCtrl = FindDialogContentControl(this.ContentGrid.Children, this._interview.CurrentOutlineNode.ID);
                                            if (dialogNodeCtrl != null)
                                            {
                                                Grid spreadPanel = dialogNodeCtrl.LayoutRoot.Children.Last() as Grid;
                                                (spreadPanel.Children.First() as Button).Focus();
                                            }
                                            e.Handled = true;
                                            return;
                                        }
                                    }
                                    // This runs when no answer source or Add button has taken
                                    // focus.
                                    AdvanceFocus(direction, v => e.Handled = v);
                                }
                            });
                        }
                    }
                    break;

                case Key.PageUp:
                    // PageUp and PageDown alone move one page; with Ctrl they move to the previous
                    // or next unanswered page.
                    if (System.Windows.Input.Keyboard.Modifiers == 0)
                    {
                        e.Handled = DoNavigation(NavigateOperation.Previous);
                    }
                    else if ((System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        e.Handled = DoNavigation(NavigateOperation.PreviousUnanswered);
                    }
                    break;

                case Key.PageDown:
                    if (System.Windows.Input.Keyboard.Modifiers == 0)
                    {
                        e.Handled = DoNavigation(NavigateOperation.Next);
                    }
                    else if ((System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        e.Handled = DoNavigation(NavigateOperation.NextUnanswered);
                    }
                    break;

                case Key.Home:
                    if ((System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        e.Handled = DoNavigation(NavigateOperation.First);
                    }
                    break;

                case Key.End:
                    if ((System.Windows.Input.Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        e.Handled = DoNavigation(NavigateOperation.Last);
                    }
                    break;


            }

        }




        /// <summary>
        /// Handler for the key down event.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Only paging keys are handled here. Tab is handled through the node controls'
            // NavigationKeyPress.
            if (e.Key == Key.PageUp || e.Key == Key.PageDown || e.Key == Key.Home || e.Key == Key.End)
            {
                OnNavigationKeyPress(e);
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Interview event handler for a navigation key press.  Overriding the key down event does not work
        /// if the user is inputting via a text box.
        /// </summary>
        private void interviewNodeControl_NavigationKeyPress(object sender, KeyEventArgs e)
        {
            OnNavigationKeyPress(e);
        }

        /// <summary>
        /// Notification raised when the close event occurs.
        /// </summary>
        public event EventHandler Closed;

        /// <summary>
        /// Method to raise close notification.
        /// </summary>
        private void OnClosed()
        {
            if (Closed != null)
            {
                Closed(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Called to close the interview. Typically called from the Popup's
        /// parent when a popup is closed through another route, such as a
        /// button click on the current page.
        /// </summary>
        public void Close()
        {
             _interview.Close();   
        }


        /// <summary>
        /// Handles navigation through the Navigate buttons at the bottom of the dialog.
        /// </summary>
        private void DoNavigation(NavigationDelegate navigationHandler)
        {
            ScriptObject jsAPI = HtmlPage.Window.Eval("HDAPI") as ScriptObject;
            if (!(bool)jsAPI.Invoke("ServerResponseVisible"))
            {
                // Runs the posted navigation only if the server response is still hidden when it
                // executes. The handler's own failure message is shown as an alert.
                navigationHandler(string.Empty, (proceed, message) =>
                    {
                        if (!proceed && !string.IsNullOrEmpty(message))
                        {
                            Engine.Engine.Alert(message);
                        }
                    });
            }
        }

        /// <summary>
        /// Do the Navigationbar's navigation.
        /// </summary>
        /// <param name="navigateOperation">Which navigation operation to perform.</param>
        /// <returns>True if navigation occurred, false otherwise.</returns>
        public bool DoNavigation(NavigateOperation navigateOperation)
        {
            bool navigate = false;
            ScriptObject jsAPI = HtmlPage.Window.Eval("HDAPI") as ScriptObject;
            if (!(bool)jsAPI.Invoke("ServerResponseVisible"))
            {
                switch (navigateOperation)
                {
                    case NavigateOperation.First:
                        if (_interview.IsFirstEnabled)
                        {
                            // Navigation is posted to the Dispatcher so the current input finishes
                            // first. DoAnswerSync below runs before the posted call.
                            Dispatcher.BeginInvoke(new DoNavigationDelegate(DoNavigation), new NavigationDelegate(_interview.GotoFirst));
                            navigate = true;
                        }
                        break;

                    case NavigateOperation.PreviousUnanswered:
                        if (_interview.IsPreviousUnansEnabled)
                        {
                            Dispatcher.BeginInvoke(new DoNavigationDelegate(DoNavigation), new NavigationDelegate(_interview.GotoPrevUnans));
                            navigate = true;
                        }
                        break;

                    case NavigateOperation.Previous:
                        if (_interview.IsPreviousEnabled)
                        {
                            Dispatcher.BeginInvoke(new DoNavigationDelegate(DoNavigation), new NavigationDelegate(_interview.GotoPrev));
                            navigate = true;
                        }
                        break;

                    case NavigateOperation.Next:
                        if (_interview.IsNextEnabled)
                        {
                            Dispatcher.BeginInvoke(new DoNavigationDelegate(DoNavigation), new NavigationDelegate(_interview.GotoNext));
                            navigate = true;
                        }
                        break;

                    case NavigateOperation.NextUnanswered:
                        if (_interview.IsNextUnansEnabled)
                        {
                            Dispatcher.BeginInvoke(new DoNavigationDelegate(DoNavigation), new NavigationDelegate(_interview.GotoNextUnans));
                            navigate = true;
                        }
                        break;

                    case NavigateOperation.Last:
                        if (_interview.IsLastEnabled)
                        {
                            Dispatcher.BeginInvoke(new DoNavigationDelegate(DoNavigation), new NavigationDelegate(_interview.GotoLast));
                            navigate = true;
                        }
                        break;

                    case NavigateOperation.Finish:
                        // Finish has no enabled check and is always requested.
                        Dispatcher.BeginInvoke(new DoNavigationDelegate(DoNavigation), new NavigationDelegate(_interview.Finish));
                        navigate = true;
                        break;
                }

                if (navigate)
                {
                    _interview.DoAnswerSync();
                }
            }
            return navigate;
        }

        /// <summary>
        /// Handler for the Click event when the user presses the First button.
        /// </summary>
        private void First_Click(object sender, RoutedEventArgs e)
        {
            DoNavigation(NavigateOperation.First);
        }

        /// <summary>
        /// Handler for the Click event when the user presses the PreviousUnanswered button.
        /// </summary>
        private void PreviousUnanswered_Click(object sender, RoutedEventArgs e)
        {
            DoNavigation(NavigateOperation.PreviousUnanswered);
        }

        /// <summary>
        /// Handler for the Click event when the user presses the Previous button.
        /// </summary>
        private void Previous_Click(object sender, RoutedEventArgs e)
        {
            DoNavigation(NavigateOperation.Previous);
        }

        /// <summary>
        /// Handler for the Click event when the user presses the Next button.
        /// </summary>
        private void Next_Click(object sender, RoutedEventArgs e)
        {
            DoNavigation(NavigateOperation.Next);
        }

        /// <summary>
        /// Handler for the Click event when the user presses the NextUnanswered button.
        /// </summary>
        private void NextUnanswered_Click(object sender, RoutedEventArgs e)
        {
            DoNavigation(NavigateOperation.NextUnanswered);
        }

        /// <summary>
        /// Handler for the Click event when the user presses the Last button.
        /// </summary>
        private void Last_Click(object sender, RoutedEventArgs e)
        {
            DoNavigation(NavigateOperation.Last);
        }

        /// <summary>
        /// Handler for the Click event when the user presses the Finish button.
        /// </summary>
        private void Finish_Click(object sender, RoutedEventArgs e)
        {
            DoNavigation(NavigateOperation.Finish);
        }

        /// <summary>
        /// Called when a key is pressed while the Finish button has the focus.  When the tab key
        /// is pressed, we fire an event to move the focus to the bottom of the page.
        /// </summary>
        private void Finish_KeyDown(object sender, KeyEventArgs e)
        {
            if (FocusLeaving != null && e.Key == Key.Tab && (Keyboard.Modifiers & ModifierKeys.Shift) != ModifierKeys.Shift)
            {
                FocusLeaving(this, new FocusLeavingEventArgs(FocusDirection.Forward));
            }
        }

        /// <summary>
        /// Moves the focus directly to the first control in the first dialog item.
        /// </summary>
        public void SetFocusToFirstControl()
        {
            _interview.CurrentOutlineNode.AdvanceFocus(true, FocusDirection.Forward);
        }

        /// <summary>
        /// Moves the focus directly to the Finish button.
        /// </summary>
        public void SetFocusToLastControl()
        {
            this.Finish.Focus();
        }

        /// <summary>
        /// Handles the event raised when the user moves the mouse wheel to allow use to scroll the content.
        /// </summary>
        private void ContentScrollViewer_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (ContentScrollViewer.ScrollableHeight > 0)
            {
                // Delta is positive when the wheel turns up, so it is subtracted to scroll up. The
                // event is marked handled only when there is room to scroll.
                ContentScrollViewer.ScrollToVerticalOffset(ContentScrollViewer.VerticalOffset - e.Delta);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Update the resource pane based on the current resource information.
        /// </summary>
        private void UpdateResourcePane()
        {
            if (_currentResource != null)
            {
                if (_currentResource.Type == ResourceDefinitionType.DialogResource)
                {
                    StringBuilder sb = new StringBuilder();
                    AppendResource(ref sb, this._currentResource.InterviewNode.Dialog.Resource, this._currentResource.InterviewNode, this._currentResource.InterviewNode.Dialog, null);
                    ResourcePane.SetText(sb.ToString());
                }
                else
                {
                    ResourcePane.SetText(GetResourceText(_currentResource.DialogItemNode, _currentResource.OptionName, true));
                }
            }
            else
            {
                ResourcePane.SetText(string.Empty);
            }
        }

        internal static string GetResourceText(DialogItemNode dialogItemNode, string mcOption, bool bIncludeDlg)
        {
            StringBuilder sb = new StringBuilder();
            IDialogItem dialogItem = dialogItemNode.DialogItem;
            InterviewNode node = dialogItemNode.Parent;

            while (dialogItem != null)
            {
                // Without bIncludeDlg the walk stops at the first dialog that has its own page.
                if (!bIncludeDlg && (dialogItem.Type == DialogItemType.Dialog) && !(dialogItem as Engine.Dialog).IsOnParent)
                {
                    break;
                }
                Variable variable = dialogItem as Variable;
                if (variable != null)
                {
                    if ((variable.Type == DialogItemType.MultipleChoiceVariable) && !string.IsNullOrEmpty(mcOption))
                    {
                        // Option resource text comes before the variable's own text.
                        Option option = (variable as MultipleChoiceVariable).OptionList[mcOption];
                        if (option != null)
                        {
                            AppendResource(ref sb, option.Resource, dialogItemNode.Parent, dialogItem, mcOption);
                        }
                    }
                    AppendResource(ref sb, variable.Resource, dialogItemNode.Parent, dialogItem, null);
                }
                if ((dialogItem.Type == DialogItemType.Dialog) && (node != null) && (node.Type == InterviewNodeType.Iteration) && (node as IterationNode).IsSpreadsheetRowInEditMode && (dialogItem as Engine.Dialog).IsOnParent)
                {
                    break;
                }
                bool dialogItemIsDialog = dialogItem.Type == DialogItemType.Dialog;
                bool dialogItemIsOnParent = dialogItemIsDialog && (dialogItem as Engine.Dialog).IsOnParent;
                // At the top of a dialog's item tree, unless the dialog links variables, the walk
                // moves on to the interview node's dialog. The interview node climbs one outline
                // level per step and skips Repeat nodes.
                if (dialogItem.Parent == null && node != null && !node.Dialog.LinkVariables)
                {
                    dialogItem = node.Dialog;
                }
                else
                {
                    dialogItem = dialogItem.Parent;
                }
                if (dialogItem != null && node != null)
                {
                    node = node.OutlineParent;
                    if (node != null && node.Type == InterviewNodeType.Repeat)
                    {
                        node = node.OutlineParent;
                    }
                }
                // The walk stops after a dialog with its own page once the next item is also a
                // dialog.
                if (dialogItemIsDialog && !dialogItemIsOnParent && dialogItem != null && dialogItem.Type == DialogItemType.Dialog)
                {
                    break;
                }
            }

            return sb.ToString();
        }

        internal static void AppendResource(ref StringBuilder sb, Resource oRsrc, InterviewNode interviewNode, IDialogItem dialogItem, string mcOption)
        {
            if (oRsrc != null)
            {
                string str = string.Empty;
                if (oRsrc.ResourceType == ResourceType.Text)
                {
                    str = oRsrc.EvaluateText();
                }
                else if (oRsrc.ResourceType == ResourceType.Url)
                {
                    str = oRsrc.Url;
                }


                if (!string.IsNullOrEmpty(str))
                {
                    if (sb.Length > 0)
                    {
                        // Resources are separated by a horizontal rule, with none before the
                        // first.
                        sb.Append("<hr/>");
                    }
                    if (oRsrc.ResourceType == ResourceType.Url)
                    {

                        string sType = string.Empty;
                        if (dialogItem.Type == EvmeDex.Server.Engine.DialogItemType.MultipleChoiceVariable && !string.IsNullOrEmpty(mcOption))
                        {
                            sType = interviewNode.GetResourceString("rs_opt");
                        }
                        else if (dialogItem.Type == EvmeDex.Server.Engine.DialogItemType.Dialog)
                        {
                            sType = interviewNode.GetResourceString("rs_dlg");
                        }
                        else
                        {
                            sType = interviewNode.GetResourceString("rs_fld");
                        }
                        string sCaption = interviewNode.GetResourceButtonCaption();
                        string rsInd = interviewNode.GetResourceString("rs_ind");
                        sb.Append(MakeResourceIndirect(oRsrc.Url, false, sType, sCaption, rsInd));

                    }
                    else
                    {

                        StringBuilder sbTemp = new StringBuilder();
                        DotCodeParser.Parse(new StringParserSource(oRsrc.EvaluateText()), new HtmlFormatter(sbTemp), false);
                        sb.Append(sbTemp.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Builds the HTML that links to a URL resource, using the indirect resource format string.
        /// </summary>
        private static string MakeResourceIndirect(string strURL, bool bInSameWindow, string sType, string sCaption, string rsInd)
        {
            Uri uri = new Uri(strURL, UriKind.RelativeOrAbsolute);
            StringBuilder anchor = new StringBuilder();
            anchor.Append("<a href=\"");
            anchor.Append(strURL);
            anchor.Append("\"");
            // Relative and http(s) links open in a new window; other schemes open in place.
            if (!bInSameWindow && (!uri.IsAbsoluteUri || uri.Scheme == "http" || uri.Scheme == "https"))
            {
                anchor.Append(" target=\"_blank\">");
            }
            else
            {
                anchor.Append(">");
            }
            StringBuilder sb = new StringBuilder();
            // rsInd is a format string: {0} is the opening anchor, {1} the icon link, {2} the
            // caption link and {3} the type label.
            sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, rsInd,
                                    anchor.ToString(),
                                    "<div class=\"hd-img hd-rsrc\" border=0 style=\"visibility:visible\"></div></a>&nbsp;",
                                    anchor.ToString() + sCaption + "</a>",
                                    sType));
            return sb.ToString();
        }

        private enum ResourceDefinitionType
        {
            DialogResource,
            DialogItemResource
        }

        /// <summary>
        /// Resource definition class that allows specification of an interview node or a dialog item node
        /// plus an optional option name.
        /// </summary>
        /// <remarks>
        /// This class contains IEquatable implementation that allows compating two
        /// instances.
        /// </remarks>
        private class ResourceDefinition
        {
            internal ResourceDefinition(InterviewNode interviewNode)
            {
                this.InterviewNode = interviewNode;
            }

            internal ResourceDefinition(DialogItemNode dialogItemNode, string optionName)
            {
                this.DialogItemNode = dialogItemNode;
                this.OptionName = optionName;
            }

            internal ResourceDefinitionType Type
            {
                get
                {
                    if (this.InterviewNode != null)
                    {
                        return ResourceDefinitionType.DialogResource;
                    }
                    else
                    {
                        return ResourceDefinitionType.DialogItemResource;
                    }
                }
            }

            internal InterviewNode InterviewNode
            {
                get;
                private set;
            }

            internal DialogItemNode DialogItemNode
            {
                get;
                private set;
            }

            internal string OptionName
            {
                get;
                private set;
            }

            /// <summary>
            /// Check for object content equality rather than reference equality.
            /// </summary>
            public override bool Equals(object obj)
            {
                ResourceDefinition resourceObj = obj as ResourceDefinition;
                if (resourceObj == null)
                {
                    return false;
                }
                return this.Equals(resourceObj);
            }

            /// <summary>
            /// Required by the compiler when implementing the custom Equals method.
            /// </summary>
            /// <returns>Base hash code.</returns>
            public override int GetHashCode()
            {
                // Equals compares content but the hash code uses the base reference hash, so equal
                // instances may hash differently.
                return base.GetHashCode();
            }

            /// <summary>
            /// Determines whether the passed in object is equal to this instance by comparing
            /// the type, InterviewNode (reference), DialogItemNode (reference) and OptionName (content).
            /// </summary>
            /// <param name="resourceDefinition">Instance of a resource definition object.</param>
            /// <returns>True if the two instances are equal.</returns>
            internal bool Equals(ResourceDefinition resourceDefinition)
            {
                if (resourceDefinition == null)
                {
                    return false;
                }
                // Dialog resources compare the interview node by reference. Item resources compare
                // the item node by reference and the option name ordinally, where null equals
                // null.
                return (resourceDefinition.Type == this.Type) &&
                       (this.Type == ResourceDefinitionType.DialogResource ? object.ReferenceEquals(resourceDefinition.InterviewNode, this.InterviewNode) :
                       object.ReferenceEquals(resourceDefinition.DialogItemNode, this.DialogItemNode) && string.CompareOrdinal(resourceDefinition.OptionName, this.OptionName) == 0);
            }
        }





        /// <summary>
        /// Called when the progress bar should be visible or invisible.
        /// </summary>
        public bool ProgressBarEnabled
        {
            set { ProgressBar.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }



        /// <summary>
        /// Gets or sets whether the resource pane content is visible.
        /// </summary>
        public Visibility ResourcePaneVisibility
        {
            get
            {
                return ResourcePane.Visibility;
            }
            set
            {
                if (this.ResourcePane.Visibility != value)
                {
                    RowDefinition rdef = this.LayoutRoot.RowDefinitions.Last();

                    if (value == Visibility.Visible)
                    {
                        // The restored height is the last height or the interview's initial
                        // height, capped at half the dialog area and at least 30 px. For example,
                        // 400 requested with a 500 px dialog gives 250.
                        rdef.Height = new GridLength(Math.Max(Math.Min(_resourcePaneHeight > 0.0 ? _resourcePaneHeight : _interview.ResourcePaneInitialHeight, this.DialogGrid.ActualHeight / 2), 30.0));
                        rdef.MinHeight = 30.0;
                        DialogResourceSplitter.Visibility = Visibility.Visible;
                        ResourcePane.Visibility = Visibility.Visible;
                        UpdateResourcePane();
                    }
                    else
                    {
                        // The current height is saved before collapsing, so a splitter resize
                        // survives hide and show.
                        _resourcePaneHeight = rdef.ActualHeight;
                        rdef.MinHeight = 0.0;
                        rdef.Height = new GridLength(0.0);
                        DialogResourceSplitter.Visibility = Visibility.Collapsed;
                        ResourcePane.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        /// <summary>
        /// Handler for the resource update event
        /// </summary>
        private void interviewNodeControl_ResourceUpdate(object sender, ResourceUpdateEventArgs e)
        {
            var rDef = new ResourceDefinition(e.DialogItemNode, e.OptionName);
            // The pane is redrawn only when the resource really changes, which avoids a rebuild
            // each time focus moves within one item.
            if (_currentResource == null || !_currentResource.Equals(rDef))
            {
                TraceHelper.Focus(e.DialogItemNode, string.Format( System.Globalization.CultureInfo.InvariantCulture,"ResourceUpdate({0})", string.IsNullOrEmpty(e.OptionName) ? "null" : e.OptionName));
                _currentResource = rDef;
                if (ResourcePaneVisibility == Visibility.Visible)
                {
                    UpdateResourcePane();
                }
            }
        }
    }
}
