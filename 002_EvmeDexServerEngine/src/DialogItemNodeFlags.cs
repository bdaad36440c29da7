namespace EvmeDex.Server.Engine
{
	using System;

	/// <summary>
	/// Specifies the display state of a reactive item within the hierarchy associated with an interview node.
	/// </summary>
	[Flags]
	public enum DialogItemNodeFlags
	{
		/// <summary>
		/// Flags combine; for example Hidden | Required gives 0x0005.
		/// </summary>
		None = 0,					// Mask stripped of objects
		Hidden = 0x0001,			// Object is hidden
		Gray = 0x0002,				// Object is gray
		Required = 0x0004,			// Object is required
		/// <summary>
		/// Marks that a script, not the user, set the hidden, gray or required state.
		/// </summary>
		SetByDialogScript = 0x0008, // The hide, gray, or requiredness is being set by dialog script
		GrayOrHideSetByScript = 0x0010, 
		OmittedFromAnswerSource = 0x0020,
		ConcealedOnAnswerSource = 0x0040,
		/// <summary>
		/// Bits are distinct powers of two, so a new flag must take the next unused bit, 0x0100.
		/// </summary>
		HasError = 0x0080,          // There is a validation error associated with this node.
	}
}
