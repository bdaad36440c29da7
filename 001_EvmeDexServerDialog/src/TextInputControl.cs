using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog
{
    /// <summary>
    /// Encapsulates an input control for text.
    /// </summary>
    internal class TextInputControl : InputControl
    {
        #region Private Fields

        private static ITextMetrics s_textInputMetrics;
        private static ITextMetrics s_textReadOnlyMetrics;

        private AnswerTextBox _textBox;
        private ITextMetrics _textMetrics;
        private double _calculatedWidth;
        private bool _skipTextChange;
        private static string s_pilcrow = "¶";

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Initializes static members of the <see cref="TextInputControl"/> class.
        /// </summary>
        static TextInputControl()
        {
            // The calculated width depends on TextBox members like Margin, Border, Padding, Style, FontSize, etc.
            s_textInputMetrics = new ControlMetrics(new TextBox { Style = Application.Current.Resources["TextInputStyle"] as Style });
            // Metrics are measured once per style, from a TextBox with the same style resource
            // instances use, so Application.Current resources must be loaded before the first
            // instance.
            s_textReadOnlyMetrics = new ControlMetrics(new TextBox { Style = Application.Current.Resources["TextReadOnlyStyle"] as Style });
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TextInputControl"/> class.
        /// </summary>
        /// <param name="dialogItemNode">The DialogItemNode that owns the text input control.</param>
        public TextInputControl(DialogItemNode dialogItemNode) : base(dialogItemNode)
        {
            _textBox = new AnswerTextBox() { Style = Application.Current.Resources[_dialogItemNode.ReadOnly ? "TextReadOnlyStyle" : "TextInputStyle"] as System.Windows.Style };
            _textBox.NavigationKeyPress += new EventHandler<KeyEventArgs>(_textBox_NavigationKeyPress);

            // The metrics must match the style chosen for the text box above.
            _textMetrics = _dialogItemNode.ReadOnly ? s_textReadOnlyMetrics : s_textInputMetrics;
            TextVariable textVariable = this.Variable<TextVariable>();
            // Multi-line fields ignore Validation. A single-line field with no Validation applies
            // MaxLength. A single-line field with Validation, if not read-only, is fitted to the
            // pattern instead and gets no MaxLength.
            if (textVariable.FieldHeight > 1)
            {
                // Total height is the top and bottom margin, border and padding plus FieldHeight
                // lines and a fifth of a line extra. With FieldHeight 3, LineHeight 20 and every
                // margin, border and padding 1, this gives 3 + 60 + 4 + 3 = 70.
                _textBox.Height = _textBox.Margin.Top + _textBox.BorderThickness.Top + _textBox.Padding.Top + textVariable.FieldHeight * _textMetrics.LineHeight + _textMetrics.LineHeight * 0.2 + _textBox.Padding.Bottom + _textBox.BorderThickness.Bottom + _textBox.Margin.Bottom;
                _textBox.TextWrapping = TextWrapping.Wrap;
                _textBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                _textBox.AcceptsReturn = true;
                if (textVariable.MaxLength > 0)
                {
                    _textBox.MaxLength = textVariable.MaxLength;
                }

                _textBox.MouseWheel += _textBox_MouseWheel;

                _textBox.LineCount = textVariable.FieldHeight;
            }
            else if (string.IsNullOrEmpty(textVariable.Validation))
            {
                if (textVariable.MaxLength > 0)
                {
                    _textBox.MaxLength = textVariable.MaxLength;
                }
            }
            else if (!_dialogItemNode.ReadOnly)
            {
                // Attach a change handler to fit the text to the pattern (only for text that's not read-only).
                _textBox.TextChanged += new TextChangedEventHandler(_textBox_TextChanged);
                _dialogItemNode.AnswerReformatted += _dialogItemNode_AnswerReformatted;
            }

            ControlGrid.Children.Add(_textBox);
        }

        private void _textBox_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            var scroll = _textBox.ScrollViewer;
            if (scroll != null && scroll.ScrollableHeight > 0)
            {
                const int lines = 3;
                // Scrolls at most three lines per wheel event, and fewer for short fields: with
                // LineCount 2 it scrolls one line. With LineHeight 20 and three lines, that is 60
                // pixels. A positive Delta scrolls up.
                int scrollLines = Math.Min(_textBox.LineCount - 1, lines);
                var scrollHeight = _textMetrics.LineHeight * scrollLines;
                scroll.ScrollToVerticalOffset(scroll.VerticalOffset - (Math.Sign(e.Delta) * scrollHeight));
                // The event is marked handled only when the box can scroll, so otherwise the wheel
                // event stays unhandled.
                e.Handled = true;
            }
        }
        #endregion Public Constructors

        #region Protected Methods
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Detach AnswerReformatted event handler.
            if (disposing && !string.IsNullOrEmpty(this.Variable<TextVariable>().Validation) && !_dialogItemNode.ReadOnly)
            {
                _dialogItemNode.AnswerReformatted -= _dialogItemNode_AnswerReformatted;
            }
        }

        /// <summary>
        /// Intercepts the Enter key for field height > 1 situations.
        /// </summary>
        /// <param name="e">The KeyEventArgs thata are the event data.</param>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            TextVariable text = this.Variable<TextVariable>();
            if (e.Key == Key.Enter && text.FieldHeight > 1)
            {
                // Ctrl+Enter inserts a pilcrow plus a newline. Enter without Shift inserts only a
                // pilcrow, and only when EnterKeyInsertParagraph is set. The exact Control match
                // means Ctrl+Shift+Enter does neither.
                if (Keyboard.Modifiers == ModifierKeys.Control ||
                    (text.EnterKeyInsertParagraph && (Keyboard.Modifiers & ModifierKeys.Shift) == 0))
                {
                    string value = _textBox.Text;
                    int selectionStart = _textBox.SelectionStart;
                    int length = 1; // Length of pilcrow
                    value = value.Insert(selectionStart, (s_pilcrow));
                    if (Keyboard.Modifiers == ModifierKeys.Control) // insert a newline also
                    {
                        value = value.Insert(selectionStart + 1, Environment.NewLine);
                        length += Environment.NewLine.Length;
                    }

                    _textBox.Text = value;
                    // Puts the caret after the inserted text. At position 5, with a two-character
                    // NewLine, Ctrl+Enter leaves it at 8.
                    _textBox.SelectionStart = selectionStart + length;
                }
            }

            base.OnKeyDown(e);
        }
        #endregion Protected Methods

        #region Protected Properties

        /// <summary>
        /// Gets the Prompt control's VerticalAlignment property.
        /// Override in a subclass to change the vertical alignment behavior.
        /// </summary>
        protected override VerticalAlignment PromptVerticalAlignment
        {
            get
            {
                // Multi-line fields align the prompt to the top line.
                if (this.Variable<TextVariable>().FieldHeight <= 1)
                {
                    return VerticalAlignment.Center;
                }

                return VerticalAlignment.Top;
            }
        }

        /// <summary>
        /// Gets a value indicating how wide the input control should be.
        /// </summary>
        protected override FieldWidth FieldWidth
        {
            get
            {
                if (this.Variable<TextVariable>().FieldHeight <= 1)
                {
                    return base.FieldWidth;
                }

                return FieldWidth.Full;
            }
        }

        /// <summary>
        /// Gets the factor used, along with a field width hint from the dialog, to calculate the width of the input control.
        /// </summary>
        protected override double QuixelFactor
        {
            get
            {
                return _textMetrics.QuixelFactor;
            }
        }

        /// <summary>
        /// Gets the calculated width of the input control.
        /// </summary>
        protected override double CalculatedWidth
        {
            get
            {
                // The width is computed once on first read; zero means it has not been computed
                // yet.
                if (_calculatedWidth == 0)
                {
                    TextVariable text = this.Variable<TextVariable>();

                    // If validation is specified, use it to size the answer field.
                    if (!string.IsNullOrEmpty(text.Validation))
                    {
                        // The pattern string itself is measured, so the field is as wide as the
                        // pattern's text.
                        _calculatedWidth = _textMetrics.GetTextWidth(text.Validation);
                    }
                    // Otherwise, if maximum length is specified, use it.
                    else if (text.MaxLength > 0)
                    {
                        // With MaxLength 10 and QuixelFactor 8, this is 80, before adding the
                        // control chrome and half a factor (4).
                        _calculatedWidth = text.MaxLength * QuixelFactor;
                    }
                    // If all else fails, give it a 30-character width.
                    else
                    {
                        _calculatedWidth = 30 * QuixelFactor;
                    }

                    _calculatedWidth += ControlWidth(_textBox) + QuixelFactor / 2.0; // account for margins/padding/borders
                }

                return _calculatedWidth;
            }
        }

        /// <summary>
        /// Sets the control's answer.
        /// </summary>
        protected override void SetControlAnswer()
        {
            // The SkipTextChange flag lets us manage the unfortunate way that TextBox.TextChanged raises many events.
            _skipTextChange = true;
            // The flag keeps the TextChanged raised by loading the stored answer from being
            // refitted.
            _textBox.Text = _dialogItemNode.StringAnswer;
        }

        /// <summary>
        /// Gets or sets a value indicating whether the control's value is set by dialog script.
        /// </summary>
        protected override bool IsSetByDialogScript
        {
            get
            {
                return _isSetByDialogScript;
            }
            set
            {
                if (value != _isSetByDialogScript)
                {
                    if (value)
                    {
                        _textBox.IsReadOnly = true;
                        // Script-set text is drawn like plain text: no border and a transparent
                        // background in both normal and read-only states.
                        _textBox.BorderThickness = new Thickness(0);
                        _textBox.Foreground = Application.Current.Resources["SetByDialogScriptForeground"] as Brush;
                        _textBox.Background = new SolidColorBrush(Colors.Transparent); // Unlike WPF, SL doesn't actually respect changing IsReadOnly.
                        _textBox.ReadOnlyBackground = new SolidColorBrush(Colors.Transparent);
                    }
                    else
                    {
                        _textBox.IsReadOnly = false;
                        // ClearValue restores the style's values instead of fixing new local ones.
                        _textBox.ClearValue(TextBox.BorderThicknessProperty);
                        _textBox.ClearValue(TextBox.ForegroundProperty);
                        _textBox.ClearValue(TextBox.BackgroundProperty);
                        _textBox.ClearValue(AnswerTextBox.ReadOnlyBackgroundProperty);
                    }

                    _isSetByDialogScript = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the control is read-only.
        /// </summary>
        protected override bool IsReadOnly
        {
            get
            {
                return _isReadOnly;
            }
            set
            {
                if (value != _isReadOnly)
                {
                    if (value)
                    {
                        _textBox.IsReadOnly = true;
                    }
                    else
                    {
                        _textBox.ClearValue(TextBox.IsReadOnlyProperty);
                    }

                    _isReadOnly = value;
                }
            }
        }

        /// <summary>
        /// Sets focus to the control.
        /// </summary>
        protected override void SetFocus(string optionName)
        {
            this.Focus();
        }

        /// <summary>
        /// Used by Save Answers Only to save the input control's value to _dialogItemNode.
        /// </summary>
        protected override void SaveControlAnswer()
        {
            _dialogItemNode.StringAnswer = _textBox.Text;
        }

        #endregion Protected Properties

        #region Private Event Handlers

        /// <summary>
        /// Event fired on _textBox_NavigationKeyPress.
        /// </summary>
        private void _textBox_NavigationKeyPress(object sender, KeyEventArgs e)
        {
            FireNavigationKeyPress(e);
        }

        /// <summary>
        /// Event fired on _textBox_TextChanged.
        /// </summary>
        private void _textBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The flag is consumed by the first TextChanged after it is set.
            if (_skipTextChange)
            {
                _skipTextChange = false;
                return;
            }

            int selStart = _textBox.SelectionStart;
            // FitTextToPattern may move selStart through ref; it is restored after the assignment,
            // which resets the caret.
            string fittedText = TextVariable.FitTextToPattern(_textBox.Text, this.Variable<TextVariable>().Validation, ref selStart);
            // Text is reassigned only when fitting changes it, so the assignment cannot keep
            // retriggering itself.
            if (String.Compare(fittedText, _textBox.Text, StringComparison.CurrentCulture) != 0)
            {
                _skipTextChange = true; // we don't need to create another copy of the formatted text
                _textBox.Text = fittedText; // this will put the cursor at the beginning of the text
                _textBox.SelectionStart = selStart;
            }
        }

        /// <summary>
        /// Event fired on _dialogItemNode_AnswerReformatted.
        /// </summary>
        private void _dialogItemNode_AnswerReformatted(object sender, AnswerReformattedEventArgs e)
        {
            _skipTextChange = true;
            // A reformatted answer from the node is shown as is, without refitting.
            _textBox.Text = e.FormattedAnswer;
        }

        #endregion Private Event Handlers
    }
}
