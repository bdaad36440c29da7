using System;

namespace EvmeDex.Server.Engine
{
	/// <summary>
	/// Specifies various values that describe the state of a variable.
	/// </summary>
	[Flags]
	public enum VariableInfoFlags
	{
		None = 0,
		
		// NOTE: These first three correspond to the first three IndexedVariableFlags
		// defined for the community compiler.  Hide, Gray, and Required logically also
		// match.  Don't change these without adjusting the autolink data mgr's code
		// that lets us know if a variable will be affected by a user's changing its
		// hide/gray/required state.

		InterviewTrigger = 0x0001,
		AddedToInterview = 0x0002,
		WasSet = 0x0004,

		/// <summary>
		/// Value 0x0008 is left unused.
		/// </summary>
		DialogTrigger = 0x0010,

		Marked = 0x0020,		// Interview subclasses only; used to cut down on duplicates while building lists
		AddedToParent = 0x0040,		// Interview subclasses only; used to cut down on duplicates while building lists

		/// <summary>
		/// ~0 sets every bit.
		/// </summary>
		All = ~0,
	}
}
