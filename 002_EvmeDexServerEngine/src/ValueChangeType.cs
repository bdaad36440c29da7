namespace EvmeDex.Server.Engine
{
	/// <summary>
	/// Specifies the type of change to a variable.
	/// </summary>
	public enum ValueChangeType
	{
		/// <summary>
		/// BecameAnswered and BecameUnanswered are more specific than Changed.
		/// </summary>
		None,			// No change
		Changed,		// A new value was set
		BecameAnswered,	// The variable went from unanswered to answered
		BecameUnanswered,	// The variable was cleared
		/// <summary>
		/// Covers entries that move when a repeat is reordered, whether or not the value is set.
		/// </summary>
		IndexShift			// The value may or may not be set, but only the index changed
	}
}
