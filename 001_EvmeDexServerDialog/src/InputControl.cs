using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Liquid;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog
{
	public abstract partial class InputControl : UserControl, IDisposable, IDialogItemNodeControl
	{
		// The following value is calculated once for the application, assuming that the font family and font size 
        // CANNOT CHANGE while the application is running
        // I need this to predict the amount of space the TextBox will take up
        protected abstract double QuixelFactor { get; }
        /// <summary>
        /// The subclass's own pixel width, used when the field width is neither Full nor Exact.
        /// </summary>
        protected abstract double CalculatedWidth { get; }
        /// <summary>
        /// Copies the node's answer into the control. It is called on a forced update or when the
        /// answer changes.
        /// </summary>
        protected abstract void SetControlAnswer();
        /// <summary>
        /// Writes the control's value back to the node. It is called on answer sync, and never for
        /// read-only nodes.
        /// </summary>
        protected abstract void SaveControlAnswer();
        /// <summary>
        /// Moves keyboard focus to the part named by the option name.
        /// </summary>
        protected abstract void SetFocus(string optionName);

		// Static constructor
		static InputControl()
		{
			// Calculate s_QuixelFactor
			TextBlock textBlock = new TextBlock() { Style = Application.Current.Resources["DialogTextStyle"] as Style };
            textBlock.Text = "5";

			s_quixelFactor = textBlock.ActualWidth;
		}

		internal InputControl(DialogItemNode dialogItemNode)
		{
			InitializeComponent();

			_dialogItemNode = dialogItemNode;

			// Create the prompt
			_prompt = new RichTextBlock() { Style = Application.Current.Resources["DialogRichTextStyle"] as Style };
			_prompt.IsReadOnly = true;
			_prompt.IsTabStop = false;
			_prompt.CustomNamespaces.Add(string.Format("xmlns:hd=\"{0}\"", DialogControl.DialogNamespace));
            // Initial placement only: Automatic starts at Left. The LayoutUpdated handler moves it to
            // Top once the prompt wraps.
            this.PositionPrompt(this.PromptPosition == PromptPosition.Top ? PromptPosition.Top : PromptPosition.Left);
            _prompt.LayoutUpdated += new EventHandler(_prompt_LayoutUpdated);

			// Initialize the resource and clear answer faders
			_resourceFade = new Fader(this.ResourceImage);
			_clearAnswerFade = new Fader(this.ClearAnswerImage);

			this.GotFocus += new RoutedEventHandler(InputControl_GotFocus);
			this.LostFocus += new RoutedEventHandler(InputControl_LostFocus);

			_dialogItemNode.FocusEntering += new EventHandler<MoveFocusEventArgs>(_dialogItemNode_FocusEntering);
			_dialogItemNode.FocusLeaving += new EventHandler(_dialogItemNode_FocusLeaving);
			_dialogItemNode.AnswerSync += new EventHandler(_dialogItemNode_AnswerSync);

			this.MouseEnter += new MouseEventHandler(InputControl_MouseEnter);
			this.MouseLeave += new MouseEventHandler(InputControl_MouseLeave);
			this.Loaded += new RoutedEventHandler(InputControl_Loaded);
		}

		private static double s_quixelFactor;
		private static ImageSource s_resourceEnabledBitmap = SpriteCache.GetImage("hd-rsrc", ImageState.Enabled);
		private static ImageSource s_resourceDisabledBitmap = SpriteCache.GetImage("hd-rsrc", ImageState.Disabled);
        private static StringBuilder s_richTextXml = new StringBuilder();
		protected DialogItemNode _dialogItemNode;
		protected RichTextBlock _prompt;
		protected bool _isGray = false;
		protected bool _isSetByDialogScript = false;
		protected bool _isReadOnly = false;
        private EvmeDex.Server.Engine.PromptPosition _resolvedPromptPosition;
        private bool _updatePromptLayout;
		private bool _isMouseOver = false;
		private bool _hasFocus = false;
		private Fader _resourceFade = null;
		private Fader _clearAnswerFade = null;

		private void UpdateResourceButton()
		{
			if (this.DisplayResource && this.HasResource)
			{
				this.ResourceVisibility = Visibility.Visible;

				// When the node asks for all resource buttons, the button stays fully opaque.
				// Otherwise it fades in only while hovered or focused.
				if (_dialogItemNode.ShowAllResourceButtons == true)
					this.ResourceImage.Opacity = 1.0;
				else
					_resourceFade.Fade((_isMouseOver) || (_hasFocus));
			}
			else
				this.ResourceVisibility = Visibility.Collapsed;
		}

		private void UpdateClearAnswerButton()
		{
			// Display the Clear Answer button if this interview item is not readonly or calculated
			if (DisplayClearAnswer)
			{
				ClearAnswerVisibility = Visibility.Visible;

				_clearAnswerFade.Fade((_isMouseOver) || (_hasFocus));
			}
			else
				ClearAnswerVisibility = Visibility.Collapsed;
		}

		private void UpdateResourceAndClearAnswerButtons()
		{
			UpdateResourceButton();
			UpdateClearAnswerButton();
		}

		void InputControl_MouseEnter(object sender, MouseEventArgs e)
		{
			_isMouseOver = true;
			UpdateResourceAndClearAnswerButtons();
		}

		void InputControl_MouseLeave(object sender, MouseEventArgs e)
		{
			_isMouseOver = false;
			UpdateResourceAndClearAnswerButtons();
		}

		private void InputControl_Loaded(object sender, RoutedEventArgs e)
		{
			UpdateControlWidth();

			UpdateResourceAndClearAnswerButtons();

			// The resource button is disabled for gray items even when a resource exists.
			IsResourceEnabled = this.DisplayResource && this.HasResource && !_dialogItemNode.Gray;

			// Set the tooltips for the "control buttons"
			ToolTipService.SetToolTip(ClearAnswerImage, GetResourceString("hdmnuClearAns"));
            ToolTipService.SetToolTip(ResourceImage, ((BaseInterviewNode)_dialogItemNode.Parent).GetResourceButtonCaption());
			ToolTipService.SetToolTip(ValidationError.Image, GetResourceString("ui_err"));
		}

        /// <summary>
        /// Repositions the prompt.
        /// </summary>
        /// <param name="promptPosition"></param>
        private void PositionPrompt(PromptPosition promptPosition)
        {
            if (promptPosition == PromptPosition.Top)
            {
                // position the prompt above the control
                InputGrid.Children.Remove(_prompt);
                _prompt.VerticalAlignment = VerticalAlignment.Top;
                _prompt.Margin = new Thickness(0, 0, 0, 2);
                _prompt.Width = double.NaN;
                LayoutRoot.Children.Add(_prompt);
            }
            else
            {
                // position the prompt to the left of the control
                LayoutRoot.Children.Remove(_prompt);
                _prompt.VerticalAlignment = VerticalAlignment.Top;
                _prompt.Margin = new Thickness(0, 3, 5, 0);
                _prompt.Width = this.PromptMaxWidth;
                InputGrid.Children.Add(_prompt);
            }

            // Ensure the text inside the prompt is aligned properly
            if (!string.IsNullOrEmpty(_prompt.RichText))
            {
                // Custom styles are left-aligned above the field and right-aligned beside it, so a
                // left prompt sits flush against the field.
                string alignment = Enum.GetName(typeof(RichTextXmlFormatter.TextAlignment), promptPosition == PromptPosition.Top ? RichTextXmlFormatter.TextAlignment.Left : RichTextXmlFormatter.TextAlignment.Right);
                XDocument doc = XDocument.Load(new StringReader(_prompt.RichText));
                var q = from e in doc.Root.Elements("Style")
                        where e.Attribute("ID").Value.StartsWith("Custom", StringComparison.Ordinal)
                        let attr = e.Attribute("Alignment")
                        where attr != null && attr.Value != alignment
                        select e;
                // RichText is only reassigned when a style actually differs, because reassigning
                // re-renders the prompt and raises more layout passes.
                if (q.Count() > 0)
                {
                    foreach (XElement e in q)
                    {
                        e.SetAttributeValue("Alignment", alignment);
                    }
                    _prompt.RichText = doc.ToString();
                }
            }

            // Records the applied position so the layout handler and Update can skip redundant
            // moves.
            _resolvedPromptPosition = promptPosition;
        }

        void _prompt_LayoutUpdated(object sender, EventArgs e)
		{
            // When the layout has changed, we may need to re-position the prompt.
            if (!double.IsNaN(_prompt.ActualWidth) && _updatePromptLayout)
            {
                PromptPosition updatedPromptPosition;

                // Determine the correct prompt position
                if (this.PromptPosition == PromptPosition.Automatic)
                    updatedPromptPosition = _prompt.NumberOfLines > 1 ? PromptPosition.Top : PromptPosition.Left;
                else
                    updatedPromptPosition = this.PromptPosition;

                // Reposition prompt if necessary
                if (updatedPromptPosition != _resolvedPromptPosition)
                    PositionPrompt(updatedPromptPosition);

                _updatePromptLayout = false;
            }
        }

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion

		#region IDialogItemNodeControl Members

		/// <summary>
		/// forceUpdate ignores the node's flags and refreshes everything. Otherwise only the
		/// flagged aspects are updated.
		/// </summary>
		public virtual void Update(bool forceUpdate)
		{
			DialogUpdateFlags updateFlags = _dialogItemNode.UpdateFlags;

			// Handle visibility (not hidden)
			if (forceUpdate || (updateFlags & DialogUpdateFlags.Hidden) == DialogUpdateFlags.Hidden)
				this.Visibility = _dialogItemNode.Hidden ? Visibility.Collapsed : Visibility.Visible;

			// Set the value of the control to the answer
			if (forceUpdate || (_dialogItemNode.UpdateFlags & DialogUpdateFlags.AnswerRelated) != 0)
				SetControlAnswer();

			// Update the readonly status of the node
			if (forceUpdate || (updateFlags & (DialogUpdateFlags.SetByDialogScript | DialogUpdateFlags.Gray)) != 0)
			{
                // Gray wins over SetByDialogScript, which wins over ReadOnly. In each branch the
                // flag being set to true is assigned last. IsGray and IsSetByDialogScript both
                // write IsEnabled, so the last writer decides. For example, clearing the script
                // flag enables the control, then setting IsGray disables it again.
                if (_dialogItemNode.Gray)
                {
                    IsSetByDialogScript = false;
                    IsReadOnly = false;
                    IsGray = true;
                }
                else if (_dialogItemNode.SetByDialogScript)
                {
                    IsGray = false;
                    IsReadOnly = false;
					IsSetByDialogScript = true;
                }
                else if (_dialogItemNode.ReadOnly)
                {
                    IsGray = false;
                    IsSetByDialogScript = false;
                    IsReadOnly = true;
                }
                else
                {
                    IsGray = false;
                    IsSetByDialogScript = false;
                    IsReadOnly = false;
                }

				// If the gray flag was set (which means the tooltip may have changed) then update the prompt
				if (forceUpdate || (updateFlags & DialogUpdateFlags.Gray) == DialogUpdateFlags.Gray)
					updateFlags |= DialogUpdateFlags.Prompt;
			}

			// Update the prompt if the prompt or the required flag has changed
			if (forceUpdate || (updateFlags & (DialogUpdateFlags.Prompt | DialogUpdateFlags.Required)) != 0)
				updateFlags |= DialogUpdateFlags.Prompt;

			// Set up the prompt
			// Update the prompt if necessary
			if (DisplayPrompt)
			{
				_prompt.Visibility = Visibility.Visible;

				if (forceUpdate || (updateFlags & DialogUpdateFlags.Prompt) == DialogUpdateFlags.Prompt)
				{
					PromptParserSource source = new PromptParserSource(_dialogItemNode);

					// Reset the string builder
					s_richTextXml.Length = 0;

					// Alignment follows the resolved position: Left text when on top, Right text
					// when beside the field.
					DialogControl.DotCodeParser.Parse(source, new RichTextXmlFormatter(s_richTextXml, this._prompt.FontFamily, this._prompt.FontSize, _resolvedPromptPosition == PromptPosition.Top ? RichTextXmlFormatter.TextAlignment.Left : RichTextXmlFormatter.TextAlignment.Right, source.TextColor, source.Required), false);

					_prompt.RichText = s_richTextXml.ToString();

                    // Force prompt position to left if auto-sensing prompts have had their prompt set
                    if (this.PromptPosition == PromptPosition.Automatic && _resolvedPromptPosition != PromptPosition.Left)
                        PositionPrompt(PromptPosition.Left);

                    _updatePromptLayout = true;
				}
			}
			else
				_prompt.Visibility = Visibility.Collapsed;
		}

		#endregion

		#region InputControl Properties

		// Read/write is standard
		protected virtual bool IsGray
		{
			get { return _isGray; }
			set
			{
				// Assigning the current value again leaves IsEnabled untouched.
				if (value != _isGray)
				{
					this.IsEnabled = !value;
					this.IsResourceEnabled = !value;
					_isGray = value;
				}
			}
		}
		// If IsSetByDialogScript is true, the control will be disabled.  TextBox controls and PopDown controls
		// handle this differently (TextBox does not support a background blending, popdowns do).
		protected virtual bool IsSetByDialogScript
		{
			get { return _isSetByDialogScript; }
			set
			{
				if (value != _isSetByDialogScript)
				{
					this.IsEnabled = !value;
					_isSetByDialogScript = value;
				}
			}
		}

		protected virtual bool IsReadOnly
		{
			get { return _isReadOnly; }
			set
			{
				if (value != _isReadOnly)
					_isReadOnly = value;
			}
		}

		#endregion	// InputControl Properties

		#region NavigationKeyPress

		public event EventHandler<KeyEventArgs> NavigationKeyPress;

		protected void FireNavigationKeyPress(KeyEventArgs e)
		{
			if (NavigationKeyPress != null)
				NavigationKeyPress(this, e);
		}

		#endregion

		#region ResourceUpdate

		public event EventHandler<ResourceUpdateEventArgs> ResourceUpdate;

		protected void FireResourceUpdate()
		{
            // No event is raised when the subclass hides the resource button or when nobody is
            // listening.
            if (this.DisplayResource && ResourceUpdate != null)
				ResourceUpdate(this, new ResourceUpdateEventArgs(_dialogItemNode, this.ResourceOptionName));
		}

		#endregion
		

		public DialogItemNode DialogItemNode
		{
			get { return _dialogItemNode; }
		}

		protected EvmeDex.Server.Engine.Dialog Dialog
		{
			get { return _dialogItemNode.Parent.Dialog; }
		}

		/// <summary>
		/// The node's dialog item as the variable type T, or null if it is another kind of item.
		/// </summary>
		protected T Variable<T>() where T : EvmeDex.Server.Engine.Variable
		{
			return _dialogItemNode.DialogItem as T;
		}

		protected string GetResourceString(string key)
		{
			return ((BaseInterviewNode)_dialogItemNode.Parent).GetResourceString(key);
		}

		#region Layout

		#region Column
		protected virtual int ControlColumn
		{
			get { return 0; }	// Use 1 for left prompts
		}
		#endregion

		#region Prompt

		protected virtual bool DisplayPrompt
		{
			// Exactly "NONE", compared ordinally, hides the prompt. Any other value, including an
			// empty one, shows it.
			get { return !(0 == string.CompareOrdinal(_dialogItemNode.Prompt, "NONE")); }
		}

        protected virtual PromptPosition PromptPosition
        {
            get
            {
                // Only full-width items (width 100) use the dialog's prompt position. Narrower
                // items always put the prompt on top.
                if (_dialogItemNode.GetWidth() == 100)
                    return this.Dialog.PromptPosition;
                else
                    return EvmeDex.Server.Engine.PromptPosition.Top;
            }
        }

		protected virtual double PromptMaxWidth
		{
			// MaxPromptWidth is a character count turned into pixels. For example, 30 characters
			// at a factor of 7 give 210.
			get { return this.Dialog.MaxPromptWidth * s_quixelFactor; }
		}

		protected virtual VerticalAlignment PromptVerticalAlignment
		{
			get { return VerticalAlignment.Top; }
		}

		#endregion	// Prompt

		#region Resource Button

		protected virtual bool DisplayClearAnswer
		{
			// Clearing is offered only for answers the user can edit.
			get { return !_dialogItemNode.ReadOnly && !_dialogItemNode.Gray && !_dialogItemNode.SetByDialogScript; }
		}

		protected virtual bool DisplayResource
		{
            // Always display the resource button - even if there is no text for the current item since
            // there may be a different resource option name, i.e. not the default when the resource
            // button has focus.  So, the current item may not have a resource, but its calculated
            // resource option name may.
			get { return true; }
		}

		protected virtual bool HasResource
		{
			get { return _dialogItemNode.Resource != null; }
		}

		protected virtual string ResourceOptionName
		{
			get { return null; }
		}

		#endregion	// Resource Button

		#endregion	// Layout

		#region Input Control Width

		protected virtual FieldWidth FieldWidth
		{
			get { return this.Variable<EvmeDex.Server.Engine.Variable>().FieldWidth; }
		}

		protected virtual int FieldWidthValue
		{
			get { return this.Variable<EvmeDex.Server.Engine.Variable>().FieldWidthValue; }

		}

		protected virtual double ExactWidth
		{
			// Add .75 'characters' to the width of the field to account for cursor and padding
			get { return (this.FieldWidthValue * this.QuixelFactor) + (this.QuixelFactor * 0.75); }
		}

		protected void UpdateControlWidth()
		{
			// Full leaves the column unconstrained. Exact sizes by character count, and any other
			// mode uses the subclass's CalculatedWidth.
			if (this.FieldWidth != FieldWidth.Full)
                this.ControlGrid.ColumnDefinitions[this.ControlColumn].MaxWidth = (this.FieldWidth == FieldWidth.Exact ? this.ExactWidth : this.CalculatedWidth);
		}

		protected static double ControlWidth(Control control)
		{
            // Sums only the horizontal margin, border and padding on both sides, not the content
            // width.
            return control.Margin.Left + control.BorderThickness.Left + control.Padding.Left + control.Padding.Right + control.BorderThickness.Right + control.Margin.Right;
		}

		#endregion	// Input Control Width

		protected void ShowBorderEnabled(Border border, bool enabled)
		{
			if (enabled)
				border.ClearValue(Border.BorderBrushProperty);
			else
				border.BorderBrush = new SolidColorBrush(Colors.LightGray);
		}

		#region ResourceButton Properties
		
		protected Visibility ResourceVisibility
		{
			get { return this.ResourceImage.Visibility; }
			set { this.ResourceImage.Visibility = value; }
		}

		protected bool IsResourceEnabled
		{
			get { return this.ResourceImage.Source == s_resourceEnabledBitmap; }
			set
			{
				// Only acts on an actual change of image. This keeps the click handler from being
				// added twice, and it is attached only while the enabled image is shown.
				if (value && (this.ResourceImage.Source != s_resourceEnabledBitmap) || (!value && (this.ResourceImage.Source != s_resourceDisabledBitmap)))
				{
					if (value)
					{
						this.ResourceImage.Source = s_resourceEnabledBitmap;
						this.ResourceImage.MouseLeftButtonUp += new MouseButtonEventHandler(ResourceImage_MouseLeftButtonUp);
					}
					else
					{
						this.ResourceImage.Source = s_resourceDisabledBitmap;
						this.ResourceImage.MouseLeftButtonUp -= new MouseButtonEventHandler(ResourceImage_MouseLeftButtonUp);
					}
				}
			}
		}

		void ResourceImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			string resourceText = DialogControl.GetResourceText(_dialogItemNode, this.ResourceOptionName, false);

            DialogControl.DisplayResourceWindow(resourceText, ((BaseInterviewNode)_dialogItemNode.Parent).GetResourceButtonCaption());
		}
		#endregion	// ResourceButton Properties

		#region ClearAnswerButtonProperties

		private Visibility ClearAnswerVisibility
		{
			get { return this.ClearAnswerImage.Visibility; }
			set
			{
				// The visibility guard makes each subscribe pair with one unsubscribe, so a click
				// clears the answer only once and only while the button is shown.
				if (this.ClearAnswerImage.Visibility != value)
				{
					if (value == Visibility.Visible)
					{
						this.ClearAnswerImage.Visibility = Visibility.Visible;
						this.ClearAnswerImage.MouseLeftButtonUp += new MouseButtonEventHandler(ClearAnswerImage_MouseLeftButtonUp);
					}
					else
					{
						this.ClearAnswerImage.Visibility = Visibility.Collapsed;
						this.ClearAnswerImage.MouseLeftButtonUp -= new MouseButtonEventHandler(ClearAnswerImage_MouseLeftButtonUp);
					}

					this.ClearAnswerImage.Visibility = value;
				}
			}
		}

		void ClearAnswerImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			ClearAnswer();
			// Marked handled so the click does not also reach the control underneath.
			e.Handled = true;
		}

		protected virtual void ClearAnswer()
		{
			// Clear this item's answer(s)
			_dialogItemNode.ClearAnswer();
		}

		#endregion

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The node's events hold references to this control. Removing them lets a
				// discarded control be released while the node lives on.
				this.GotFocus -= new RoutedEventHandler(InputControl_GotFocus);
				this.LostFocus -= new RoutedEventHandler(InputControl_LostFocus);

				_dialogItemNode.FocusEntering -= new EventHandler<MoveFocusEventArgs>(_dialogItemNode_FocusEntering);
				_dialogItemNode.FocusLeaving -= new EventHandler(_dialogItemNode_FocusLeaving);
				_dialogItemNode.AnswerSync -= new EventHandler(_dialogItemNode_AnswerSync);
			}
		}

		// This method is used by child controls to differentiate between focus strings
		protected virtual string FocusOptionName
		{
			get { return String.Empty; }
		}

		#region Event Handlers

		private void _dialogItemNode_FocusEntering(object sender, MoveFocusEventArgs e)
		{
			TraceHelper.Focus(_dialogItemNode, string.Format(CultureInfo.InvariantCulture, "FocusEntering({0})", e.OptionName));

			// Focus is moved to the requested option before the buttons are updated for the
			// focused state.
			SetFocus(e.OptionName);

			_hasFocus = true;
			UpdateResourceAndClearAnswerButtons();
			// Listeners are told which resource applies to the newly focused item.
			FireResourceUpdate();
		}

		private void _dialogItemNode_FocusLeaving(object sender, EventArgs e)
		{
			TraceHelper.Focus(_dialogItemNode, "FocusLeaving");

			_hasFocus = false;
			UpdateResourceAndClearAnswerButtons();
		}

		private void _dialogItemNode_AnswerSync(object sender, EventArgs e)
		{
			TraceHelper.Focus(_dialogItemNode, "AnswerSync");
			// Read-only answers are never written back from the control.
			if (!_dialogItemNode.ReadOnly)
				SaveControlAnswer();
		}

		private void InputControl_GotFocus(object sender, RoutedEventArgs e)
		{
			// Subclasses return the option name for the focused part. The base returns empty.
			string optionName = this.FocusOptionName;
			TraceHelper.Focus(_dialogItemNode, string.Format(CultureInfo.InvariantCulture, "GotFocus({0})", optionName));

			// The node is told about focus first, so that it knows the focused item before the
			// scroll request.
			_dialogItemNode.SetFocus(optionName);

			// Scroll control into view
			DependencyObject control = this;
			// Walks up to the nearest DialogControl. If the control is not under one, nothing is
			// scrolled.
			while (control != null && !(control is DialogControl))
				control = VisualTreeHelper.GetParent(control);

			if (control != null)
			{
				DialogControl dialogControl = (DialogControl)control;
				dialogControl.ScrollFocusIntoView();
			}

			_hasFocus = true;
			UpdateResourceAndClearAnswerButtons();
			FireResourceUpdate();
		}

		private void InputControl_LostFocus(object sender, RoutedEventArgs e)
		{
			_hasFocus = false;
			UpdateResourceAndClearAnswerButtons();
		}

		#endregion
	}
}
