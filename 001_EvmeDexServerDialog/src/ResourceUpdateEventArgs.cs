using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using EvmeDex.Server.Engine;
 
namespace EvmeDex.Server.Dialog {
	/// <summary>
	/// Defines an event that occurs when a resource in an Answers is changed by JavaScript or answers
	/// are set and the value is a resource. The event is fired when the updates are committed to the dialog. i.e. the     
	/// dialog's <see cref="DialogControl.CommitChanges"/> method is called.
	/// </summary>
	public class ResourceUpdateEventArgs : EventArgs {
		#region Declarations
		private DialogItemNode	_dialogItemNode;
		private string			_optionName;
		#endregion

		#region Constructor
		internal ResourceUpdateEventArgs(DialogItemNode dialogItemNode, string optionName) {
			_dialogItemNode	= dialogItemNode;
			_optionName		= optionName;
		}
		#endregion

		#region Properties
		internal DialogItemNode DialogItemNode	{ get { return _dialogItemNode; } }
		internal string OptionName				{ get { return _optionName; } }
		#endregion

		#region Operators and Overrides
		/// <summary>
		/// Two instances are equal when they name the same node object and the same option name, so
		/// duplicate updates for one resource can be recognised.
		/// </summary>
		public override bool Equals(object obj) {
			ResourceUpdateEventArgs eventArgs = obj as ResourceUpdateEventArgs;
			return (eventArgs == null) ? false : Equals(eventArgs);
		}
		
		/// <summary>
		/// The hash combines the node object's identity and the option name, so instances that
		/// compare equal hash the same and hashed collections merge them.
		/// </summary>
		public override int GetHashCode() {
			int hash = RuntimeHelpers.GetHashCode(_dialogItemNode);
			return hash ^ ((_optionName == null) ? 0 : _optionName.GetHashCode());
		}
		#endregion

		#region Private Methods
		private bool Equals(ResourceUpdateEventArgs eventArgs) {
			return object.ReferenceEquals(eventArgs.DialogItemNode, _dialogItemNode) && eventArgs.OptionName == _optionName;
		}
		#endregion
	}
}
