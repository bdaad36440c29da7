namespace EvmeDex.Server.Engine
{
	/// <summary>
	/// Specifies whether or not something is answered.  Used with dialogs.
	/// </summary>
	public enum AnsweredStatus
	{
		/// <summary>
		/// The three states are ordered from none to all answered.
		/// </summary>
		Unanswered,				// All variables unanswered
		PartiallyAnswered,		// Some variables answered but not all
		Answered				// All variables answered
	}
}
