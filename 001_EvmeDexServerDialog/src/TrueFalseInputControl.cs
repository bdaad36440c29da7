/*
 * Input control for a true/false dialog item, built in one of two shapes chosen by
 * Dialog.GroupType. With no group it shows Yes and No radio buttons, side by side or stacked in a
 * bordered box depending on TrueFalseSameLine. With SingleSelect or MultipleSelect it shows one
 * radio button or check box whose text block carries the item's prompt. Checked and Unchecked
 * handlers write BoolAnswer on the node, while SetControlAnswer copies BoolAnswer back to the
 * buttons with _inUpdateControlAnswer set so those handlers ignore the echo. Widths are computed
 * lazily from button and text sizes and cached until a prompt update clears them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog
{
    class TrueFalseInputControl : InputControl
    {
        public TrueFalseInputControl(DialogItemNode dialogItemNode)
            : base(dialogItemNode)
        {
            Style style;
            // Read-only items get a different style but the same button structure.
            if (_dialogItemNode.ReadOnly)
                style = Application.Current.Resources["TrueFalseReadOnlyStyle"] as Style;
            else
                style = Application.Current.Resources["TrueFalseInputStyle"] as Style;

            TextBlock content;

            switch (Dialog.GroupType)
            {
                case TrueFalseGroupType.None:
                    content = new TextBlock()
                    {
                        Style = Application.Current.Resources["DialogTextStyle"] as Style,
                        Text = GetResourceString("ui_yes"),
                        VerticalAlignment = VerticalAlignment.Top
                    };
                    // Yes and No have no GroupName, so they are mutually exclusive by sharing a
                    // parent panel; _buttons[0] is always Yes and _buttons[1] No.
                    var rb1 = new RadioButton
                    {
                        Style = style,
                        Content = content
                    };
                    rb1.Checked += button1_Checked;
                    _buttons.Add(rb1);

                    content = new TextBlock()
                    {
                        Style = Application.Current.Resources["DialogTextStyle"] as Style,
                        Text = GetResourceString("ui_no"),
                        VerticalAlignment = VerticalAlignment.Top
                    };
                    var rb2 = new RadioButton
                    {
                        Style = style,
                        Content = content
                    };
                    rb2.Checked += button2_Checked;
                    _buttons.Add(rb2);

                    if (this.Variable<TrueFalseVariable>().TrueFalseSameLine)
                    {
                        var sp = new StackPanel
                        {
                            VerticalAlignment = VerticalAlignment.Top,
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            Orientation = Orientation.Horizontal
                        };

                        // These horizontal margins space the side-by-side buttons; CalculatedWidth
                        // adds a fixed allowance for them.
                        _buttons[0].Margin = new Thickness(5, 0, 5, 0);
                        sp.Children.Add(_buttons[0]);
                        _buttons[1].Margin = new Thickness(5, 0, 5, 0);
                        sp.Children.Add(_buttons[1]);

                        ControlGrid.Children.Add(sp);
                    }
                    else
                    {
                        // _border exists only in the stacked layout, so the code that reads it,
                        // the IsEnabledChanged handler and the stacked width sum, runs only there.
                        _border = new Border
                        {
                            Style = Application.Current.Resources["GroupBoxStyle"] as Style,
                            VerticalAlignment = VerticalAlignment.Top,
                            HorizontalAlignment = HorizontalAlignment.Stretch,
                            BorderThickness = new Thickness(1),
                            Padding = new Thickness(5),
                        };
                        // Subscribed only here because the handler uses _border, which the other
                        // layouts never create.
                        IsEnabledChanged += TrueFalseInputControl_IsEnabledChanged;

                        var sp = new StackPanel
                        {
                            VerticalAlignment = VerticalAlignment.Top,
                            HorizontalAlignment = HorizontalAlignment.Left,
                            Orientation = Orientation.Vertical
                        };
                        sp.Children.Add(_buttons[0]);
                        sp.Children.Add(_buttons[1]);

                        _border.Child = sp;
                        ControlGrid.Children.Add(_border);
                    }
                    break;

                case TrueFalseGroupType.MultipleSelect:
                case TrueFalseGroupType.SingleSelect:
                    var tb = new TextBlock()
                    {
                        Style = Application.Current.Resources["DialogTextStyle"] as Style,
                        VerticalAlignment = VerticalAlignment.Top,
                        TextWrapping = TextWrapping.Wrap
                    };
                    // SingleSelect uses a radio button in a fresh unique group, so it is not
                    // exclusive with any other radio button on the dialog and, being alone, needs
                    // no Unchecked handler.
                    ToggleButton b = (Dialog.GroupType == TrueFalseGroupType.SingleSelect) ? (ToggleButton)new RadioButton() {
                                                                                                     GroupName = Guid.NewGuid().ToString()
                                                                                                       } : new CheckBox();
                    if (Dialog.GroupType == TrueFalseGroupType.SingleSelect)
                        b.Checked += button1_Checked;
                    else
                    {
                        // The MultipleSelect check box can be cleared, so it also writes false on
                        // Unchecked.
                        b.Checked += button1_Checked;
                        b.Unchecked += button1_Unchecked;
                    }
                    b.Style = style;
                    // The text block starts empty; Update fills it with the parsed prompt.
                    b.Content = tb;
                    _buttons.Add(b);
                    ControlGrid.Children.Add(b);
                    break;
            }
        }

        public override void Update(bool forceUpdate)
        {
            base.Update(forceUpdate);

            // base.DisplayPrompt is used because this class's override returns false for grouped
            // types, whose prompt lives inside the button instead of beside it.
            if (Dialog.GroupType != TrueFalseGroupType.None && base.DisplayPrompt)
            {
                if (forceUpdate || ((_dialogItemNode.UpdateFlags & DialogUpdateFlags.Prompt) == DialogUpdateFlags.Prompt))
                {
                    var tb = _buttons[0].Content as TextBlock;
                    // The prompt is rendered into the button's own text block in black, at that
                    // block's font size.
                    DialogControl.DotCodeParser.Parse(new PromptParserSource(_dialogItemNode), new TextBlockFormatter(tb, tb.FontSize, Colors.Black, false), false);
                    // Zero marks the cached width as stale, so the UpdateControlWidth call that
                    // follows recomputes it for the new prompt text.
                    _calculatedWidth = 0;
                    UpdateControlWidth();
                }
            }
        }

        #region protected methods

        protected override bool DisplayPrompt
        {
            get
            {
                // Grouped types show their prompt inside the button, so the base prompt is
                // suppressed.
                if (Dialog.GroupType != TrueFalseGroupType.None)
                    return false;
                return base.DisplayPrompt;
            }
        }

        protected override PromptPosition PromptPosition
        {
            get
            {
                // Any layout other than same-line forces the prompt above the control, whatever
                // the group type.
                if (!this.Variable<TrueFalseVariable>().TrueFalseSameLine)
                    return PromptPosition.Top;
                return base.PromptPosition;
            }
        }

        protected override double ExactWidth
        {
            get
            {
                // The stacked Yes/No layout uses a field width scaled by the quixel factor; the
                // other layouts use measured widths.
                if (Dialog.GroupType == TrueFalseGroupType.None)
                {
                    if (this.Variable<TrueFalseVariable>().TrueFalseSameLine)
                        return CalculatedWidth; //account for size of stackpanel
                    else
                        return FieldWidthValue * QuixelFactor;
                }
                return CalculatedWidth;
            }
        }

        /// <summary>
        /// All instances share one metrics object built from DialogTextStyle.
        /// </summary>
        protected override double QuixelFactor { get { return s_textMetrics.QuixelFactor; } }

        protected override double CalculatedWidth
        {
            get
            {
                // Zero means not yet computed; once set, the value is reused until Update resets
                // it.
                if (_calculatedWidth == 0)
                {
                    switch (Dialog.GroupType)
                    {
                        case TrueFalseGroupType.None:
                            if (this.Variable<TrueFalseVariable>().TrueFalseSameLine)
                            {
                                // Side by side, both buttons and both texts add up along one row.
                                _calculatedWidth = ControlWidth(_buttons[0]);
                                _calculatedWidth += 18;  //below->left/right padding->5+5, left/right border width->1+1, missing radio button width->8+3
                                _calculatedWidth += (_buttons[0].Content as TextBlock).ActualWidth;
                                _calculatedWidth += ControlWidth(_buttons[1]);
                                _calculatedWidth += 18;  //below->left/right padding->5+5, left/right border width->1+1, missing radio button width->8+3
                                _calculatedWidth += (_buttons[1].Content as TextBlock).ActualWidth;
                            }
                            else
                            {
                                // With the border thickness 1 and padding 5 set in the constructor
                                // and a zero margin this gives 0+1+5+5+1+0 = 12, then the button
                                // width, 18, and only the wider text, since stacked buttons share
                                // one column.
                                _calculatedWidth = _border.Margin.Left + _border.BorderThickness.Left + _border.Padding.Left +
                                                  _border.Padding.Right + _border.BorderThickness.Right + _border.Margin.Right;
                                _calculatedWidth += ControlWidth(_buttons[0]);
                                _calculatedWidth += 18;  //radio button width 8 + space between radio buttons 10
                                _calculatedWidth += Math.Max((_buttons[0].Content as TextBlock).ActualWidth, (_buttons[1].Content as TextBlock).ActualWidth);
                            }
                            break;
                        case TrueFalseGroupType.SingleSelect:
                        case TrueFalseGroupType.MultipleSelect:
                            _calculatedWidth = ControlWidth(_buttons[0]);
                            _calculatedWidth += 18;  //radio button width 4 + space between button and text
                            var tb = (TextBlock)_buttons[0].Content;
                            // Wrapping is switched off while the text width is read, then restored
                            // so the displayed prompt still wraps.
                            tb.TextWrapping = TextWrapping.NoWrap;
                            // Half the quixel factor is added as slack after the text.
                            _calculatedWidth += tb.ActualWidth + (QuixelFactor / 2);
                            tb.TextWrapping = TextWrapping.Wrap;
                            break;
                    }
                }
                return _calculatedWidth;
            }
        }

        protected override void SetControlAnswer()
        {
            // Set so the Checked and Unchecked handlers triggered by the assignments below do not
            // write back to BoolAnswer.
            _inUpdateControlAnswer = true;
            var b = _dialogItemNode.BoolAnswer;
            switch (Dialog.GroupType)
            {
                case TrueFalseGroupType.None:
                    // BoolAnswer is nullable: true checks Yes, false checks No, and null leaves
                    // both unchecked.
                    if (b != null)
                    {
                        _buttons[0].IsChecked = b;
                        _buttons[1].IsChecked = !b;
                    }
                    else
                        _buttons[0].IsChecked = _buttons[1].IsChecked = false;
                    break;

                case TrueFalseGroupType.SingleSelect:
                case TrueFalseGroupType.MultipleSelect:
                    // A null answer shows as unchecked.
                    if (b != null)
                        _buttons[0].IsChecked = b;
                    else
                        _buttons[0].IsChecked = false;
                    break;
            }
            // Cleared so later user clicks write to the node again.
            _inUpdateControlAnswer = false;
        }

        bool _inUpdateControlAnswer;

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
                    // Becoming read-only clears any local IsEnabled value on the buttons so they
                    // fall back to their inherited or styled state; leaving read-only only stores
                    // the flag.
                    if (value)
                    {
                        foreach (var button in _buttons)
                        {
                            button.ClearValue(IsEnabledProperty);
                        }
                    }
                    _isReadOnly = value;
                }
            }
        }

        void TrueFalseInputControl_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ShowBorderEnabled(_border, IsEnabled);
        }

        protected override void SetFocus(string optionName)
        {
            switch (Dialog.GroupType)
            {
                case TrueFalseGroupType.None:
                    // Only the exact string True focuses Yes; any other value, including null,
                    // focuses No.
                    _buttons[optionName == "True" ? 0 : 1].Focus();
                    break;
                case TrueFalseGroupType.SingleSelect:
                case TrueFalseGroupType.MultipleSelect:
                    // Grouped types have a single button, so the option name is ignored.
                    _buttons[0].Focus();
                    break;
            }
        }

        /// <summary>
        /// Nothing is left to save: the Checked and Unchecked handlers and the arrow-key handling
        /// write BoolAnswer as soon as the buttons change.
        /// </summary>
        protected override void SaveControlAnswer()
        {
        }

        protected override string FocusOptionName
        {
            get
            {
                switch (Dialog.GroupType)
                {
                    case TrueFalseGroupType.None:
                        // Reports True only when Yes holds focus, and False otherwise, even when
                        // neither button has focus; the result matches what SetFocus accepts.
                        if (!ReferenceEquals(_buttons[0], FocusManager.GetFocusedElement()))
                            return "False";
                        return "True";
                    default:
                        return string.Empty;
                }
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (Dialog.GroupType == TrueFalseGroupType.None)
            {
                // In the Yes/No layout every arrow key flips the answer and moves focus to the
                // other button, then SetControlAnswer makes the checks match.
                switch (e.Key)
                {
                    case Key.Left:
                    case Key.Up:
                    case Key.Right:
                    case Key.Down:
                        if (ReferenceEquals(_buttons[0], FocusManager.GetFocusedElement()))
                        {
                            _dialogItemNode.BoolAnswer = false;
                            SetFocus("False");
                        }
                        else if (ReferenceEquals(_buttons[1], FocusManager.GetFocusedElement()))
                        {
                            _dialogItemNode.BoolAnswer = true;
                            SetFocus("True");
                        }
                        SetControlAnswer();
                        // The key is marked handled even when neither button has focus and the
                        // answer is unchanged; base.OnKeyDown still runs below.
                        e.Handled = true;
                        break;
                }
            }
            base.OnKeyDown(e);
        }

        #endregion

        #region public methods

        public void SetAnswerAndFocus()
        {
            // The answer is set on the node first, then shown in the buttons, before focus moves.
            _dialogItemNode.BoolAnswer = true;
            SetControlAnswer();
            SetFocus(null);
        }

        #endregion

        #region private methods

        private void button1_Checked(object sender, RoutedEventArgs e)
        {
            // Ignored while SetControlAnswer changes the buttons; otherwise checking Yes or the
            // single grouped button stores true.
            if (!_inUpdateControlAnswer)
                _dialogItemNode.BoolAnswer = true;
        }

        private void button1_Unchecked(object sender, RoutedEventArgs e)
        {
            // Only the MultipleSelect check box subscribes this, storing false when it is cleared.
            if (!_inUpdateControlAnswer)
                _dialogItemNode.BoolAnswer = false;
        }

        private void button2_Checked(object sender, RoutedEventArgs e)
        {
            // Checking No stores false.
            if (!_inUpdateControlAnswer)
                _dialogItemNode.BoolAnswer = false;
        }

        #endregion

        #region private members

        private static ITextMetrics s_textMetrics = new TextBlockMetrics("DialogTextStyle");
        private double _calculatedWidth;
        /// <summary>
        /// Index 0 is Yes or the single grouped button; index 1 exists only in the Yes/No layout.
        /// </summary>
        private List<ToggleButton> _buttons = new List<ToggleButton>();
        private Border _border;

        #endregion
    }
}
