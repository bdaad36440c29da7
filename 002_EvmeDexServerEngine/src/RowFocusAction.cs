namespace EvmeDex.Server.Engine
{
	/// <summary>
	/// Specifies the user action performed at the time of the focus notification.
	/// </summary>
	public enum RowFocusAction
	{
		/// <summary>
		/// GotFocus fires after the move; LostFocus fires before it.
		/// </summary>
		GotFocus,		// Indicates that the focus already has moved to the new row
		LostFocus		// Indicates that the focus is leaving the current row and is about to move to the new row
	}
}
