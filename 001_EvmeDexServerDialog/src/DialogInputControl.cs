using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog
{
    /// <summary>
    /// Encapsulates a dialog item (a child dialog link, in RTF dialogs).
    /// </summary>
    internal class DialogInputControl : InputControl
    {
        private ChildDialogControl _childDialogControl;
        private bool _inUpdateControlAnswer;

        /// <summary>
        /// Initializes a new instance of the <see cref="DialogInputControl"/> class.
        /// </summary>
        /// <param name="dialogItemNode">The DialogItemNode that owns the DialogInputControl.</param>
        public DialogInputControl(DialogItemNode dialogItemNode) : base(dialogItemNode)
        {
            // Create child dialog controls.
            _childDialogControl = new ChildDialogControl();
            _childDialogControl.NavigateToChild += new EventHandler<RoutedEventArgs>(_childDialogControl_NavigateToChild);
            // True/False, multiple choice logic.
            if (this.Dialog.GroupType != TrueFalseGroupType.None)
            {
                // Check and choice handlers are attached only for grouped options; for a plain
                // link, check changes never reach the node.
                _childDialogControl.GroupType = this.Dialog.GroupType;
                _childDialogControl.Checked += new EventHandler<RoutedEventArgs>(_childDialogControl_Checked);
                _childDialogControl.Unchecked += new EventHandler<RoutedEventArgs>(_childDialogControl_Unchecked);
            }
            // For Silverlight we need to watch for changes in the IsEnabled property of ChildDialogControl.
            this.IsEnabledChanged += new DependencyPropertyChangedEventHandler(DialogInputControl_IsEnabledChanged);

            ControlGrid.Children.Add(_childDialogControl);
        }

        /// <summary>
        /// Updates the state of the input control.
        /// </summary>
        public override void Update(bool forceUpdate)
        {
            base.Update(forceUpdate);
            // Each part is refreshed only when forced or when the node's update flags mark it as
            // changed.
            if (forceUpdate || (_dialogItemNode.UpdateFlags & DialogUpdateFlags.AnsweredStatus) == DialogUpdateFlags.AnsweredStatus)
            {
                _childDialogControl.AnsweredStatus = _dialogItemNode.AnsweredStatus;
            }

            if (forceUpdate || (_dialogItemNode.UpdateFlags & DialogUpdateFlags.Prompt) == DialogUpdateFlags.Prompt)
            {
                PromptParserSource ps = new PromptParserSource(_dialogItemNode);
                // The prompt is rendered inside the child control, because DisplayPrompt is false
                // for this control.
                DialogControl.DotCodeParser.Parse(ps, new TextBlockFormatter(_childDialogControl.PromptText, _childDialogControl.PromptText.FontSize,
                    ps.TextColor, ps.Required), false);
            }
        }

        // For DialogInputControl, display the prompt only in the child dialog control.
        protected override bool DisplayPrompt
        {
            get
            {
                return false;
            }
        }

        // For child dialogs we make the control as wide as possible.
        protected override FieldWidth FieldWidth
        {
            get
            {
                return FieldWidth.Full;
            }
        }

        // We don't want the calculated width to be used, so we just return 0.
        protected override double QuixelFactor
        {
            get
            {
                return 0;
            }
        }

        // The calculated width is just 0, since it's not used for child dialogs.
        protected override double CalculatedWidth
        {
            get
            {
                return 0;
            }
        }

        // The Clear Answer button should only be displayed on True/False child dialogs.
        protected override bool DisplayClearAnswer
        {
            get
            {
                // Clear Answer appears only for grouped options, and only when the base class
                // would show it.
                return (base.DisplayClearAnswer && _childDialogControl.GroupType != TrueFalseGroupType.None);
            }
        }

        // Since the Resource button is already shown on the DialogInputControl, there's no reason to make it
        // appear again for the ChildDialogControl.
        protected override bool DisplayResource
        {
            get
            {
                return false;
            }
        }

        #region Private events.

        /// <summary>
        /// Handles the navigate to child event.
        /// </summary>
        private void _childDialogControl_NavigateToChild(object sender, RoutedEventArgs e)
        {
            if (this.Dialog.GroupType != TrueFalseGroupType.None)
            {
                // For a check or choice option, following the link also selects the option: the
                // answer becomes true and the check box is synced before navigating.
                _dialogItemNode.BoolAnswer = true;
                SetControlAnswer();
            }

            // Navigate to the child dialog.
            InterviewNode node = _dialogItemNode.Parent.Children[(_dialogItemNode.DialogItem as EvmeDex.Server.Engine.Dialog).Name, DialogItemNode.Parent.TemplateOfOrigin];
            if (node != null)
            {
                node.NavigateTo(true, "", (bool proceed, string message) =>
                {
                    // When navigation is refused, the message returned by NavigateTo is shown as
                    // an alert.
                    if (!proceed)
                        Engine.Engine.Alert(message);
                });
            }
        }

        /// <summary>
        /// Handles the Checked event.
        /// </summary>
        private void _childDialogControl_Checked(object sender, RoutedEventArgs e)
        {
            if (!_inUpdateControlAnswer)
            {
                _dialogItemNode.BoolAnswer = _childDialogControl.IsChecked;
            }
        }

        /// <summary>
        /// Handles the Unchecked event.
        /// </summary>
        private void _childDialogControl_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!_inUpdateControlAnswer)
            {
                _dialogItemNode.BoolAnswer = _childDialogControl.IsChecked;
            }
        }

        /// <summary>
        /// Handles the Silverlight-specific IsEnabledChanged event from the enclosing control.
        /// </summary>
        private void DialogInputControl_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Copies the enabled state onto the child control, so the IsEnabled changes made in
            // UpdateState also reach the link.
            _childDialogControl.IsEnabled = this.IsEnabled;
        }

        #endregion Private events.

        /// <summary>
        /// Sets the control's answer.
        /// </summary>
        protected override void SetControlAnswer()
        {
            // Used for True/False or multiple choice child dialogs.
            if (this.Dialog.GroupType != TrueFalseGroupType.None)
            {
                // The flag makes the Checked and Unchecked handlers ignore the change raised by
                // setting IsChecked here, so loading the stored answer into the control is not
                // written back to the node as a new answer.
                _inUpdateControlAnswer = true;
                // A null BoolAnswer, meaning no answer yet, shows as unchecked.
                _childDialogControl.IsChecked = _dialogItemNode.BoolAnswer ?? false;
                _inUpdateControlAnswer = false;
            }
        }

        /// <summary>
        /// Sets focus to the control.
        /// </summary>
        protected override void SetFocus(string optionName)
        {
            _childDialogControl.SetFocus(optionName);
        }

        /// <summary>
        /// Used by Save Answers Only to save the input control's value to _dialogItemNode.
        /// </summary>
        protected override void SaveControlAnswer() { }
        private void UpdateState(bool stateValue)
        {
            if (this.Dialog.GroupType != TrueFalseGroupType.None)
            {
                if (stateValue)
                {
                    // While set by script or read-only, the whole control stays enabled only if
                    // the option is checked, with a null IsChecked counting as unchecked; the link
                    // button is disabled either way.
                    this.IsEnabled = _childDialogControl.IsChecked ?? false;
                    _childDialogControl.IsButtonEnabled = false;
                }
                else
                {
                    this.IsEnabled = true;
                    _childDialogControl.IsButtonEnabled = true;
                }
            }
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
                    // UpdateState runs before the field is stored, and only when the value
                    // actually changes.
                    UpdateState(value);
                   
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
                    UpdateState(value);
                    
                    _isReadOnly = value;
                }
            }
        }
    }
}
