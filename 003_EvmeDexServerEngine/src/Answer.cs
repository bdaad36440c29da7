using System;
using System.Collections.Generic;
using System.Xml;

namespace EvmeDex.Server.Engine {
	/// <summary>
	/// One variable's answers over all repeat indices, kept as a tree with one level per repeat
	/// level. Changes are reported through the owning AnswerSet; an answer without an owner is a
	/// plain store and raises nothing.
	/// </summary>
	public class Answer {

		#region Nested Types

		/// <summary>
		/// The entry at one set of indices: its value (null when never set), its user-modifiable
		/// flag, and the entries one repeat level below it (null slots where nothing is stored).
		/// </summary>
		private class Node {
			public IValue Value;
			public bool UserModifiable = true;
			public List<Node> Children;
		}

		#endregion

		#region Data Members

		private AnswerSet _owner;
		private string _name;
		private IValue _unanswered;
		private Node _root;
		private bool _save;
		private bool _userExtendible;

		#endregion

		#region Constructor

		private Answer(AnswerSet owner, string name, IValue unanswered) {
			_owner = owner;
			_name = name;
			_unanswered = unanswered;
			_root = new Node();
			_save = true;
			_userExtendible = true;
		}

		/// <summary>
		/// Creates an empty answer holding values of type T. The owner may be null.
		/// </summary>
		public static Answer Create<T>(AnswerSet owner, string name) where T : IValue {
			return new Answer(owner, name, default(T));
		}

		#endregion

		#region Public Properties

		public ValueType ValueType {
			get { return _unanswered.Type; }
		}

		/// <summary>
		/// False keeps the answer out of the answer file.
		/// </summary>
		public bool Save {
			get { return _save; }
			set { _save = value; }
		}

		/// <summary>
		/// False keeps the user from adding iterations to the repeat this answer belongs to.
		/// </summary>
		public bool UserExtendible {
			get { return _userExtendible; }
			set { _userExtendible = value; }
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// The value at the indices, or default(T) (unanswered) where nothing is stored.
		/// </summary>
		public T GetValue<T>(params int[] indices) where T : IValue {
			Node node = Find(indices);
			if (node != null && node.Value is T) {
				return (T)node.Value;
			}
			return default(T);
		}

		/// <summary>
		/// The value at the indices, or an unanswered value of the answer's type.
		/// </summary>
		public IValue GetValue(int[] indices) {
			Node node = Find(indices);
			return (node != null && node.Value != null) ? node.Value : _unanswered;
		}

		/// <summary>
		/// Stores the value and reports Changed, BecameAnswered or BecameUnanswered; storing an
		/// equal value reports nothing.
		/// </summary>
		public void SetValue<T>(T value, params int[] indices) where T : IValue {
			IValue old = GetValue(indices);
			Make(indices).Value = value;
			ValueChangeType change = ValueChangeType.None;
			if (old.IsAnswered && value.IsAnswered) {
				if (!old.Equals(value)) {
					change = ValueChangeType.Changed;
				}
			} else if (value.IsAnswered) {
				change = ValueChangeType.BecameAnswered;
			} else if (old.IsAnswered) {
				change = ValueChangeType.BecameUnanswered;
			}
			if (change != ValueChangeType.None) {
				OnAnswerChanged(indices, change);
			}
		}

		/// <summary>
		/// Stores a value from the initial answers with its user-modifiable flag; reports nothing.
		/// </summary>
		public void InitValue<T>(T value, bool userModifiable, params int[] indices) where T : IValue {
			Node node = Make(indices);
			node.Value = value;
			node.UserModifiable = userModifiable;
		}

		public void ClearValue(params int[] indices) {
			if (Find(indices) != null) {
				SetValue(_unanswered, indices);
			}
		}

		/// <summary>
		/// Removes every value and flag, reporting BecameUnanswered for each answered index.
		/// </summary>
		public void Clear() {
			List<int[]> answered = new List<int[]>();
			Walk(_root, new List<int>(), (node, indices) => {
				if (node.Value != null && node.Value.IsAnswered) {
					answered.Add(indices);
				}
			});
			_root = new Node();
			foreach (int[] indices in answered) {
				OnAnswerChanged(indices, ValueChangeType.BecameUnanswered);
			}
		}

		public bool GetAnswered(params int[] indices) {
			return GetValue(indices).IsAnswered;
		}

		/// <summary>
		/// True unless the initial answers marked the value at the indices as not modifiable.
		/// </summary>
		public bool GetUserModifiable(params int[] indices) {
			Node node = Find(indices);
			return node == null || node.UserModifiable;
		}

		/// <summary>
		/// The number of entries one level below the indices, up to the last one holding an
		/// answer (at any depth).
		/// </summary>
		public int GetChildCount(params int[] indices) {
			Node node = Find(indices);
			if (node == null || node.Children == null) {
				return 0;
			}
			int count = node.Children.Count;
			while (count > 0 && IsEmpty(node.Children[count - 1])) {
				count--;
			}
			return count;
		}

		/// <summary>
		/// Inserts an empty entry at the last position of the indices; the later entries of that
		/// level move up by one.
		/// </summary>
		public void InsertIteration(int[] indices) {
			List<Node> level = GetLevel(indices);
			int position = indices[indices.Length - 1];
			if (level == null || position >= level.Count) {
				return;
			}
			level.Insert(position, null);
			OnIndexShift(indices, position, level.Count - 1);
		}

		/// <summary>
		/// Removes the entry at the last position of the indices; the later entries of that level
		/// move down by one.
		/// </summary>
		public void DeleteIteration(int[] indices) {
			List<Node> level = GetLevel(indices);
			int position = indices[indices.Length - 1];
			if (level == null || position >= level.Count) {
				return;
			}
			level.RemoveAt(position);
			OnIndexShift(indices, position, level.Count);
		}

		/// <summary>
		/// Moves the entry at the last position of fromIndices to toIndex on the same level; the
		/// entries in between move by one toward the vacated position.
		/// </summary>
		public void MoveIteration(int[] fromIndices, int toIndex) {
			List<Node> level = GetLevel(fromIndices);
			int position = fromIndices[fromIndices.Length - 1];
			if (level == null || (position >= level.Count && toIndex >= level.Count)) {
				return;
			}
			while (level.Count <= Math.Max(position, toIndex)) {
				level.Add(null);
			}
			Node node = level[position];
			level.RemoveAt(position);
			level.Insert(toIndex, node);
			OnIndexShift(fromIndices, Math.Min(position, toIndex), Math.Max(position, toIndex));
		}

		/// <summary>
		/// Replaces every stored value of type T by mutator's result; reports nothing.
		/// </summary>
		public void ApplyValueMutator<T>(Func<T, T> mutator) where T : IValue {
			Walk(_root, new List<int>(), (node, indices) => {
				if (node.Value is T) {
					node.Value = mutator((T)node.Value);
				}
			});
		}

		#endregion

		#region Internal Methods

		/// <summary>
		/// Writes &lt;Answer name type [userExtendible="false"]&gt; with the values nested by repeat level.
		/// </summary>
		internal void WriteXml(XmlWriter writer) {
			writer.WriteStartElement("Answer");
			writer.WriteAttributeString("name", _name);
			writer.WriteAttributeString("type", ValueType.ToString());
			if (!_userExtendible) {
				writer.WriteAttributeString("userExtendible", "false");
			}
			WriteNode(writer, _root);
			writer.WriteEndElement();
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// A value is written for a node that holds one or has no entries below it; the entries
		/// below (up to the last answered one) go into a &lt;Repeat&gt; element, one child each.
		/// </summary>
		private void WriteNode(XmlWriter writer, Node node) {
			int count = 0;
			if (node != null && node.Children != null) {
				count = node.Children.Count;
				while (count > 0 && IsEmpty(node.Children[count - 1])) {
					count--;
				}
			}
			if (count == 0 || (node.Value != null && (node.Value.IsAnswered || !node.UserModifiable))) {
				IValue value = (node != null && node.Value != null) ? node.Value : _unanswered;
				value.WriteXml(writer, node == null || node.UserModifiable);
			}
			if (count > 0) {
				writer.WriteStartElement("Repeat");
				for (int i = 0; i < count; i++) {
					WriteNode(writer, node.Children[i]);
				}
				writer.WriteEndElement();
			}
		}

		private Node Find(int[] indices) {
			Node node = _root;
			if (indices != null) {
				foreach (int index in indices) {
					if (node.Children == null || index < 0 || index >= node.Children.Count) {
						return null;
					}
					node = node.Children[index];
					if (node == null) {
						return null;
					}
				}
			}
			return node;
		}

		private Node Make(int[] indices) {
			Node node = _root;
			if (indices != null) {
				foreach (int index in indices) {
					if (node.Children == null) {
						node.Children = new List<Node>();
					}
					while (node.Children.Count <= index) {
						node.Children.Add(null);
					}
					if (node.Children[index] == null) {
						node.Children[index] = new Node();
					}
					node = node.Children[index];
				}
			}
			return node;
		}

		/// <summary>
		/// The list of entries that holds the last position of the indices, or null.
		/// </summary>
		private List<Node> GetLevel(int[] indices) {
			int[] parentIndices = new int[indices.Length - 1];
			Array.Copy(indices, parentIndices, parentIndices.Length);
			Node parent = Find(parentIndices);
			return (parent == null) ? null : parent.Children;
		}

		private static bool IsEmpty(Node node) {
			if (node == null) {
				return true;
			}
			if (node.Value != null && node.Value.IsAnswered) {
				return false;
			}
			if (node.Children != null) {
				foreach (Node child in node.Children) {
					if (!IsEmpty(child)) {
						return false;
					}
				}
			}
			return true;
		}

		private static void Walk(Node node, List<int> path, Action<Node, int[]> action) {
			action(node, path.ToArray());
			if (node.Children != null) {
				for (int i = 0; i < node.Children.Count; i++) {
					if (node.Children[i] != null) {
						path.Add(i);
						Walk(node.Children[i], path, action);
						path.RemoveAt(path.Count - 1);
					}
				}
			}
		}

		private void OnAnswerChanged(int[] indices, ValueChangeType change) {
			if (_owner != null) {
				_owner.OnAnswerChanged(_name, indices, change);
			}
		}

		/// <summary>
		/// Reports IndexShift for each position from first to last on the level of indices.
		/// </summary>
		private void OnIndexShift(int[] indices, int first, int last) {
			for (int i = first; i <= last; i++) {
				int[] shifted = (int[])indices.Clone();
				shifted[shifted.Length - 1] = i;
				OnAnswerChanged(shifted, ValueChangeType.IndexShift);
			}
		}

		#endregion

	}
}
