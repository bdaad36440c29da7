/*
 * Event data for a change in error state, built from one message that also decides whether an
 * error is present.
 */
using System;

namespace EvmeDex.Server.Engine {
    public class ChangeErrorStateEventArgs : EventArgs {
        private bool _error;
        private string _errorMessage;

        public ChangeErrorStateEventArgs(string errorMessage) {
            // A null or empty message means the error state is cleared, so IsError is false; any
            // other text makes it true.
            _error = !string.IsNullOrEmpty(errorMessage);
            _errorMessage = errorMessage;
        }

        public bool IsError {
            get { return _error; }
        }

        public string ErrorMessage {
            get { return _errorMessage; }
        }
    }
}
