/*
 * Supplies the dialog-side UI pieces of an interview engine: a cell for a child-dialog item with a
 * boolean answer and a navigate command, a minimal ICommand, error and caption controls,
 * text-measuring helpers, navigation bar button state, a keyboard-aware combo box and a date input
 * control. The error and caption controls read an InterviewNode and rebuild their text only when a
 * forced update or the node's update flags ask for it, passing the text through
 * DialogControl.DotCodeParser into a formatter. NavigationUIState holds process-wide static button
 * state that is filled once in its static constructor and later read and changed by name.
 * DateInputControl shares static metrics and a static cached width across all instances. It also
 * swaps its hosted control between a date picker and text boxes as its script and read-only flags
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using System.Globalization;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog
{
    #region ChildDialogCell

    /// <summary>
    /// Cell for a dialog item whose answer lives on the node as a nullable bool; Answer reads and
    /// writes the node directly, which is why SaveAnswer has nothing to do.
    /// </summary>
    public class ChildDialogCell : VariableCell
    {
        /// <summary>
        /// Backing field for IsButtonEnabled; it is only recomputed as a side effect of reading
        /// IsEnabled.
        /// </summary>
        private bool _isButtonEnabled;

        #region Constructors

        /// <summary>
        /// Create a new ChildDialogCell
        /// </summary>
        /// <param name="dialogItemNode">dialog item node represented by this cell object</param>
        internal ChildDialogCell(DialogItemNode dialogItemNode)
            : base(dialogItemNode)
        {
            // Set the default state
            NavigateToChildCommand = new DelegateCommand(OnNavigateToChild, CanNavigateToChild);
        }
        #endregion

        #region Protected/Internal methods/properties and events

        public override object Answer
        {
            get
            {
                // A null BoolAnswer reads as false, so an unanswered item and a false answer look
                // the same here.
                return DialogItemNode.BoolAnswer.GetValueOrDefault();
            }
            set
            {
                // The value must be a boxed bool; a null or any other type makes the unboxing cast
                // throw.
                DialogItemNode.BoolAnswer = (bool)value;     
            }
        }

        /// <summary>
        /// Just to satisfy the interface
        /// </summary>
        internal override void SaveAnswer()
        {
        }

        /// <summary>
        /// The base update runs first; this override only adds the AnsweredStatus notification on
        /// top of it.
        /// </summary>
        internal override void Update(bool forceUpdate)
        {
            base.Update(forceUpdate);
            // AnsweredStatus is re-raised only on a forced update or when AnsweredStatus is set on
            // the node.
            if (forceUpdate || (DialogItemNode.UpdateFlags & DialogUpdateFlags.AnsweredStatus) == DialogUpdateFlags.AnsweredStatus)
            {
                NotifyPropertyChanged("AnsweredStatus");
            }
        }

        /// <summary>
        /// Determine if the dialog item is enabled
        /// </summary>
        public override bool IsEnabled
        {
            get
            {
                // Three outcomes: Gray disables both the item and its button; script-set or
                // read-only disables the button but keeps the item enabled only if it is in a
                // true/false group and answered true; otherwise both stay enabled.
                bool enabled = true;
                bool buttonEnabled = true;
                if (DialogItemNode.Gray)
                {
                    buttonEnabled = false;
                    enabled = false;
                }
                else
                {
                    if (DialogItemNode.SetByDialogScript || DialogItemNode.ReadOnly)
                    {
                        buttonEnabled = false;
                        // Example: a read-only item in a group whose GroupType is not None, with
                        // BoolAnswer null, reads as false and so is disabled; the same item
                        // answered true stays enabled.
                        enabled = DialogItemNode.Parent.Dialog.GroupType != TrueFalseGroupType.None ? DialogItemNode.BoolAnswer.GetValueOrDefault() : false;
                    }
                }
                // Reading IsEnabled updates IsButtonEnabled, so bindings to IsButtonEnabled only
                // refresh after something reads IsEnabled.
                IsButtonEnabled = buttonEnabled;
                return enabled;
            }
        }

        public bool IsButtonEnabled
        {
            get
            {
                return _isButtonEnabled;
            }
            set
            {
                // Change notification fires only when the value actually differs, so repeated
                // IsEnabled reads do not spam listeners.
                if (value != _isButtonEnabled)
                {
                    _isButtonEnabled = value;
                    NotifyPropertyChanged("IsButtonEnabled");
                }
            }
        }

        #endregion

        #region ChildDialogCell Commands 

        // NavigateToChild event
        public event EventHandler NavigateToChild;
        /// <summary>
        /// Created once in the constructor; executing it only raises NavigateToChild, and does
        /// nothing if no handler is attached.
        /// </summary>
        public DelegateCommand NavigateToChildCommand { get; private set; }
        private void OnNavigateToChild(object param)
        {
            if (NavigateToChild != null)
                NavigateToChild(this, EventArgs.Empty);
        }
        /// <summary>
        /// Ignores its parameter and always allows execution, so through DelegateCommand its state
        /// can change at most once, from the initial cached false to true.
        /// </summary>
        private bool CanNavigateToChild(object param)
        {
            return true;     // always enabled
        }

        #endregion  // ChildDialogCell Commands

        /// <summary>
        /// The control passed in is expected to be a ChildDialogControl; focus is then moved to the
        /// option named by optionName after the base edit setup.
        /// </summary>
        internal override void BeginEdit(Control control, string optionName)
        {
            base.BeginEdit(control, optionName);
            (control as ChildDialogControl).SetFocus(optionName);
        }

        protected override string AnswerPropertyName
        {
            get { return "Answer"; }
        }

    }

    #endregion //ChildDialogCell

	#region DelegateCommand class

    /// <summary>
    /// Encapsulates a command that allows the same to be bound to multiple controls.
    /// </summary>
    /// <remarks>
    /// This class provides a command class that can be easily tied to controls.
    /// Commands tied to controls handle CanExecute, Enabled, and Disabled
    /// messages automatically.
    /// </remarks>
    public class DelegateCommand : ICommand
    {
        /// <summary>
        /// Predicate consulted on every CanExecute call.
        /// </summary>
        Func<object, bool> canExecute;
        Action<object> executeAction;
        /// <summary>
        /// Last result of canExecute; starts false, so the first call that returns true raises
        /// CanExecuteChanged.
        /// </summary>
        bool canExecuteCache;

        public DelegateCommand(Action<object> executeAction, Func<object, bool> canExecute)
        {
            this.executeAction = executeAction;
            this.canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // The predicate is evaluated every time; the cache only decides whether listeners are
            // told about a change.
            bool tempCanExecute = canExecute(parameter);
            // CanExecuteChanged is raised from inside CanExecute, and only when the new result
            // differs from the cached one.
            if (canExecuteCache != tempCanExecute)
            {
                canExecuteCache = tempCanExecute;
                if (CanExecuteChanged != null)
                {
                    CanExecuteChanged(this, new EventArgs());
                }
            }
            return canExecuteCache;
        }

        public event EventHandler CanExecuteChanged;
        /// <summary>
        /// Runs the action without consulting CanExecute; callers such as bound controls are relied
        /// on to check first.
        /// </summary>
        public void Execute(object parameter)
        {
            executeAction(parameter);
        }
    }

    #endregion

	#region DialogErrorControl

    public partial class DialogErrorControl : UserControl
    {
        /// <summary>
        /// Node whose own error text, or else the first qualifying child's, is shown.
        /// </summary>
        InterviewNode _interviewNode;

        #region Constructors

        /// <summary>
        /// Create a new DialogErrorControl
        /// </summary>
        /// <param name="interviewNode">dialog item node represented by this control</param>
        public DialogErrorControl(InterviewNode interviewNode)
        {
            // Required to initialize variables
            InitializeComponent();

            _interviewNode = interviewNode;
        }
        #endregion

        /// <summary>
        /// Update the error message from the interview node
        /// </summary>
        public void Update(bool forceUpdate)
        {
            // The node's own error text takes priority over any child's.
            string updatedErrorText = _interviewNode.ErrorText;
            bool updateChildren = false;

            // On a forced update the flag checks are skipped and the message is always rebuilt.
            if (!forceUpdate)
            {
                // Without a forced update, the message is rebuilt only if this node or any direct
                // child carries NodeError.
                updateChildren = (_interviewNode.UpdateFlags & DialogUpdateFlags.NodeError) == DialogUpdateFlags.NodeError;
                if (!updateChildren)
                {
                    // Only direct children are inspected; flags on deeper descendants do not
                    // trigger a rebuild.
                    for (int i = 0; i < _interviewNode.Children.Count; ++i)
                    {
                        if ((_interviewNode.Children[i].UpdateFlags & DialogUpdateFlags.NodeError) == DialogUpdateFlags.NodeError)
                        {
                            updateChildren = true;
                            break;
                        }
                    }
                }
            }

            if (forceUpdate || updateChildren)
            {
                if (string.IsNullOrEmpty(updatedErrorText))
                {
                    // Children are scanned in order and the first non-empty error wins; the scan
                    // stops at the first IsHiddenNew child, so errors on children after it are
                    // never shown. Example: children A (no error), B (hidden), C (error) show
                    // nothing.
                    for (int i = 0; i < _interviewNode.Children.Count; ++i)
                    {
                        if (_interviewNode.Children[i].IsHiddenNew)
                        {
                            break;
                        }
                        updatedErrorText = _interviewNode.Children[i].ErrorText;
                        if (!string.IsNullOrEmpty(updatedErrorText))
                        {
                            break;
                        }
                    }
                }

                // No text anywhere clears the rich text and collapses the control so it takes no
                // layout space.
                if (string.IsNullOrEmpty(updatedErrorText))
                {
                    DialogErrorRichTextBlock.Clear();
                    Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    // The error text may contain dot codes, so it is parsed into rich-text markup
                    // in htmlBuilder, using the block's own font, left alignment and black text.
                    StringParserSource parser = new StringParserSource(updatedErrorText);

                    StringBuilder htmlBuilder = new StringBuilder();

                    DialogControl.DotCodeParser.Parse(parser,
                        new RichTextXmlFormatter(htmlBuilder, DialogErrorRichTextBlock.FontFamily, DialogErrorRichTextBlock.FontSize, RichTextXmlFormatter.TextAlignment.Left, Colors.Black, false),
                        false);

                    DialogErrorRichTextBlock.RichText = htmlBuilder.ToString();
                    Visibility = System.Windows.Visibility.Visible;
                }
            }
        }
    }
    #endregion

    #region DialogCaptionControl

    public partial class DialogCaptionControl : UserControl
    {
        /// <summary>
        /// Node whose title and resource this caption shows.
        /// </summary>
        InterviewNode _interviewNode;

        #region Constructors

        /// <summary>
        /// Create a new DialogCaptionControl
        /// </summary>
        /// <param name="interviewNode">dialog item node represented by this control</param>
        public DialogCaptionControl(InterviewNode interviewNode)
        {
            // Required to initialize variables
            InitializeComponent();

            _interviewNode = interviewNode;

            // The resource icon is shown and clickable only when the dialog has a resource at
            // construction time; the tooltip is set either way.
            if (_interviewNode.Dialog.Resource != null)
            {
                ResourceImage.Visibility = System.Windows.Visibility.Visible;
                ResourceImage.MouseLeftButtonUp += ResourceImage_MouseLeftButtonUp;
            }
            ToolTipService.SetToolTip(ResourceImage, _interviewNode.GetResourceButtonCaption());

            // The context menu gets the same node and is told to offer the erase-all-answers
            // entry; its image gets a tooltip from the node's resource strings.
            ContextMenu.InterviewNode = _interviewNode;
			ContextMenu.ShowEraseAllAnswers = true;
            ToolTipService.SetToolTip(ContextMenu.Image, _interviewNode.GetResourceString("ui_mnutt"));
        }
        #endregion

        
        /// <summary>
        /// Update the caption from the interview node
        /// </summary>
        public void Update(bool forceUpdate)
        {
            // The title is rebuilt only on a forced update or when the node carries the Title
            // flag.
            if (forceUpdate || (_interviewNode.UpdateFlags & DialogUpdateFlags.Title) == DialogUpdateFlags.Title)
            {
                StringBuilder _builder = new StringBuilder();
				// The title source is parsed for dot codes into plain text with wrapping, then
				// FixAmpersands adjusts ampersands before display.
				DialogControl.DotCodeParser.Parse(new TitleParserSource(_interviewNode), new StringFormatter(_builder, TextWrapping.Wrap), false);
                CaptionText.Text = InterviewNode.FixAmpersands(_builder.ToString(), false);
            }
        }

        #region Message contract event handlers/properties

        private void ResourceImage_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The resource is checked again at click time, so a click after it has become null
            // does nothing.
            if (_interviewNode.Dialog.Resource != null)
            {
                StringBuilder htmlBuilder = new StringBuilder();
                // Builds the resource markup into htmlBuilder and opens it in the resource window
                // titled with the node's resource button caption.
                DialogControl.AppendResource(ref htmlBuilder, _interviewNode.Dialog.Resource, _interviewNode, _interviewNode.Dialog, null);
                DialogControl.DisplayResourceWindow(htmlBuilder.ToString(), _interviewNode.GetResourceButtonCaption());
            }
        }

        #endregion
    }

    #endregion

    #region TextMetrics, ControlMetrics, TextBlockMetrics

    /// <summary>
    /// Measures text with one reused TextBlock; each derived constructor must create _textBlock and
    /// set QuixelFactor and LineHeight from the digit "5".
    /// </summary>
    public abstract class TextMetrics : ITextMetrics
    {
        protected TextBlock _textBlock;

        /// <summary>
        /// Each call overwrites the block's Text, so the width returned is for the most recent
        /// string only.
        /// </summary>
        public double GetTextWidth(string text)
        {
            _textBlock.Text = text;
            return _textBlock.ActualWidth;
        }

        public double QuixelFactor { get; protected set; }
        public double LineHeight { get; protected set; }
    }

    internal class ControlMetrics : TextMetrics
    {
        internal ControlMetrics(Control control)
        {
            // Copies the control's font family, size, style and weight so measurements match text
            // shown in that control.
            _textBlock = new TextBlock() { FontFamily = control.FontFamily, FontSize = control.FontSize, FontStyle = control.FontStyle, FontWeight = control.FontWeight, Text = "5" };
            QuixelFactor = _textBlock.ActualWidth;
            LineHeight = _textBlock.ActualHeight;
        }
    }

    internal class TextBlockMetrics : TextMetrics
    {
        internal TextBlockMetrics(string styleName)
        {
            // The style is looked up by name in application resources; an unknown name gives a
            // null Style and default font measurements.
            _textBlock = new TextBlock() { Style = Application.Current.Resources[styleName] as Style, Text = "5" };
            QuixelFactor = _textBlock.ActualWidth;
            LineHeight = _textBlock.ActualHeight;
        }
    }

    #endregion

    #region NavigationUIState, BuiltInNavigationbarButtonState

    internal class BuiltInNavigationbarButtonState
    {
        private string _imageName;

        /// <summary>
        /// ImageName is assigned first, which flips IsImageDefault to false for a non-null name, so
        /// IsImageDefault must be reset to true afterwards; swapping these lines would leave every
        /// button marked as custom.
        /// </summary>
        internal BuiltInNavigationbarButtonState(string defaultImageName) 
        {
            ImageName = defaultImageName;
            IsImageDefault = true;
            Visible = true;
        }

        internal bool IsImageDefault { get; private set; }
        internal string ImageName {
            get
            {
                return _imageName;
            }
            set
            {
                // Any change marks the image as custom, even a change back to the original name.
                // Example: set "x" then "hd-nav-Next" on the Next button and IsImageDefault stays
                // false.
                if (value != _imageName)
                {
                    _imageName = value;
                    IsImageDefault = false;
                }
            }
        }
        internal bool Visible { get; set; }
    }

    /// <summary>
    /// This is not exactly a 'NavigationState' per se, but more of a UI state for the 
    /// controls that are contained in the NavigationControl class. 
    /// </summary>
    public static class NavigationUIState
    {
        #region Statics

        /// <summary>
        /// Internal names used as keys into the button-state table; external IDs map to them
        /// through GetBuiltInButtonInternalName.
        /// </summary>
        public const string FirstButtonName = "First";
        public const string PreviousUnansweredButtonName = "PreviousUnanswered";
        public const string PreviousButtonName = "Previous";
        public const string NextButtonName = "Next";
        public const string NextUnansweredButtonName = "NextUnanswered";
        public const string LastButtonName = "Last";
        public const string FinishButtonName = "Finish";
        public const string FinishPopupButtonName = "FinishPopup";

        /// <summary>
        /// One entry per built-in button, shared process-wide and created once by the static
        /// constructor.
        /// </summary>
        private static Dictionary<string, BuiltInNavigationbarButtonState> s_builtInNavigationbarButtonStates = null;

        static NavigationUIState()
        {
            NavigationbarVisible = true;

            // Eight entries are added, each starting visible with its default sprite name.
            s_builtInNavigationbarButtonStates = new Dictionary<string, BuiltInNavigationbarButtonState>();
            SetDefaultButton(NavigationUIState.FirstButtonName, "hd-nav-First");
            SetDefaultButton(NavigationUIState.PreviousUnansweredButtonName, "hd-nav-PrevU");
            SetDefaultButton(NavigationUIState.PreviousButtonName, "hd-nav-Prev");
            SetDefaultButton(NavigationUIState.NextButtonName, "hd-nav-Next");
            SetDefaultButton(NavigationUIState.NextUnansweredButtonName, "hd-nav-NextU");
            SetDefaultButton(NavigationUIState.LastButtonName, "hd-nav-Last");
            SetDefaultButton(NavigationUIState.FinishButtonName, "hd-nav-Finish");
            SetDefaultButton(NavigationUIState.FinishPopupButtonName, "hd-nav-FinishEM");
        }

        private static void SetDefaultButton(string btnID, string defaultImageName)
        {
            // Dictionary.Add throws on a repeated ID, so each button name can be registered only
            // once.
            s_builtInNavigationbarButtonStates.Add(btnID, new BuiltInNavigationbarButtonState(defaultImageName));
        }

        private static bool IsValidBuiltInButtonInternalName(string internalName)
        {
            // True for exactly the eight internal names held in the state table.
            switch (internalName)
            {
                case NavigationUIState.FirstButtonName:
                case NavigationUIState.PreviousUnansweredButtonName:
                case NavigationUIState.PreviousButtonName:
                case NavigationUIState.NextButtonName:
                case NavigationUIState.NextUnansweredButtonName:
                case NavigationUIState.LastButtonName:
                case NavigationUIState.FinishButtonName:
                case NavigationUIState.FinishPopupButtonName:
                    return true;
                default:
                    return false;
            }
        }

        public static string GetBuiltInButtonInternalName(string btnID)
        {
            // Unknown IDs map to an empty string, which is not a table key: the getters then
            // return their fallback values, but the setters throw KeyNotFoundException.
            switch (btnID)
            {
                case "HDFirstPage":
                    return NavigationUIState.FirstButtonName;
                case "HDPrevUnans":
                    return NavigationUIState.PreviousUnansweredButtonName;
                case "HDPrevPage":
                    return NavigationUIState.PreviousButtonName;
                case "HDNextPage":
                    return NavigationUIState.NextButtonName;
                case "HDNextUnans":
                    return NavigationUIState.NextUnansweredButtonName;
                case "HDLastPage":
                    return NavigationUIState.LastButtonName;
                case "HDFinish":
                    return NavigationUIState.FinishButtonName;
                case "HDFinishPopup":
                    return NavigationUIState.FinishPopupButtonName;
                default:
                    return string.Empty;
            }
        }
        #endregion

        #region Properties

        static public bool NavigationbarVisible { get; set; }

        static public void SetBuiltInButtonVisible(string internalName, bool visible)
        {
            // Indexes the table directly, so an unknown name throws, unlike the getters below.
            s_builtInNavigationbarButtonStates[internalName].Visible = visible;
        }

        static public bool GetBuiltInButtonVisible(string internalName)
        {
            BuiltInNavigationbarButtonState state;
            if (!s_builtInNavigationbarButtonStates.TryGetValue(internalName, out state))
            {
                // Unknown names read as hidden.
                return false;
            }

            return state.Visible;
        }

        static public bool IsBuiltInButtonUsingDefaultImage(string internalName)
        {
            BuiltInNavigationbarButtonState state;
            if (!s_builtInNavigationbarButtonStates.TryGetValue(internalName, out state))
            {
                // Unknown names read as not using the default image.
                return false;
            }

            return state.IsImageDefault;
        }

        static public void SetBuiltInButtonImage(string internalName, string imageName)
        {
            // Throws for unknown names; see ImageName for how this clears IsImageDefault.
            s_builtInNavigationbarButtonStates[internalName].ImageName = imageName;
        }

        static public string GetBuiltInButtonImage(string internalName)
        {
            BuiltInNavigationbarButtonState state;
            if (!s_builtInNavigationbarButtonStates.TryGetValue(internalName, out state))
            {
                return string.Empty;
            }

            return state.ImageName;
        }

        static public ImageSource GetBuiltInButtonImageSource(string internalName)
        {
            BuiltInNavigationbarButtonState state;
            if (s_builtInNavigationbarButtonStates.TryGetValue(internalName, out state))
            {
                // Custom images are loaded from an absolute URL built from the stored name;
                // default names are sprite keys fetched from SpriteCache in the Enabled state.
                // Unknown names give null.
                if (!state.IsImageDefault)
                    return new BitmapImage(HtmlFormatter.MakeAbsoluteUrl(state.ImageName, false));
                return SpriteCache.GetImage(state.ImageName, ImageState.Enabled);
            }
            return null;
        }
        #endregion
    }
    #endregion  // NavigationUIState

    #region MultChoiceComboBox class

    /// <summary>
    /// Encapsulates a combo box which handles key presses. The items collection
    /// should be non-empty if this control is to handle key presses.
    /// </summary>
    /// <remarks>
    /// The items collection should be non-empty if this control is to handle key presses.
    /// </remarks>
    public class MultChoiceComboBox : ComboBox
    {
        #region Event handler overrides ***********************************************************

        /// <summary>
        /// Invoked whenever an unhandled keydown event reaches this element
        /// in its route.
        /// <remarks>
        /// A letter or digit key selects the next item whose prompt starts
        /// with that character.
        /// </remarks>
        /// </summary>
        /// <param name="e"></param>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // With no items there is nothing to select, so the key passes straight to the base
            // handler.
            if (Items.Count > 0)
            {
                string keyChar = null;
                if (e.Key >= Key.A && e.Key <= Key.Z)  // A - Z keys
                {
                    // For A to Z the Key name is the single uppercase letter itself.
                    keyChar = e.Key.ToString();
                }
                else if (e.Key >= Key.D0 && e.Key <= Key.D9)
                {
                    // Digit keys are named like "D7", so the character after the first gives "7".
                    keyChar = e.Key.ToString().Substring(1, 1);
                }
                else if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                {
                    // Numpad keys are named like "NumPad7", so the character at index 6 gives "7".
                    keyChar = e.Key.ToString().Substring(6, 1);
                }
                if (keyChar != null)
                {
                    // The search starts just after the current selection and wraps once to the
                    // top. Example: 4 items, index 2 selected, key B: items 3, 0 and 1 are checked
                    // and the loop stops on reaching 2 without re-checking it.
                    int i = SelectedIndex;
                    // With no selection (-1) the search starts at item 0 and stops at the end of
                    // the list instead of wrapping.
                    bool wrapped = (i < 0);  // pretend like we wrapped if nothing is selected
                    do
                    {
                        ++i;
                        if (i == this.Items.Count)
                        {
                            if (wrapped)
                            {
                                break;
                            }
                            i = 0;
                            wrapped = true;
                        }
                        if (i == SelectedIndex)
                        {
                            break;  // loop around; didn't find a match
                        }
                        // Every item must be an OptionPrompt; only the first character of a
                        // non-empty prompt is compared, upper-cased with the invariant culture.
                        string prompt = (Items[i] as OptionPrompt).Prompt;
                        if ((!string.IsNullOrEmpty(prompt)) && (Char.ToUpper(prompt[0], CultureInfo.InvariantCulture) == keyChar[0]))
                        {
                            SelectedIndex = i;
                            e.Handled = true;
                            break;
                        }
                    } while (true);
                }
            }
            // The base handler always runs, even after a match has set Handled.
            base.OnKeyDown(e);
        }
        #endregion  // Event handler overrides 

    }
    #endregion  // MultChoiceComboBox

	#region DateInputControl
	
	internal class DateInputControl : InputControl
    {
		/// <summary>
		/// Static metrics shared by every instance, measured once from a styled date picker and a
		/// styled read-only text box.
		/// </summary>
		private static ITextMetrics s_dateInputMetrics;
		private static ITextMetrics s_dateReadOnlyMetrics;

		static DateInputControl()
		{
			s_dateInputMetrics = new ControlMetrics(new DatePicker() { Style = Application.Current.Resources["DateInputStyle"] as Style });
			s_dateReadOnlyMetrics = new ControlMetrics(new TextBox() { Style = Application.Current.Resources["DateReadOnlyStyle"] as Style });
		}

        /// <summary>
        /// Currently hosted control; the property setters below replace it with a new picker or
        /// text box.
        /// </summary>
        private Control _dateControl;
        private ITextMetrics _textMetrics;

		public DateInputControl(DialogItemNode dialogItemNode)
			: base(dialogItemNode)
		{
			// A read-only node gets a text box and no node event subscriptions; an editable one
			// gets a picker and listens for error and reformat events.
			if (_dialogItemNode.ReadOnly)
			{
				_dateControl = new AnswerTextBox() { Style = Application.Current.Resources["DateReadOnlyStyle"] as Style };
                _textMetrics = s_dateReadOnlyMetrics;
            }
            else
            {
				_dateControl = new AnswerDatePicker() { Style = Application.Current.Resources["DateInputStyle"] as Style };
                _textMetrics = s_dateInputMetrics;

				_dialogItemNode.ChangeErrorState += _dialogItemNode_ChangeErrorState;
				_dialogItemNode.AnswerReformatted += _dialogItemNode_AnswerReformatted;
            }
            ControlGrid.Children.Add(_dateControl);
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			// Unsubscribes only in the editable case, mirroring the constructor; this relies on
			// the node's ReadOnly value not changing in between.
			if (disposing && !_dialogItemNode.ReadOnly)
			{
				_dialogItemNode.ChangeErrorState -= _dialogItemNode_ChangeErrorState;
				_dialogItemNode.AnswerReformatted -= _dialogItemNode_AnswerReformatted;
			}
		}

        protected override VerticalAlignment PromptVerticalAlignment
        {
            get{ return VerticalAlignment.Center; }
        }

        protected override double QuixelFactor
        {
            get { return _textMetrics.QuixelFactor; }
        }

		/// <summary>
		/// Zero means not yet computed; once set, the width is shared by all date controls
		/// regardless of which control each one hosts.
		/// </summary>
		private static double s_calculatedWidth;

		protected override double CalculatedWidth
		{
			get
			{
				// Computed only once, from whichever instance is asked first: if that instance
				// hosts a text box, the extra picker width below is never added for later pickers.
				if (s_calculatedWidth == 0d)
				{
					// we get different widths for each month due to the proportional font
					double w = 0d;
					// Measures the 25th of each month of one fixed year in long form and keeps the
					// widest, since month names differ in width.
					for (int i = 1; i <= 12; i++)
					{
						w = Math.Max(w, _textMetrics.GetTextWidth(new DateTime(2008, i, 25).ToString("MMMM dd, yyyy", CultureInfo.InvariantCulture)));
					}

					// Example: widest date text 120, ControlWidth 10, QuixelFactor 8 gives 120 +
					// 10 + 4 = 134, and 158 after the 24 added for a picker.
					s_calculatedWidth = w + ControlWidth(_dateControl) + (QuixelFactor / 2.0); // tack on a quixelfactory/2.0 to account for issues w/ font rounding
					if (_dateControl is AnswerDatePicker)   // extra width for calendar gylph
					{
						s_calculatedWidth += 24;
					}
				}

				return s_calculatedWidth;
			}
		}

        protected override void SetControlAnswer()
        {
			AnswerDatePicker datePicker = _dateControl as AnswerDatePicker;
			if (datePicker != null)
			{
				datePicker.SelectedDate = _dialogItemNode.DateAnswer;
				// With no date, the picker's text is cleared later through the dispatcher, after
				// the picker has handled the SelectedDate change itself.
				if (_dialogItemNode.DateAnswer == null)
                {
					Dispatcher.BeginInvoke(() => datePicker.RawText = string.Empty);    // hack to remove the default selected date text in the pcker
				}
			}
			else
			{
				((AnswerTextBox)_dateControl).Text = _dialogItemNode.DateAnswer.HasValue ? _dialogItemNode.DateAnswer.Value.ToShortDateString() : string.Empty;
			}
		}

        protected override bool IsSetByDialogScript
        {
            get { return _isSetByDialogScript; }
            set 
            {
                if (value != _isSetByDialogScript)
                {
                    // The current control is removed first and its raw text kept, so the typed or
                    // displayed value carries over to the replacement.
                    ControlGrid.Children.Remove(_dateControl);

                    string rawText = (_dateControl is AnswerDatePicker) ? ((AnswerDatePicker)_dateControl).RawText : ((AnswerTextBox)_dateControl).Text;
                    if (value)
                    {
						// Script-set answers show in a borderless, transparent, read-only text box
						// that copies the old control's font and uses the
						// SetByDialogScriptForeground brush.
						AnswerTextBox textBox = new AnswerTextBox()
						{
							Text = string.IsNullOrEmpty(rawText) ? string.Empty : rawText,
							FontFamily = _dateControl.FontFamily,
							FontSize = _dateControl.FontSize,
							FontStyle = _dateControl.FontStyle,
							FontWeight = _dateControl.FontWeight,
							IsReadOnly = true,
							BorderThickness = new Thickness(0),
							Foreground = Application.Current.Resources["SetByDialogScriptForeground"] as Brush,
							Background = new SolidColorBrush(Colors.Transparent),
							ReadOnlyBackground = new SolidColorBrush(Colors.Transparent)
						};
                        ControlGrid.Children.Add(textBox);
                        _dateControl = textBox;
                    }
                    else
                    {
						AnswerDatePicker datePicker = new AnswerDatePicker() { Style = Application.Current.Resources["DateInputStyle"] as Style };
						DateTime temp;
						// Returning to editable parses the kept text with DateTime.TryParse in the
						// current culture; empty or unparsable text leaves the new picker without
						// a date.
						if (string.IsNullOrEmpty(rawText) || !DateTime.TryParse(rawText, out temp))
						{
							datePicker.SelectedDate = null;
						}
						else
						{
							datePicker.SelectedDate = temp;
						}
						ControlGrid.Children.Add(datePicker);
						_dateControl = datePicker;
					}
                    _isSetByDialogScript = value;
                }
            }
        }
        
        protected override bool IsReadOnly
        {
            get { return _isReadOnly; }
            set
            {
                if (value != _isReadOnly)
                {
                    // Only the change to read-only swaps in a styled text box; changing back to
                    // false just records the flag and keeps the text box.
                    if (value)
                    {
                        ControlGrid.Children.Remove(_dateControl);
						AnswerTextBox t = new AnswerTextBox()
						{
							Text = (_dateControl is AnswerDatePicker) ? ((AnswerDatePicker)_dateControl).RawText : ((AnswerTextBox)_dateControl).Text,
							Style = Application.Current.Resources["DateReadOnlyStyle"] as Style
						};
						ControlGrid.Children.Add(t);
                        _dateControl = t;
                    }
                    _isReadOnly = value;
                }
            }
        }

        protected override void SetFocus(string optionName)
        {
            // optionName is ignored; focus goes to the control as a whole.
            Focus();
        }

        protected override void SaveControlAnswer()
        {
            // A hosted text box (read-only or script-set) saves nothing; only an editable picker's
            // raw text is handed to the node.
            AnswerDatePicker picker = _dateControl as AnswerDatePicker;
            string errorMessage;
            // SetAnswerString is called only for an editable picker. Any result other than AnswerWasSet
            // clears both the picker text and the stored string answer.
            if (picker != null && _dialogItemNode.SetAnswerString(picker.RawText, out errorMessage) != SetAnswerResult.AnswerWasSet)
            {
                picker.RawText = string.Empty;
                _dialogItemNode.StringAnswer = string.Empty;
            }
        }

		#region Message contract event handlers/properties

		/// <summary>
		/// Handle the ChangeErrorStateEvent from a dialog item node
		/// </summary>
		/// <param name="sender">dialog item node that fired the event</param>
		/// <param name="e">event args</param>

		void _dialogItemNode_ChangeErrorState(object sender, ChangeErrorStateEventArgs e)
		{
			if (e.IsError)
			{
				// Shows the node's message in the validation error element; a non-error event just
				// collapses it.
				ValidationError.Message.Text = e.ErrorMessage;
				ValidationError.Visibility = System.Windows.Visibility.Visible;
			}
			else
			{
				ValidationError.Visibility = System.Windows.Visibility.Collapsed;
			}
		}
		#endregion

		void _dialogItemNode_AnswerReformatted(object sender, AnswerReformattedEventArgs e)
		{
			// Pushes the node's reformatted date back into the picker; when a text box is hosted
			// the event has no effect.
			AnswerDatePicker picker = _dateControl as AnswerDatePicker;
			if (picker != null)
			{
				picker.SelectedDate = _dialogItemNode.DateAnswer;
			}
		}
    }

    #endregion  // DateInputControl

    #region ValidationErrorControl
    
    public partial class ValidationErrorControl : UserControl
    {
        #region Constructors

        /// <summary>
        /// Create a new ValidateErrorControl
        /// </summary>
        public ValidationErrorControl()
        {
            // Required to initialize variables
            InitializeComponent();
        }
        #endregion

    }

    #endregion  // ValidationErrorControl
}
