using EvmeDex.Server.Engine;
using System;

namespace EvmeDex.Server.Dialog {
	/// <summary>
	/// Indicates the direction in which the dialog control focus is leaving the control.
	/// </summary>
	public class FocusLeavingEventArgs : System.EventArgs {
		/// <summary>
		/// Captures the direction once; the setter is private, so handlers can read it but never
		/// change it.
		/// </summary>
		public FocusLeavingEventArgs(FocusDirection focusDirection) {
			FocusDirection = focusDirection;
		}

		/// <summary>
		/// Gets the direction in which the dialog control focus is leaving the control.
		/// </summary>
		public FocusDirection FocusDirection {
			get;
			private set;
		}
	}
}
