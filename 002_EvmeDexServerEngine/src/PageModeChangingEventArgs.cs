using System;

namespace EvmeDex.Server.Engine
{
    /// <summary>
    /// Provides data for the TryingToChangePageMode notification event.
    /// </summary>
    public class PageModeChangingEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the PageMode the interview is trying to change to.
        /// </summary>
        public PageMode Mode
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the PageModeChangingEventArgs class based on PageMode.
        /// </summary>
        /// <param name="mode">The PageMode that the interview is trying to change to.</param>
        public PageModeChangingEventArgs(PageMode mode)
        {
            // The target mode is fixed here, and these arguments offer no way to cancel or replace
            // it.
            this.Mode = mode;
        }
    }
}
