/*
 * Shows an Interview inside a ChildWindow by hosting a DialogControl and exposing it through
 * IInterview. The constructor registers the window with InterviewStack and hands the control the
 * custom navigation button definitions. Closing runs through DialogControl.Close. When the control
 * raises Closed, the window pops InterviewStack and sets DialogResult, which closes the window
 * itself.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Dialog
{
    public partial class PopupInterviewWindow : ChildWindow, IInterview
    {
        private Interview _interview;
        private string _scriptLinkDialogElementName;
        private string _computationVariableName;
        private DialogControl _dialogControl;
        /// <summary>
        /// Set only while DialogResult closes the window, so the resulting Closing event does not
        /// call CloseInterview a second time.
        /// </summary>
        private bool _closing;

        public PopupInterviewWindow(Interview interview, string scriptLinkDialogElementName, string computationVariableName)
        {
            InitializeComponent();
            Closing += PopupInterviewWindow_Closing;

            _interview = interview;
            _scriptLinkDialogElementName = scriptLinkDialogElementName;
            _computationVariableName = computationVariableName;
            _dialogControl = new DialogControl(_interview);
            _dialogControl.FocusLeaving += _dialogControl_FocusLeaving;
            _dialogControl.Closed += _dialogControl_Closed;
            InterviewStack.PushInterview(this);
            _dialogControl.ApplyCustomNavigationbarButtonDefinitions(CustomNavigationbar.ButtonDefinitions);
            LayoutRoot.Children.Add(_dialogControl);
        }

        private void _dialogControl_FocusLeaving(object sender, FocusLeavingEventArgs e)
        {
            // Wraps keyboard focus: leaving forward returns to the first control and leaving
            // backward to the last, keeping focus inside the popup.
            if (e.FocusDirection == FocusDirection.Forward)
                _dialogControl.SetFocusToFirstControl();
            else
                _dialogControl.SetFocusToLastControl();
        }

        private void PopupInterviewWindow_Closing(object sender, CancelEventArgs e)
        {
            // A close that did not start from the control's Closed event asks the control to close
            // first.
            if (!_closing)
                CloseInterview();
        }

        private void _dialogControl_Closed(object sender, EventArgs e)
        {
            // Undoes the PushInterview made in the constructor before the window closes.
            InterviewStack.PopInterview();
            _closing = true;
            // Setting DialogResult closes the ChildWindow and raises Closing, which _closing makes
            // the handler skip.
            DialogResult = true;
            _closing = false;
        }

        #region public methods

        public string ScriptLinkDialogElementName
        {
            get { return _scriptLinkDialogElementName; }
        }

        public string ComputationVariableName
        {
            get { return _computationVariableName; }
        }

        public DialogControl DialogControl
        {
            get { return _dialogControl; }
        }

        public void CloseInterview()
        {
            _dialogControl.Close();
        }

        #endregion
    }
}
