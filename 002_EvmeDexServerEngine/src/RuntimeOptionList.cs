using System;
using System.Collections;
using System.Collections.Generic;

namespace EvmeDex.Server.Engine {
    /// <summary>
    /// Option list that can be changed at runtime. It keeps a reference to the original list, plus
    /// a snapshot of names and prompts for change detection.
    /// </summary>
    public class RuntimeOptionList : OptionList, ICollection<Option> {
        private bool _usingOrig;
        private OptionList _origOptions;
        private List<Option> _previousOptions;

        public RuntimeOptionList(OptionList origOptions)
            : base(origOptions) {
            _origOptions = origOptions;
            _usingOrig = true;
            _previousOptions = new List<Option>();
            RememberOptions();
        }

        /// <summary>
        /// Takes simple copies of the options, so later edits to the prompts are detected instead
        /// of being mirrored.
        /// </summary>
        private void RememberOptions() {
            if (_previousOptions.Count > 0) {
                _previousOptions.Clear();
            }
            foreach (Option option in _list) {
                _previousOptions.Add(option.MakeSimpleCopy());
            }
        }

        public void Reset() {
            if (!_usingOrig) {
                Reset(_origOptions);
                _usingOrig = true;
            }
        }

        private void PrepareForMod(bool copyOrig) {
            if (copyOrig) {
                _list = new List<Option>(_origOptions);
            } else {
                // Clearing an unmodified list starts empty, with capacity at least 8.
                _list = new List<Option>(Math.Max(_origOptions.Count, 8));
            }
            // The name index has to be rebuilt whenever the list is replaced, or lookups would
            // point at the old list.
            base.RebuildIndex();
            _usingOrig = false;
        }

        public void EvaluatePrompts() {
            for (int i = 0; i < _list.Count; i++) {
                _list[i].EvaluatePrompt();
            }
        }

        /// <summary>
        /// Compares names and prompts in order with the last snapshot, and takes a new snapshot
        /// only when something changed, so a second call returns false.
        /// </summary>
        public bool HaveOptionsChanged() {
            bool changed = false;
            if (_previousOptions.Count != _list.Count) {
                changed = true;
            } else {
                for (int i = 0; i < _previousOptions.Count; i++) {
                    if (_previousOptions[i].Name != _list[i].Name || _previousOptions[i].Prompt != _list[i].Prompt) {
                        changed = true;
                        break;
                    }
                }
            }
            if (changed) {
                RememberOptions();
            }
            return changed;
        }

        #region ICollection<Option> Members

        // The RuntimeOptionList keeps its own copies of the option array and 
        // option index so that the Engine always has access to a "pristine" original.  Other than Add and Clear,
        // modifications to the list create a whole new array rather than modifying the existing one.  This allows
        // the RuntimeOptionList to simply copy the reference to the original list _unless_ that list is modified,
        // at which point it needs to instantiate its own array.
        public void Add(Option item) {
            if (_usingOrig) {
                PrepareForMod(true);
            }
            _list.Add(item);
            // With duplicate names, the index keeps the first position.
            if (!_listIndex.ContainsKey(item.Name)) {
                _listIndex[item.Name] = _list.Count - 1;
            }
        }

        public void Clear() {
            if (_usingOrig) {
                PrepareForMod(false);
            } else {
                _list.Clear();
                _listIndex.Clear();
            }
        }

        public bool IsReadOnly {
            get { return false; }
        }

        public void CopyTo(Option[] array, int arrayIndex) {
            _list.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Removing a single item is not supported; use Clear and Add instead.
        /// </summary>
        public bool Remove(Option item) {
            throw new NotSupportedException();
        }

        public new IEnumerator GetEnumerator() {
            return _list.GetEnumerator();
        }

        #endregion

        #region Property overrides

        // The ICollection<Option> members below point explicitly to the corresponding members of OptionList,
        // so that the Count of this object is used rather than that of the original OptionList.
        bool ICollection<Option>.Contains(Option a) {
            return this.Contains(a);
        }

        int ICollection<Option>.Count {
            get { return base.Count; }
        }

        #endregion
    }
}
