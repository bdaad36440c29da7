using System;

namespace EvmeDex.Server.Engine
{
    /// <summary>
    /// Provides data for the InterviewComplete notification.
    /// </summary>
    public class InterviewCompleteEventArgs : EventArgs
    {
        /// <summary>
        /// Set by a subscriber to keep the interview from finishing.
        /// </summary>
        public bool Cancel
        {
            get;
            set;
        }
    }
}
