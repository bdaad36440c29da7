using System;

namespace EvmeDex.Server.Engine
{
	/// <summary>
	/// Provides data for <see cref="InterviewBase.TryingToMoveFocusNotification"/> events.
	/// </summary>
	public class MoveFocusEventArgs : EventArgs
	{
		/// <summary>
		/// Gets the item node whose focus is attempting to be moved.
		/// </summary>
		public DialogItemNode ItemNode
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the name of the option into which focus is being moved.
		/// </summary>
		public string OptionName
		{
			// Stored as passed, and the constructor describes it as the option being left; it may
			// be null when no option applies.
			get;
			private set;
		}

		/// <summary>
		/// Returns how the user is attempting to move focus.
		/// </summary>
		public FocusDirection Direction
		{
			get;
			private set;
		}

		/// <summary>
		/// Initializes a new instance of the MoveFocusEventArgs class with the specified move focus information.
		/// </summary>
		/// <param name="node">The item being moved off of.</param>
		/// <param name="optionName">The option being moved off of, if applicable.</param>
		/// <param name="direction">The direction in which to move the focus.</param>
		public MoveFocusEventArgs(DialogItemNode node, string optionName, FocusDirection direction)
		{
			// All three values are fixed here; handlers can read the node, option and direction
			// but not change them.
			this.ItemNode = node;
			this.OptionName = optionName;
			this.Direction = direction;
		}
	}
}
