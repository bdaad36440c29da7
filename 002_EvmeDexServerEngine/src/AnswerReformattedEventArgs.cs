/*
 * Event data that carries one already-formatted answer string, given at construction and read-only
 * afterwards.
 */
using System;

namespace EvmeDex.Server.Engine {
    public class AnswerReformattedEventArgs : EventArgs {
        private string _answer;

        public AnswerReformattedEventArgs(string formattedAnswer) {
            _answer = formattedAnswer;
        }

        public string FormattedAnswer {
            get { return _answer; }
        }
    }
}
