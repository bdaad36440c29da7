/*
 * Wraps a list of Option objects with a name-to-position dictionary, so lookup by name ignores
 * case under the current culture. Lookups by Option instance go through the list and Option.Equals
 * instead, and lookup by prompt scans the list. The dictionary must match the list. The public
 * constructor builds it, while derived types use Reset to share both structures of another list,
 * or RebuildIndex after changing the list.
 */
using System.Windows;
using System;
using System.Collections.Generic;

namespace EvmeDex.Server.Engine {
	public class OptionList : IEnumerable<Option>, System.Collections.IEnumerable {
		
		#region Construction

		public OptionList(List<Option> list) {
			// The list is kept by reference, not copied.
			_list = list;
			RebuildIndex();
			}

		protected OptionList(OptionList list) {
			Reset(list);
			}

		protected void Reset(OptionList list) {
			_list = list._list;
			_listIndex = list._listIndex;
			}

		protected void RebuildIndex() {
			_listIndex = new Dictionary<string, int>(_list.Count, StringComparer.CurrentCultureIgnoreCase);
			for (int i = 0; i < _list.Count; i++)
				_listIndex[_list[i].Name] = i;
			}

		#endregion
		#region Public Methods

		public int IndexOf(string name) {
			int i;
			// A null name throws, since Dictionary rejects null keys.
			if (_listIndex.TryGetValue(name, out i))
				return i;
			return -1;
			}

		public int IndexOf(Option item) {
			return _list.IndexOf(item);
			}

		// Match it regardless of case
		public int IndexOfPrompt(string prompt) {
			// A null or empty prompt never matches. Each entry is compared through Prompt, which
			// shows the name for options whose prompt is empty.
			if (!string.IsNullOrEmpty(prompt)) {
				for (int i = 0; i < _list.Count; i++) {
					if (string.Compare(_list[i].Prompt, prompt, StringComparison.CurrentCultureIgnoreCase) == 0)
						return i;
					}
				}
			return -1;
			}

		public Option this[string name] {
			get {
				int i = IndexOf(name);
				if (i < 0)
					throw new KeyNotFoundException("The requested Multiple Choice option '" + name + "' was not found."); 
				return _list[i];
				}
			}

		public Option this[int index] {
			get {
				// This checks the range itself so it throws IndexOutOfRangeException instead of
				// the list's ArgumentOutOfRangeException.
				if (index < 0 || index >= _list.Count)
					throw new IndexOutOfRangeException();
				return _list[index];
				}
			}

		public bool Contains(string name) {
			return _listIndex.ContainsKey(name);
			}

		public bool Contains(Option item) {
			return _list.Contains(item);
			}

		public int Count {
			get {
				return _list.Count;
				}
			}

		public IEnumerator<Option> GetEnumerator() {
			return _list.GetEnumerator();
			}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return _list.GetEnumerator();
			}

		#endregion
		#region Private Member Variables

		protected List<Option> _list;
		protected Dictionary<string,int> _listIndex;

		#endregion
		}
	}
