namespace EvmeDex.Server.Engine
{
	using System;

	/// <summary>
	/// Specifies various values that describe the state of a variable and how it is used in a
	/// template.
	/// </summary>
	[Flags]
	public enum IndexedVariableInfoFlags
	{
		/// <summary>
		/// Interview shares the value 0 with None, so testing for it with a bitwise AND is always
		/// false.
		/// </summary>
		None = 0,
		Interview = 0,
		Used = 1,
		/// <summary>
		/// ~0 sets every bit.
		/// </summary>
		All = ~0,
	}
}
