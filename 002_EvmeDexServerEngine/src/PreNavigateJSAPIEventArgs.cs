using System;

namespace EvmeDex.Server.Engine
{
    /// <summary>
    /// Provides data for the PreNavigateJSAPI notification. The subscriber sets Cancel/CancelMessage
    /// if it wants to and then calls Continue, which lets the navigation go on (or not).
    /// </summary>
    public class PreNavigateJSAPIEventArgs : EventArgs
    {
        private Action<PreNavigateJSAPIEventArgs> _callback;

        /// <summary>
        /// Initializes a new instance of the PreNavigateJSAPIEventArgs class.
        /// </summary>
        /// <param name="dialogName">The navigation command or name of the dialog being left.</param>
        /// <param name="targetName">The target of the navigation.</param>
        /// <param name="callback">Called by Continue with these arguments.</param>
        public PreNavigateJSAPIEventArgs(string dialogName, string targetName, Action<PreNavigateJSAPIEventArgs> callback)
        {
            this.DialogName = dialogName;
            this.TargetName = targetName;
            _callback = callback;
        }

        /// <summary>
        /// The navigation command or name of the dialog being left.
        /// </summary>
        public string DialogName
        {
            get;
            private set;
        }

        /// <summary>
        /// The target of the navigation.
        /// </summary>
        public string TargetName
        {
            get;
            private set;
        }

        /// <summary>
        /// Set by the subscriber to stop the navigation.
        /// </summary>
        public bool Cancel
        {
            get;
            set;
        }

        /// <summary>
        /// Message passed back with the decision.
        /// </summary>
        public string CancelMessage
        {
            get;
            set;
        }

        /// <summary>
        /// Hands the subscriber's decision back to the engine.
        /// </summary>
        public void Continue()
        {
            if (_callback != null)
                _callback(this);
        }
    }
}
