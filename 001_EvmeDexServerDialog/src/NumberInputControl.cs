using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog
{
    /// <summary>
    /// Encapsulates an input control for a number.
    /// </summary>
    internal class NumberInputControl : InputControl
    {
        #region Private Fields

        private static ITextMetrics s_textInputMetrics;
        private static ITextMetrics s_textReadOnlyMetrics;

        private AnswerTextBox _textBox;
        private ITextMetrics _textMetrics;
        private double _calculatedWidth;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Initializes static members of the <see cref="NumberInputControl"/> class.
        /// </summary>
        static NumberInputControl()
        {
            // Measured once per style, from a TextBox with the style resource the instances use.
            s_textInputMetrics = new ControlMetrics(new TextBox { Style = Application.Current.Resources["TextInputStyle"] as Style });
            s_textReadOnlyMetrics = new ControlMetrics(new TextBox { Style = Application.Current.Resources["TextReadOnlyStyle"] as Style });
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NumberInputControl"/> class.
        /// </summary>
        /// <param name="dialogItemNode">The DialogItemNode that owns the number input control.</param>
        public NumberInputControl(DialogItemNode dialogItemNode) : base(dialogItemNode)
        {
            _textBox = new AnswerTextBox() { Style = Application.Current.Resources[_dialogItemNode.ReadOnly ? "TextReadOnlyStyle" : "TextInputStyle"] as Style };
            _textBox.NavigationKeyPress += new EventHandler<KeyEventArgs>(_textBox_NavigationKeyPress);
            _textMetrics = _dialogItemNode.ReadOnly ? s_textReadOnlyMetrics : s_textInputMetrics;

            // Dispose uses the same ReadOnly test, so it detaches exactly what is attached here.
            if (!_dialogItemNode.ReadOnly)
            {
                _dialogItemNode.ChangeErrorState += _dialogItemNode_ChangeErrorState;
                _dialogItemNode.AnswerReformatted += _dialogItemNode_AnswerReformatted;
            }

            ControlGrid.Children.Add(_textBox);
        }

        #endregion Public Constructors

        #region Protected Methods

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing && !_dialogItemNode.ReadOnly)
            {
                _dialogItemNode.ChangeErrorState -= _dialogItemNode_ChangeErrorState;
                _dialogItemNode.AnswerReformatted -= _dialogItemNode_AnswerReformatted;
            }
        }

        /// <summary>
        /// Sets the control's answer.
        /// </summary>
        protected override void SetControlAnswer()
        {
            _textBox.Text = _dialogItemNode.StringAnswer;
        }

        /// <summary>
        /// Saves the typed text to _dialogItemNode.
        /// </summary>
        protected override void SaveControlAnswer()
        {
            string errorMessage;
            // Refused text stays in the box beside the error that ChangeErrorState shows; accepted
            // text that the engine formats differently comes back through AnswerReformatted.
            _dialogItemNode.SetAnswerString(_textBox.Text, out errorMessage);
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
                        // Drawn read-only like plain text, as TextInputControl draws it.
                        _textBox.IsReadOnly = true;
                        _textBox.BorderThickness = new Thickness(0);
                        _textBox.Foreground = Application.Current.Resources["SetByDialogScriptForeground"] as Brush;
                        _textBox.Background = new SolidColorBrush(Colors.Transparent);
                        _textBox.ReadOnlyBackground = new SolidColorBrush(Colors.Transparent);
                    }
                    else
                    {
                        _textBox.IsReadOnly = false;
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
            _textBox.Focus();
        }

        #endregion Protected Methods

        #region Protected Properties

        /// <summary>
        /// Gets the Prompt control's VerticalAlignment property.
        /// </summary>
        protected override VerticalAlignment PromptVerticalAlignment
        {
            get
            {
                return VerticalAlignment.Center;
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
                // Computed once on first read; zero means not yet computed.
                if (_calculatedWidth == 0)
                {
                    NumberVariable number = this.Variable<NumberVariable>();

                    // As in NumberVariable.CheckMinMax, a Max of 0 means no bounds to measure; the
                    // answer is shown as Locale.FormatNumberDef with the variable's DecimalPlaces.
                    if (number.Max != 0.0)
                    {
                        _calculatedWidth = Math.Max(_textMetrics.GetTextWidth(Locale.FormatNumberDef(number.Min, number.DecimalPlaces)),
                                                    _textMetrics.GetTextWidth(Locale.FormatNumberDef(number.Max, number.DecimalPlaces)));
                    }
                    // Otherwise a 12-character width, as a spreadsheet number column gets.
                    else
                    {
                        _calculatedWidth = 12 * QuixelFactor;
                    }

                    _calculatedWidth += ControlWidth(_textBox) + QuixelFactor / 2.0; // account for margins/padding/borders
                }

                return _calculatedWidth;
            }
        }

        #endregion Protected Properties

        #region Private Event Handlers

        /// <summary>
        /// Hands Page Up and Page Down typed into the box on to the page.
        /// </summary>
        private void _textBox_NavigationKeyPress(object sender, KeyEventArgs e)
        {
            FireNavigationKeyPress(e);
        }

        /// <summary>
        /// Shows the node's validation error, or hides it when the error is cleared.
        /// </summary>
        private void _dialogItemNode_ChangeErrorState(object sender, ChangeErrorStateEventArgs e)
        {
            if (e.IsError)
            {
                ValidationError.Message.Text = e.ErrorMessage;
                ValidationError.Visibility = Visibility.Visible;
            }
            else
            {
                ValidationError.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Shows the stored answer as the engine formatted it.
        /// </summary>
        private void _dialogItemNode_AnswerReformatted(object sender, AnswerReformattedEventArgs e)
        {
            _textBox.Text = e.FormattedAnswer;
        }

        #endregion Private Event Handlers
    }
}
