namespace EvmeDex.Server.Engine
{
	

	/// <summary>
	/// The operation to perform on subsequent call to FocusNext().
	/// </summary>
	public enum FocusOperation
	{
		/// <summary>
		/// The three operations differ only in whether focus moves; ReassertOnly never changes the
		/// state.
		/// </summary>
		ReassertOnly,       // Inspect focus state as it is (to determine what to reassert).  This doesn't change the focus state.
		AdvanceIfNecessary, // If focus has been reasserted previously, advance focus to next/previous item.  If not, reassert focus.
		Advance             // Advance focus to next/previous item.
	}
}
