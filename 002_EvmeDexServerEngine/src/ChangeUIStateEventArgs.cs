using System;

namespace EvmeDex.Server.Engine
{
    /// <summary>
    /// Provides data for a <see cref="InterviewBase.ChangeUIStateNotification"/> event.
    /// </summary>
    public class ChangeUIStateEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the current state of the interview.
        /// </summary>
        public UIState State
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the message associated with the event. (Only used when the new state is ExceptionThrown.)
        /// </summary>
        public string Message
        {
            // Stored exactly as passed to the constructor, which does not check it against the
            // state, so it may be null.
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the ChangeUIStateEventArgs class with the specified state and optional message.
        /// </summary>
        /// <param name="state">An UIState value indicating the new state the interview is in.</param>
        /// <param name="message">Optional message string when the state is UIState.ExceptionThrown.</param>
        public ChangeUIStateEventArgs(UIState state, string message)
        {
            // Both values are set only here, so every handler of the event sees the same state and
            // message.
            this.State = state;
            this.Message = message;
        }
    }
}
