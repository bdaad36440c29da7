using System;
using System.Windows.Input;
using EvmeDex.Server.Engine;


namespace EvmeDex.Server.Dialog
{
	/// <summary>
	/// Represents a control that interacts with an interview node on a page.
	/// </summary>
	internal interface INodeControl : IDisposable
	{
		/// <summary>
		/// Updates the RTF encapsulated in the node according to the state of the answers computation.
		/// </summary>
		void Update(bool forceUpdate);

		/// <summary>
		/// Occurs when one of the navigation keys is pressed.
		/// </summary>
		event EventHandler<KeyEventArgs> NavigationKeyPress;

		/// <summary>
		/// Raised when a resource used by the node changes.
		/// </summary>
		event EventHandler<ResourceUpdateEventArgs> ResourceUpdate;
	}
}
