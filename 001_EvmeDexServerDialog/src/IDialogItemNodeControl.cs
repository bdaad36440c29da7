using EvmeDex.Server.Engine;


namespace EvmeDex.Server.Dialog
{
	/// <summary>
	/// Represents a control that interacts with a dialog item interview node on a page.
	/// </summary>
	internal interface IDialogItemNodeControl : INodeControl
	{
		/// <summary>
		/// Gets the dialog item node.
		/// </summary>
		DialogItemNode DialogItemNode { get; }
	}
}
