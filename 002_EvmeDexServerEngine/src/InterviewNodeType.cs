namespace EvmeDex.Server.Engine
{
	/// <summary>
	/// Specifies the type of an InterviewNode.
	/// </summary>
	public enum InterviewNodeType
	{
		/// <summary>
		/// Navigation climbs until it reaches a node of type Root.
		/// </summary>
		Root,			// The node type of the interview's root node.
		Dialog,			// The node type of the interview's root's children
		DefaultDialog,	// The node type of a dialog that will only be used if not defined in template
		/// <summary>
		/// A repeat's children are all Iteration nodes.
		/// </summary>
		Repeat,         // The node type of an iterator container for a repeat
		Iteration,		// The node type of the objects contained in a Repeat.Children[]
	}
}
