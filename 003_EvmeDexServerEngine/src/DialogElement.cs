using System;

namespace EvmeDex.Server.Engine {
	/// <summary>
	/// Base class for dialog objects that can be placed within dialogs.
	/// </summary>
	public abstract class DialogElement : Component, IDialogItem {

		public DialogElement(string name, TextEvaluator titleEvaluator)
			: base(name, titleEvaluator) {
		}

		#region IDialogItem Members

		/// <summary>
		/// Elements always report no parent, and any value assigned is dropped.
		/// </summary>
		public Dialog Parent {
			get {
				return null;
			}

			set {
			}
		}

		/// <summary>
		/// Each subclass returns its own kind.
		/// </summary>
		public abstract DialogItemType Type {
			get;
		}

		#endregion

	}

}
