/*
 * Runtime state for interview variables: a value type, plain flags, lazily created per-index
 * flags, and the interview and dialog item nodes tied to the variable. Infos can wrap another info
 * and share its state, or derive a trimmed child copy that keeps only AddedToInterview and Marked
 * and records AddedToParent. DialogInfo adds per-index limits, an index, and one "none of the
 * above" variable for each true/false group. MultipleChoiceInfo adds a runtime option list. That
 * list can be shared with the info it was copied from.
 */
using System;
using System.Collections.Generic;

namespace EvmeDex.Server.Engine {
    public class VariableInfo {
        private ValueType _type;
        private VariableInfoFlags _flags;
        /// <summary>
        /// Per-index flag bits held in an Answer of BitFlagValue. It stays null until the first
        /// SetIndexedFlag, and reads before that return false.
        /// </summary>
        private Answer _iflags;
        private List<InterviewNode> _interviewNodes;
        private List<DialogItemNode> _dialogItemNodes;

        internal VariableInfo(ValueType type) {
            _type = type;
            _flags = VariableInfoFlags.None;
            _iflags = null;
            _interviewNodes = new List<InterviewNode>(1);
            _dialogItemNodes = new List<DialogItemNode>(1);
        }

        /// <summary>
        /// With replacing true, the new info shares the flags and the very same node lists as
        /// basedOn, so list changes show in both. With replacing false it becomes a child copy:
        /// indexed flags and node lists start empty, only AddedToInterview and Marked survive, and
        /// a surviving AddedToInterview also sets AddedToParent.
        /// </summary>
        internal VariableInfo(VariableInfo basedOn, bool replacing) {
            _type = basedOn._type;
            if (replacing) {
                _flags = basedOn._flags;
                _iflags = basedOn._iflags;
                _interviewNodes = basedOn._interviewNodes;
                _dialogItemNodes = basedOn._dialogItemNodes;
            } else {
                _flags = basedOn._flags & (VariableInfoFlags.AddedToInterview |
                                           VariableInfoFlags.Marked);

                if ((_flags & VariableInfoFlags.AddedToInterview) != 0) {
                    _flags |= VariableInfoFlags.AddedToParent;
                }

                _iflags = null;
                _interviewNodes = new List<InterviewNode>(1);
                _dialogItemNodes = new List<DialogItemNode>(1);
            }
        }

        private bool GetFlag(VariableInfoFlags bit) {
            return (_flags & bit) != 0;
        }

        private void SetFlag(VariableInfoFlags bit, bool value) {
            if (value) {
                _flags |= bit;
            } else {
                // Once AddedToParent is set, clearing AddedToInterview on a plain info is a no-op.
                // For example, AddedToInterview = false leaves it true, while other bits in the
                // same mask are still cleared.
                if (GetFlag(VariableInfoFlags.AddedToParent) && !(this is DialogInfo)) // Dialog has some extra flag stuff, see next function
                {
                    bit &= ~VariableInfoFlags.AddedToInterview;
                }
                _flags &= ~bit;
            }
        }

        private bool GetIndexedFlag(IndexedVariableInfoFlags bit, params int[] indices) {
            if (_iflags == null) {
                return false;
            }
            IndexedVariableInfoFlags flags = (IndexedVariableInfoFlags)(int)_iflags.GetValue<BitFlagValue>(indices);
            return ((flags & bit) != 0);
        }

        private void SetIndexedFlag(IndexedVariableInfoFlags bit, bool value, params int[] indices) {
            if (_iflags == null) {
                // Created on the first write, so infos that never use indexed flags carry no
                // Answer.
                _iflags = Answer.Create<BitFlagValue>(null, "(INDEXED RUNTIME VARIABLE INFO)");
            }
            // Reads the current bits at these indices and writes them back with only the one bit
            // changed, so other indexed bits at the same position are kept.
            IndexedVariableInfoFlags flags = (IndexedVariableInfoFlags)(int)_iflags.GetValue<BitFlagValue>(indices);
            if (value) {
                flags |= bit;
            } else {
                flags &= ~bit;
            }
            _iflags.InitValue<BitFlagValue>(new BitFlagValue((int)flags), true, indices);
        }

        /// <summary>
        /// Plain flags are cleared through SetFlag, so the AddedToParent rule still protects
        /// AddedToInterview. Indexed flags are cleared by a mutator that removes only the
        /// indexedFlags bits from each stored BitFlagValue.
        /// </summary>
        internal virtual void Reset(VariableInfoFlags flags, IndexedVariableInfoFlags indexedFlags) {
            SetFlag(flags, false);
            if (_iflags != null) {
                _iflags.ApplyValueMutator<BitFlagValue>(delegate (BitFlagValue orig) {
                    IndexedVariableInfoFlags flags1 = (IndexedVariableInfoFlags)(int)orig;
                    flags1 &= ~indexedFlags;
                    return new BitFlagValue((int)flags1);
                });
            }
        }

        public ValueType ValueType {
            get { return _type; }
        }

        public List<InterviewNode> InterviewNodes {
            get { return _interviewNodes; }
        }

        public List<DialogItemNode> DialogItemNodes {
            get { return _dialogItemNodes; }
        }

        public bool InterviewTrigger {
            get { return GetFlag(VariableInfoFlags.InterviewTrigger); }
            set { SetFlag(VariableInfoFlags.InterviewTrigger, value); }
        }

        public bool DialogTrigger {
            get { return GetFlag(VariableInfoFlags.DialogTrigger); }
            set { SetFlag(VariableInfoFlags.DialogTrigger, value); }
        }

        public bool AddedToInterview {
            get { return GetFlag(VariableInfoFlags.AddedToInterview); }
            set { SetFlag(VariableInfoFlags.AddedToInterview, value); }
        }

        public bool WasSet {
            get { return GetFlag(VariableInfoFlags.WasSet); }
            set { SetFlag(VariableInfoFlags.WasSet, value); }
        }

        public bool Marked {
            get { return GetFlag(VariableInfoFlags.Marked); }
            set { SetFlag(VariableInfoFlags.Marked, value); }
        }

        public bool GetUsed(params int[] indices) {
            return GetIndexedFlag(IndexedVariableInfoFlags.Used, indices);
        }

        public void SetUsed(bool value, params int[] indices) {
            SetIndexedFlag(IndexedVariableInfoFlags.Used, value, indices);
        }
    }

    /// <summary>
    /// Per true/false group of a dialog: the generated none-of-the-above variable and a
    /// protected-answer marker.
    /// </summary>
    public struct SingleSelectGroupInfo {
        public TrueFalseVariable NOTA { get; set; }
        public bool ContainsProtectedAnswer { get; set; }
    }

    /// <summary>
    /// A dialog is tracked as a TrueFalse value. Its limits are per-index NumberValues that are
    /// reset to empty together with Index.
    /// </summary>
    public class DialogInfo : VariableInfo {
        private Answer _limit;
        private int _index;
        private SingleSelectGroupInfo[] _singleSelectGroups;

        internal DialogInfo(Dialog dialog) : base(ValueType.TrueFalse) {
            Initialize(dialog, null);
        }

        /// <summary>
        /// Wraps an existing plain info found under the dialog's name, sharing its flags and node
        /// lists.
        /// </summary>
        internal DialogInfo(Dialog dialog, VariableInfo varInfo) : base(varInfo, true) {
            Initialize(dialog, null);
        }

        /// <summary>
        /// A child copy that shares the parent's group array by reference but starts with new
        /// limits and Index 0.
        /// </summary>
        internal DialogInfo(DialogInfo dlgInfo) : base(dlgInfo, false) {
            Initialize(null, dlgInfo);
        }

        /// <summary>
        /// Exactly one of dialog and copyFrom is used. A null dialog takes the groups from
        /// copyFrom, so passing both as null throws.
        /// </summary>
        internal void Initialize(Dialog dialog, DialogInfo copyFrom) {
            _limit = Answer.Create<NumberValue>(null, "(LIMIT)");
            _index = 0;

            if (dialog != null) {
                if (dialog.NoneOfTheAbove) {
                    _singleSelectGroups = new SingleSelectGroupInfo[dialog.TrueFalseGroupCount];
                    for (int i = 0; i < _singleSelectGroups.Length; i++) {
                        // Each group's variable name combines the prefix, the character with code
                        // i+1 and the dialog name, so names differ per group and per dialog. Its
                        // prompt is the localized ui_nota text.
                        _singleSelectGroups[i].NOTA = new TrueFalseVariable(
                            "$00NOTA" + Convert.ToChar(i + 1) + dialog.Name, null, dialog, new StaticTextEvaluator(Locale.GetStr("ui_nota")),
                            null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, false, false, false,
                            AutoInterviewAction.Hide, string.Empty, string.Empty, ' ', 0, MergeAlignment.Left, false);
                    }
                } else {
                    _singleSelectGroups = new SingleSelectGroupInfo[0];
                }
            } else {
                _singleSelectGroups = copyFrom._singleSelectGroups;
            }
        }

        /// <summary>
        /// Besides the flags, limits are replaced with a new empty Answer and Index goes back to 0.
        /// </summary>
        internal override void Reset(VariableInfoFlags flags, IndexedVariableInfoFlags indexedFlags) {
            base.Reset(flags, indexedFlags);
            _limit = Answer.Create<NumberValue>(null, "(LIMIT)");
            _index = 0;
        }

        public int Index {
            get { return _index; }
            set { _index = value; }
        }

        public TrueFalseVariable GetNOTAVariable(int groupIndex) {
            return _singleSelectGroups[groupIndex].NOTA;
        }

        /// <summary>
        /// With no indices the limit is always 0 and nothing is read; otherwise
        /// RepeatIndices.Pop(indices) gives the key used in the limit Answer.
        /// </summary>
        public NumberValue GetLimit(params int[] indices) {
            if (indices.Length > 0) {
                return _limit.GetValue<NumberValue>(RepeatIndices.Pop(indices));
            } else {
                return new NumberValue(0);
            }
        }

        /// <summary>
        /// A call without indices does nothing, which matches GetLimit returning 0 in that case.
        /// </summary>
        public void SetLimit(NumberValue limit, params int[] indices) {
            if (indices.Length > 0) {
                _limit.SetValue<NumberValue>(limit, RepeatIndices.Pop(indices));
            }
        }
    }

    public class MultipleChoiceInfo : VariableInfo {
        private RuntimeOptionList _options;

        /// <summary>
        /// Options stay null until InitializeRuntimeOptions is called; VariableInfoStore.GetInfo
        /// does this on the first lookup that finds them null.
        /// </summary>
        internal MultipleChoiceInfo() : base(ValueType.MultipleChoice) {
            _options = null;
        }

        internal MultipleChoiceInfo(OptionList options) : base(ValueType.MultipleChoice) {
            if (options == null) {
                throw new ArgumentNullException("options");
            }
            _options = new RuntimeOptionList(options);
        }

        /// <summary>
        /// The child shares the parent's RuntimeOptionList object, so option changes made through
        /// either one are seen by both.
        /// </summary>
        internal MultipleChoiceInfo(MultipleChoiceInfo varInfo) : base(varInfo, false) {
            _options = varInfo._options;
        }

        public RuntimeOptionList Options {
            get { return _options; }
            set { _options = value; }
        }

        public void InitializeRuntimeOptions(OptionList options) {
            _options = new RuntimeOptionList(options);
        }
    }
}
