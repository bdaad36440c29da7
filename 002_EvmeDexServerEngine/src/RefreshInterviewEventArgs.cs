using System;

namespace EvmeDex.Server.Engine
{
    /// <summary>
    /// Provides data for a RefreshInterviewNotification event handler.
    /// </summary>
    public class RefreshInterviewEventArgs : EventArgs
    {
        /// <summary>
        /// The flag(s) indicating what is being refreshed.
        /// </summary>
        public DialogUpdateFlags UpdateFlags
        {
            // Unlike the time properties, UpdateFlags and CurrentNodeChanged have public setters,
            // so a handler can change them after construction.
            get;
            set;
        }

        /// <summary>
        /// Indicates whether the current node has changed
        /// </summary>
        public bool CurrentNodeChanged
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the time required to fully update the interview interface.
        /// </summary>
        public int FullUpdateTime
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the time required to update the dialog panel.
        /// </summary>
        public int DialogUpdateTime
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the time required to update the interview usage panel.
        /// </summary>
        public int UsageUpdateTime
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the time required to update the interview status information e.g. toolbar and breadcrumbs.
        /// </summary>
        public int StatusUpdateTime
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the RefreshInterviewEventArgs class with the specified update flags and times.
        /// </summary>
        public RefreshInterviewEventArgs(DialogUpdateFlags updateFlags, bool currentNodeChanged, int tickCountFullUpdate, int tickCountDialogUpdate, int tickCountUsageUpdate, int tickCountStatusUpdate)
        {
            UpdateFlags = updateFlags;
            CurrentNodeChanged = currentNodeChanged;
            // Each time is stored as passed, in the tick units the caller measured; no conversion
            // or range check is made.
            FullUpdateTime = tickCountFullUpdate;
            DialogUpdateTime = tickCountDialogUpdate;
            UsageUpdateTime = tickCountUsageUpdate;
            StatusUpdateTime = tickCountStatusUpdate;
        }
    }
}
