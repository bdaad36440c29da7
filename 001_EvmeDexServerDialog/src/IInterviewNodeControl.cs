using EvmeDex.Server.Engine;


namespace EvmeDex.Server.Dialog
{
	/// <summary>
	/// Represents a control that interacts with a dialog interview node on a page.
	/// </summary>
	internal interface IInterviewNodeControl : INodeControl
	{
		/// <summary>
		/// Gets the dialog node.
		/// </summary>
		InterviewNode InterviewNode { get; }
	}
}
