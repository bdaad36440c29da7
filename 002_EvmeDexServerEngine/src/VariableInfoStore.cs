/*
 * Keeps per-template runtime info for variables, layered so that a child store derives its entries
 * from a parent store on first lookup. Entries sit in buckets keyed by template name and then by
 * variable name. GetInfo(Variable) creates entries on demand, either fresh at the root or as
 * trimmed copies of the parent's entry, and stores them locally. A shadow dictionary, shared by
 * reference down the whole chain, lets a registered multiple-choice info give its option list to
 * same-named entries. Marks recorded with MarkVar are applied only when an entry is created.
 */
using System;
using System.Collections.Generic;

namespace EvmeDex.Server.Engine {
    public class VariableInfoStore {
        private Dictionary<string, VariableInfo> _shadows;
        private VariableInfoStore _parent;

        public VariableInfoStore(VariableInfoStore parentVarInfo) {
            _parent = parentVarInfo;
            // A child reuses the parent's dictionary object rather than copying it, so a shadow
            // added at any level is visible to every store in the chain.
            _shadows = parentVarInfo != null ? parentVarInfo._shadows : new Dictionary<string, VariableInfo>(32);
        }

        public Dictionary<string, Dictionary<string, VariableInfo>> InfoBuckets {
            get { return _varInfo; }
        }

        /// <summary>
        /// This has a side effect: any lookup, even a read-only one, adds an empty bucket for a new
        /// template name.
        /// </summary>
        public Dictionary<string, VariableInfo> GetBucket(string templateName) {
            if (!_varInfo.ContainsKey(templateName)) {
                _varInfo.Add(templateName, new Dictionary<string, VariableInfo>(32));
            }
            return _varInfo[templateName];
        }

        /// <summary>
        /// Marks are keyed by the value type's name and then the variable name. They affect only
        /// infos created after the call; existing infos are not changed.
        /// </summary>
        public void MarkVar(string variableName, ValueType T) {
            if (!_markedVars.ContainsKey(T.ToString())) {
                _markedVars.Add(T.ToString(), new Dictionary<string, bool>());
            }
            _markedVars[T.ToString()][variableName] = true;
        }

        /// <summary>
        /// Looks in every bucket, not just one template. Only a MultipleChoice entry whose type
        /// matches takes anything, and it gets the shadow's RuntimeOptionList reference. Other
        /// types are left unchanged.
        /// </summary>
        public void ApplyShadow(VariableInfo shadow, string variableName) {
            if (shadow == null) {
                return;
            }
            foreach (Dictionary<string, VariableInfo> bucket in _varInfo.Values) {
                VariableInfo info;
                if (bucket.TryGetValue(variableName, out info)) {
                    if (info.ValueType == shadow.ValueType) {
                        switch (info.ValueType) {
                            case ValueType.MultipleChoice:
                                ((MultipleChoiceInfo)info).Options = ((MultipleChoiceInfo)shadow).Options;
                                break;
                        }
                    }
                }
            }
        }

        public void CheckShadow(string variableName) {
            if (_shadows.ContainsKey(variableName)) {
                ApplyShadow(_shadows[variableName], variableName);
            }
        }

        /// <summary>
        /// The first registration for a name wins, and later calls for that name are ignored.
        /// </summary>
        public void Shadow(string variableName, VariableInfo info) {
            if (!_shadows.ContainsKey(variableName)) {
                _shadows.Add(variableName, info);
                ApplyShadow(info, variableName);
            }
        }

        /// <summary>
        /// Only this store's own buckets are reset; the parent's infos keep their flags.
        /// </summary>
        public void Reset(VariableInfoFlags flags, IndexedVariableInfoFlags indexedFlags) {
            foreach (var bucket in _varInfo.Values) {
                foreach (var info in bucket.Values) {
                    info.Reset(flags, indexedFlags);
                }
            }
        }

        /// <summary>
        /// Only template names already bucketed here are checked. A name found only in the parent
        /// is answered from a temporary derived copy that carries the parent's AddedToInterview
        /// bit.
        /// </summary>
        public bool AlreadyAdded(string variableName, ValueType type) {
            VariableInfo info;
            foreach (string templateName in _varInfo.Keys) {
                info = GetInfo(variableName, templateName);
                if (info != null) {
                    if (info.ValueType == type) {
                        if (info.AddedToInterview) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A local hit may be upgraded in place: a plain info under a dialog's name is wrapped in a
        /// DialogInfo that shares its state. A multiple-choice info gets options on first use, or
        /// has its shadow applied again. On a miss, a child store calls the parent's GetInfo, which
        /// also creates the entry there, and stores a trimmed copy. A root store builds a fresh
        /// info from the variable itself.
        /// </summary>
        public VariableInfo GetInfo(Variable variable, string templateName) {
            VariableInfo info;
            if (GetBucket(templateName).TryGetValue(variable.Name, out info)) {
                if (variable.Type == DialogItemType.Dialog) {
                    if (!(info is DialogInfo)) {
                        info = new DialogInfo(variable as Dialog, info);
                        GetBucket(templateName)[variable.Name] = info;
                    }
                } else if (variable.Type == DialogItemType.MultipleChoiceVariable) {
                    MultipleChoiceInfo mChoiceInfo = info as MultipleChoiceInfo;
                    if (mChoiceInfo.Options == null) {
                        mChoiceInfo.InitializeRuntimeOptions((variable as MultipleChoiceVariable).OptionList);
                    } else {
                        if (_shadows.ContainsKey(variable.Name)) {
                            ApplyShadow(_shadows[variable.Name], variable.Name);
                        }
                    }
                }
            } else {
                if (_parent != null) {
                    VariableInfo parentInfo = _parent.GetInfo(variable, templateName);
                    if (parentInfo is DialogInfo) {
                        info = new DialogInfo(parentInfo as DialogInfo);
                    } else if (parentInfo is MultipleChoiceInfo) {
                        info = new MultipleChoiceInfo(parentInfo as MultipleChoiceInfo);
                    } else {
                        // This child copy keeps only AddedToInterview and Marked from the parent
                        // and adds AddedToParent when AddedToInterview was set.
                        info = new VariableInfo(parentInfo, false);
                    }
                    GetBucket(templateName)[variable.Name] = info;
                    // The shadow is applied after the info is stored, because ApplyShadow works on
                    // bucket contents rather than on the local variable.
                    CheckShadow(variable.Name);
                    if (_markedVars.ContainsKey(variable.ValueType.ToString())) {
                        Dictionary<string, bool> markedVars = _markedVars[variable.ValueType.ToString()];
                        if (markedVars.ContainsKey(variable.Name)) {
                            if (markedVars[variable.Name]) {
                                info.Marked = true;
                            }
                        }
                    }

                } else {
                    if (variable.Type == DialogItemType.Dialog) {
                        info = new DialogInfo(variable as Dialog);
                    } else if (variable.Type == DialogItemType.MultipleChoiceVariable) {
                        MultipleChoiceVariable mChoiceVar = variable as MultipleChoiceVariable;
                        info = new MultipleChoiceInfo(mChoiceVar.OptionList);
                    } else {
                        info = new VariableInfo(variable.ValueType);
                    }
                    GetBucket(templateName)[variable.Name] = info;
                    CheckShadow(variable.Name);
                    if (_markedVars.ContainsKey(variable.ValueType.ToString())) {
                        Dictionary<string, bool> markedVars = _markedVars[variable.ValueType.ToString()];
                        if (markedVars.ContainsKey(variable.Name)) {
                            if (markedVars[variable.Name]) {
                                info.Marked = true;
                            }
                        }
                    }
                }
            }
            return info;
        }

        public MultipleChoiceInfo GetInfo(MultipleChoiceVariable variable, string templateName) {
            return (MultipleChoiceInfo)GetInfo((Variable)variable, templateName);
        }

        public DialogInfo GetInfo(Dialog dialog, string templateName) {
            return (DialogInfo)GetInfo((Variable)dialog, templateName);
        }

        /// <summary>
        /// Unlike the Variable overload, this neither stores what it derives nor creates infos at
        /// the root. Each miss returns a new copy, and a name unknown to the whole chain returns
        /// null.
        /// </summary>
        public VariableInfo GetInfo(string varName, string templateName) {
            VariableInfo info = null;
            if (GetBucket(templateName).TryGetValue(varName, out info)) {
                return info;
            }
            if (_parent != null) {
                VariableInfo parentInfo = _parent.GetInfo(varName, templateName);
                if (parentInfo != null) {
                    if (parentInfo is DialogInfo) {
                        info = new DialogInfo(parentInfo as DialogInfo);
                    } else if (parentInfo is MultipleChoiceInfo) {
                        info = new MultipleChoiceInfo(parentInfo as MultipleChoiceInfo);
                    } else {
                        info = new VariableInfo(parentInfo, false);
                    }
                }
            }
            return info;
        }

        public void SetAddedToInterview(Variable variable, string templateName) {
            SetAddedToInterview(variable, true, templateName);
        }

        /// <summary>
        /// For an iteration node the flag is cleared on each child's variable under that child's
        /// own template; other nodes clear only their own variable.
        /// </summary>
        public void ClearAddedToInterview(InterviewNode node) {
            if (node.Type == InterviewNodeType.Iteration) {
                foreach (InterviewNode child in node.Children) {
                    SetAddedToInterview(child.Variable, false, child.TemplateOfOrigin.Name);
                }
            } else {
                SetAddedToInterview(node.Variable, false, node.TemplateOfOrigin.Name);
            }
        }

        private void SetAddedToInterview(Variable variable, bool value, string templateName) {
            VariableInfo info = GetInfo(variable, templateName);
            // Entries are created if missing. For a plain info with AddedToParent set, setting
            // false leaves the flag on.
            info.AddedToInterview = value;
            if (variable.Type == DialogItemType.Dialog) {
                // A dialog passes the value on to every non-element child under the same template
                // name, recursing into nested dialogs.
                foreach (IDialogItem child in (variable as Dialog).VariableList) {
                    if (!(child is DialogElement)) {
                        SetAddedToInterview(child as Variable, value, templateName);
                    }
                }
            }
        }

        private Dictionary<string, Dictionary<string, VariableInfo>> _varInfo =
            new Dictionary<string, Dictionary<string, VariableInfo>>(32);

        private Dictionary<string, Dictionary<string, bool>> _markedVars =
            new Dictionary<string, Dictionary<string, bool>>(32);
    }
}
