namespace EvmeDex.Server.Engine
{
	/// <summary>
	/// Specifies the direction in which to move the focus (forward or reverse).
	/// <seealso cref="Interview.MoveFocus"/>
	/// </summary>
	public enum FocusDirection
	{
		/// <summary>
		/// Picks the direction of focus moves.
		/// </summary>
		Forward,	// Focus advances forward through the interview
		Reverse		// Focus advances backward through the interview
	}
}
