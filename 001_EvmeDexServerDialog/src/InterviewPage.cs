using System.Windows.Controls;

namespace EvmeDex.Server.Dialog
{
    /// <summary>
    /// The root visual: hosts the engine's current interview, the root interview, which has no script link and
    /// no computation variable. It is pushed on the interview stack first, so pop-ups count from depth 2.
    /// </summary>
    public class InterviewPage : UserControl, IInterview
    {
        private DialogControl _dialogControl;

        public InterviewPage(Engine.Engine engine)
        {
            _dialogControl = new DialogControl(engine.CurrentInterview);
            InterviewStack.PushInterview(this);
            _dialogControl.ApplyCustomNavigationbarButtonDefinitions(CustomNavigationbar.ButtonDefinitions);
            Content = _dialogControl;
        }

        #region public methods

        public string ScriptLinkDialogElementName
        {
            get { return null; }
        }

        public string ComputationVariableName
        {
            get { return null; }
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
