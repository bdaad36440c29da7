/*
 * Base for named components: equality and hashing go by Name alone, so instances of different
 * subclasses with the same name compare equal. The title text is computed on demand by an optional
 * evaluator and is empty when there is none.
 */
using System;

namespace EvmeDex.Server.Engine {
	public abstract class Component : IEquatable<Component> {

		#region Constructor

		public Component(string name, TextEvaluator titleEvaluator) {
			_name = name;
			_titleEvaluator = titleEvaluator;
		}

		#endregion

		#region Public Methods

		public override bool Equals(object obj) {
			return Equals(obj as Component);
		}

		public bool Equals(Component component) {
			// Reference identity short-circuits the name comparison, and a null argument yields
			// false.
			return component != null && (object.ReferenceEquals(this, component) || IsEqualTo(component));
		}

		public override int GetHashCode() {
			return _name.GetHashCode();
		}

		public string EvaluateTitle() {
			return _titleEvaluator == null ? string.Empty : _titleEvaluator.EvaluateText();
		}

		#endregion

		#region Private Methods

		private bool IsEqualTo(Component component) {
			return _name == component.Name;
		}

		#endregion

		#region Properties

		public string Name {
			get {
				return _name;
			}
		}

		#endregion

		#region Data Members

		private string _name;
		private TextEvaluator _titleEvaluator;

		#endregion

	}
}
