using System;

namespace EvmeDex.Server.Engine
{
	/// <summary>
	/// Provides data for <see cref="InterviewBase.LossOfRowFocusNotification"/> and <see cref="InterviewBase.EnterRowNotification"/> event handlers.
	/// </summary>
	public class RowFocusEventArgs : EventArgs
	{
		/// <summary>
		/// Gets the node that the focus is leaving or entering.
		/// </summary>
		public IterationNode Node
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the rowFocusActionType indicating the type of new row that will be entered.
		/// </summary>
		public RowFocusAction Action
		{
			get;
			private set;
		}

		/// <summary>
		/// Initializes a new instance of the RowFocusEventArgs class using the node and action of the focus.
		/// </summary>
		/// <param name="node">The iteration node whose focus state is changing.</param>
		/// <param name="action">The type of row focus action.</param>
		public RowFocusEventArgs(IterationNode node, RowFocusAction action)
		{
			// Node and action are fixed here; the same arguments serve both losing focus on a row
			// and entering one.
			this.Node = node;
			this.Action = action;
		}
	}
}
