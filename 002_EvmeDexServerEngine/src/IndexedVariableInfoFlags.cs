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
		/// None has the value 0; Interview has its own bit, so it can be tested with a bitwise AND.
		/// </summary>
		None = 0,
		Interview = 2,
		Used = 1,
		/// <summary>
		/// ~0 sets every bit.
		/// </summary>
		All = ~0,
	}
}
