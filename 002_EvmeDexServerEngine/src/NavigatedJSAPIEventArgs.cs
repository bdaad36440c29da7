using System;

namespace EvmeDex.Server.Engine
{
    /// <summary>
    /// Provides data for the NavigatedJSAPI notification.
    /// </summary>
    public class NavigatedJSAPIEventArgs : EventArgs
    {
        /// <summary>
        /// Name of the variable of the current outline node, or an empty string.
        /// </summary>
        public string VariableName
        {
            get;
            private set;
        }

        /// <summary>
        /// Initializes a new instance of the NavigatedJSAPIEventArgs class.
        /// </summary>
        /// <param name="variableName">Name of the variable of the current outline node.</param>
        public NavigatedJSAPIEventArgs(string variableName)
        {
            this.VariableName = variableName;
        }
    }
}
