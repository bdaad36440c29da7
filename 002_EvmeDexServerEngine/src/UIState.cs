namespace EvmeDex.Server.Engine
{
	/// <summary>
	/// Specifies the state of a UI.
	/// </summary>
	public enum UIState
	{
        // Uninitialized State - started up but interview isn't set
        Uninitialized = 0,
        // Ready State - ready to use
        Ready = 1,
        // Busy State - working on something or waiting for an async operation so do not interrupt
        Busy = 2,
        // Error State - an error occurred on the last call
        Error = -1,
	}
}
