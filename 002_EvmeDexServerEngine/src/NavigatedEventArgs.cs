using System;

namespace EvmeDex.Server.Engine
{
    /// <summary>
    /// Provides data for the Navigated notification.
    /// </summary>
    public class NavigatedEventArgs : EventArgs
    {
        /// <summary>
        /// Indicates whether the last navigation resulted in focus moving to a new answer.
        /// </summary>
        public bool MoveFocus
        {
            // Set only by the constructor; handlers can read these flags but cannot change them.
            get;
            private set;
        }

        /// <summary>
        /// Indicates whether the last navigation resulted in scrolling to a new answer.
        /// </summary>
        public bool PerformScroll
        {
            get;
            private set;
        }
        /// <summary>
        /// Initializes a new instance of the NavigatedEventArgs class based on the MoveFocus and PerformScroll flags.
        /// </summary>
        /// <param name="moveFocus">Indicates whether the last navigation resulted in focus moving to a new answer.</param>
        /// <param name="performScroll">Indicates whether the last navigation resulted in scrolling to a new answer.</param>
        public NavigatedEventArgs(bool moveFocus, bool performScroll)
        {
            // Neither flag depends on the other, so all four combinations are valid input.
            this.MoveFocus = moveFocus;
            this.PerformScroll = performScroll;
        }
    }
}
