namespace EvmeDex.Server.Engine
{
    /// <summary>
    /// Specifies the result of an IInterviewEngine.SetAnswer operation.
    /// </summary>
    public enum SetAnswerResult
    {
        /// <summary>
        /// Only AnswerWasSet means the value was stored.
        /// </summary>
        AnswerWasSet,   // Answer was successfully set.
        InvalidAnswer,  // Answer is invalid.
        OutOfRange,     // Answer is out of range (not wanted).
    }
}
