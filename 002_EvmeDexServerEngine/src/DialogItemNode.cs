using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace EvmeDex.Server.Engine
{
    #region DialogItemNode Class

    /// <summary>
    /// Represents an item on a dialog in an interview.
    /// </summary>
    public class DialogItemNode
    {
        public const int NoneOfTheAboveIndex = -1;
        public const int SpreadsheetIndex = -2;
        public const string NoneOfTheAboveOptionName = "$00NOTA";
        public const string OtherOptionName = "$00OTHER";
        public const string OtherInputName = "$00OTHERINPUT";
        public const string GroupedChildOptionName = "$00GROUPED";
        public const string TrueOptionName = "True";
        public const string FalseOptionName = "False";

        private InterviewNode _parent;
        private int _parentIndex;
        private int _varListIndex;
        private DialogItemNodeFlags _flags;
        private DialogItemNodeFlags _oldFlags;
        private string _prompt;
        private bool _promptIsSingleLine;
        private DialogUpdateFlags _updateFlags;
        private int _focusedItem;

        #region Events

        public event EventHandler<ChangeErrorStateEventArgs> ChangeErrorState;
        public event EventHandler<AnswerReformattedEventArgs> AnswerReformatted;
        public event EventHandler<MoveFocusEventArgs> FocusEntering;
        public event EventHandler FocusLeaving;
        public event EventHandler AnswerSync;

        #endregion

        #region Event Firing

        internal void OnChangeErrorState(DialogItemNodeError err)
        {
            if (ChangeErrorState != null)
            {
                ChangeErrorState(this, new ChangeErrorStateEventArgs(err == null ? null : err.GetErrorMessage()));
            }
        }

        private void OnAnswerReformatted(string formattedAnswer)
        {
            if (AnswerReformatted != null)
            {
                AnswerReformatted(this, new AnswerReformattedEventArgs(formattedAnswer));
            }
        }

        internal void OnFocusEntering(string optionName, FocusDirection direction)
        {
            if (this.FocusEntering != null)
            {
                this.FocusEntering(this, new MoveFocusEventArgs(this, optionName, direction));
            }
        }

        private void OnFocusLeaving()
        {
            if (this.FocusLeaving != null)
            {
                this.FocusLeaving(this, EventArgs.Empty);
            }
        }

        internal bool OnAnswerSync()
        {
            bool navChanged = false;

            // Sync only fires for items that hold an answer. The return value tells the caller
            // whether a handler navigated, which is detected by comparing the current node id
            // before and after.
            if (this.AnswerSync != null && this.WantsAnswer())
            {
                int curNodeId = _parent._interview.CurrentNodeId;

                this.AnswerSync(this, EventArgs.Empty);

                if (curNodeId != _parent._interview.CurrentNodeId)
                {
                    navChanged = true;
                }
            }

            return navChanged;
        }

        #endregion

        #region Constructors

        public DialogItemNode(InterviewNode parent, int parentIndex, int varListIndex)
        {
            _parent = parent;
            _parentIndex = parentIndex;
            _varListIndex = varListIndex;
            _flags = DialogItemNodeFlags.None;
            _prompt = null;
            _promptIsSingleLine = true;
            _focusedItem = NoneOfTheAboveIndex;
        }

        #endregion

        #region Properties and Methods

        public bool NoneOfTheAbove { get { return _varListIndex == NoneOfTheAboveIndex; } }
        /// <summary>
        /// If this item holds a true/false variable or is a dialog, this method returns the group number of the 
        /// true/false group this item is in (or -1 if it is not part of a true/false group).  For NOTAs, this returns 
        /// the group number of the true/false group the NOTA doubles for, which will always be &gt;= 0.
        /// </summary>
        public int GroupNumber
        {
            get
            {
                if (this.NoneOfTheAbove)
                {
                    // A NOTA item node sits directly after the last item of the group it stands
                    // for, so the previous node gives the group number.
                    return _parent.ItemNodes[_parentIndex - 1].GroupNumber;
                }
                return _parent.Dialog.GetTrueFalseGroupNumber(_varListIndex);
            }
        }

        /// <summary>
        /// If this item is a one-line spreadsheet containing only one item (which must be the spreadsheet dialog), 
        /// this method returns true.
        /// </summary> 
        public bool IsSpreadsheet
        {
            get
            {
                if (_varListIndex == SpreadsheetIndex)
                {
                    return true;
                }
                IDialogItem item = this.DialogItem;
                if (item.Type != DialogItemType.Dialog)
                {
                    return false;
                }
                Dialog dlg = item as Dialog;
                // A dialog item counts as a spreadsheet only for a one-line-spreadsheet dialog
                // that is also displayed on its parent.
                return (dlg.RepeatType == RepeatType.Spreadsheet && this.IsDialogOnParent);
            }
        }

        /// <summary>
        /// If this item is a one-line spreadsheet containing only one item (which must be the spreadsheet dialog), 
        /// this returns the repeat node for the spread (so it can be manipulated as necessary).
        /// </summary>
        public RepeatNode SpreadsheetNode
        {
            get
            {
                if (_varListIndex == SpreadsheetIndex)
                {
                    return _parent as RepeatNode;
                }
                return _parent.Children[this.DialogItem.Name, _parent.TemplateOfOrigin] as RepeatNode;
            }
        }

        public bool IsDialogOnParent
        {
            get
            {
                IDialogItem item = this.DialogItem;
                if (item.Type != DialogItemType.Dialog)
                {
                    return false;
                }
                Dialog childDlg = item as Dialog;
                if (!childDlg.IsOnParent)
                {
                    return false;
                }
                // if the parent node is a spreadsheet row node we fib and say the dialog isn't on its parent
                // so it gets displayed as a button (can't have an interview node from the child dialog in
                // more than one place in the interview tree
                if (_parent.IsSpreadsheetRowInSpreadsheet)
                {
                    return false;
                }
                // if we are a child of a spreadsheet row node, we need to check to see if we are the one-line
                // doubling for the spreadsheet; if so, we are not ON, but are a button (ditto the above)
                // otherwise, if we are a child DIALOG of a spreadsheet row node, we are NOT on our parent.
                if (_parent.Parent.Type != InterviewNodeType.Root &&
                    (_parent.Parent as InterviewNode).IsSpreadsheetRowInSpreadsheet)
                {
                    return false;
                }
                // if THIS item is a one-line spreadsheet belonging to our child, and we are the top level dialog,
                // the dialog is NOT on its parent, so we need to display it as a button
                if (_varListIndex == SpreadsheetIndex && _parent.Parent.Type == InterviewNodeType.Root)
                {
                    return false;
                }
                return true;
            }
        }

        public bool IsChildDialogButton
        {
            get
            {
                return (_varListIndex != SpreadsheetIndex && !this.IsDialogOnParent);
            }
        }

        #region Answer Manipulation

        public bool WantsAnswer()
        {
            IDialogItem item = this.DialogItem;
            if (!(item is Variable))
                return false;
            // Plain variables take answers. A dialog takes one only as a child button inside a
            // true/false group, where it acts as a checkbox.
            if (item.Type != DialogItemType.Dialog)
                return true;
            // for true/false groups of subdialog, dialogs are live....
            if (_parent.Dialog.GroupType != TrueFalseGroupType.None && this.IsChildDialogButton)
                return true;
            return false;
        }

        /// <summary>
        /// Gets whether or not the user is allowed to update this item's answer, taking into account
        /// protection schemes.
        /// </summary>
        public bool ReadOnly
        {
            get
            {
                if (this.NoneOfTheAbove)
                {
                    if (_parent.IsItemInProtectedGroup(
                        _parent.ItemNodes[_parentIndex - 1]._varListIndex))
                    {
                        return true;
                    }
                }
                else
                {
                    bool userModifiable = _parent.VariableIsUserModifiable(this.DialogItem as Variable);
                    if (!userModifiable)
                    {
                        return true;
                    }
                    if (_parent.Dialog.GroupType == TrueFalseGroupType.SingleSelect
                        && _parent.IsItemInProtectedGroup(_varListIndex))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        #endregion

        #region Updating

        internal void SetUpdateFlags(DialogUpdateFlags flags)
        {
            _updateFlags |= flags;
            DialogUpdateFlags answerFlags = DialogUpdateFlags.AnswerRelated;
            if (_parent.Dialog.GroupType != TrueFalseGroupType.None &&
                !this.NoneOfTheAbove &&
                this.DialogItem.Type == DialogItemType.Dialog)
            {
                // In a true/false group, a child dialog's answer decides which child nodes exist,
                // so child-count changes are also forwarded to the parent node.
                answerFlags |= DialogUpdateFlags.ChildCount | DialogUpdateFlags.NodeChildCount;
            }
            // Every flag is kept on this item, but only the answer-related subset, plus child
            // counts when they apply, is forwarded to the parent.
            if ((flags & answerFlags) != 0)
            {
                _parent.SetUpdateFlags(flags & answerFlags);
            }
        }

        internal void ClearUpdateFlags()
        {
            _updateFlags = DialogUpdateFlags.None;
        }

        internal DialogUpdateFlags Update()
        {
            IDialogItem item = this.DialogItem;
            string promptSrc = String.Empty;
            // Get prompt
            if (item is Variable)
            {
                Variable var = item as Variable;
                promptSrc = var.EvaluatePrompt();
                if (!String.IsNullOrEmpty(promptSrc))
                {
                    // Any non-empty prompt expression counts as multi-line. Empty prompts fall
                    // back to the repeat title for normal repeating dialogs, and then to the
                    // title; both are single-line.
                    _promptIsSingleLine = false;
                }
                else
                {
                    _promptIsSingleLine = true;
                    if (var.Type == DialogItemType.Dialog)
                    {
                        Dialog dlg = var as Dialog;
                        if (dlg.RepeatType == RepeatType.Series)
                        {
                            promptSrc = dlg.EvaluateRepeatTitle();
                        }
                    }
                    if (String.IsNullOrEmpty(promptSrc))
                    {
                        promptSrc = var.EvaluateTitle();
                    }
                }
            }
            else if (item is TextDialogElement)
            {
                promptSrc = (item as TextDialogElement).EvaluateText();
                _promptIsSingleLine = false;
            }
            else if (item is HorizontalDividerDialogElement)
            {
                promptSrc = (item as HorizontalDividerDialogElement).EvaluateCaption();
                _promptIsSingleLine = true;
            }
            else if (item is LinkDialogElement)
            {
                promptSrc = (item as LinkDialogElement).EvaluateCaption();
                if (!String.IsNullOrEmpty(promptSrc))
                {
                    _promptIsSingleLine = false;
                }
                else
                {
                    _promptIsSingleLine = true;
                    // Links without a caption show the computed variable name or the URL as a
                    // single-line prompt.
                    if (item.Type == DialogItemType.ScriptLinkDialogElement)
                    {
                        promptSrc = (item as ScriptLinkDialogElement).ComputedVariableName;
                    }
                    else if (item.Type == DialogItemType.WebLinkDialogElement)
                    {
                        promptSrc = (item as WebLinkDialogElement).Url;
                    }
                }
            }
            else
            {
                promptSrc = String.Empty;
                _promptIsSingleLine = true;
            }
            // Set this.Prompt
            this.Prompt = promptSrc;
            // Retrieve options and determine if there are any changes in
            // regard to tables and base texts not having been saved as yet
            if (item is MultipleChoiceVariable)
            {
                RuntimeOptionList options = this.GetOptions();
                options.EvaluatePrompts();
                // Changed options raise AddClear so the list is rebuilt on the next display.
                if (options.HaveOptionsChanged())
                {
                    SetUpdateFlags(DialogUpdateFlags.AddClear);
                }
            }
            return _updateFlags;
        }

        /// <summary>
        /// Determines whether or not this item is currently answered.
        /// </summary>
        public AnsweredStatus AnsweredStatus
        {
            get
            {
                IDialogItem item = this.DialogItem;
                if (item is Dialog)
                {
                    InterviewNode childNode = _parent.Children[item.Name, _parent.TemplateOfOrigin];
                    if (childNode != null)
                        return childNode.AnsStatus.Status;
                    return EvmeDex.Server.Engine.AnsweredStatus.Unanswered;
                }
                else
                {
                    // Hidden, gray and script-set items count as answered, so they never hold up
                    // completion.
                    if (this.IsAnswered || this.Hidden || this.Gray || this.SetByDialogScript)
                        return EvmeDex.Server.Engine.AnsweredStatus.Answered;
                    else
                        return EvmeDex.Server.Engine.AnsweredStatus.Unanswered;
                }
            }
        }

        public bool IsAnswered
        {
            get
            {
                if (this.NoneOfTheAbove)
                    return false;
                return _parent.VariableHasAnswer(this.DialogItem as Variable);
            }
        }

        public void ClearAnswer()
        {
            this.ClearAnswer(true);
        }

        internal void ClearAnswer(bool saveCurrentAnswerFirst)
        {
            IDialogItem item = this.DialogItem;
            // Only visible, non-gray variables are cleared. Hidden, auto-hidden and gray items
            // keep their answers.
            if (item is Variable && this.Visible && !this.Gray)
            {
                if (this.IsSpreadsheet)
                {
                    // Focus is moved on after clearing only if a row was focused. ClearFocus
                    // resets the row, so the decision is taken first.
                    bool changeFocus = (_focusedItem != DialogItemNode.NoneOfTheAboveIndex);
                    RepeatNode node = this.SpreadsheetNode;
                    this.ClearFocus();
                    foreach (InterviewNode child in node.Children)
                    {
                        child.ClearAnswers(saveCurrentAnswerFirst);
                    }
                    if (changeFocus)
                    {
                        _parent.AdvanceFocus(false, FocusDirection.Forward);
                    }
                }
                else
                {
                    if (saveCurrentAnswerFirst)
                    {
                        // Syncing first stores any answer still held by the UI, so that answer is
                        // the one cleared.
                        _parent.DoAnswerSync(); // maybe got some answer data cached...
                    }
                    // Read-only answers are not cleared from the engine, though a pending error on
                    // them is still removed.
                    bool validAnswer = this.IsAnswered && !this.ReadOnly;
                    // Removing a pending input error also counts as a change. In that case, with
                    // no stored answer, only the display is refreshed.
                    if (_parent._interview.RemoveDialogItemNodeError(this) || validAnswer)
                    {
                        this.SetUpdateFlags(DialogUpdateFlags.ScriptAnswer);
                        if (validAnswer)
                        {
                            if (_parent.Dialog.NoneOfTheAbove)
                            {
                                int firstIdx, lastIdx;
                                this.GetTrueFalseGroupBounds(out firstIdx, out lastIdx);
                                if (firstIdx >= 0)
                                {
                                    // The node just past the group's last index is the NOTA. It is
                                    // flagged so its derived state is redisplayed when a group
                                    // answer is cleared.
                                    _parent.ItemNodes[lastIdx + 1].SetUpdateFlags(DialogUpdateFlags.ScriptAnswer);
                                }
                            }
                            _parent._interview.Engine.ClearAnswer(item.Name, (item as Variable).ValueType,
                                _parent.Indices);
                        }
                        else
                        {
                            _parent._interview.BeginDisplayUpdate(false);
                        }
                    }
                    // A child dialog inside a spreadsheet row also has its own answers cleared,
                    // without syncing them again.
                    if (item is Dialog && _parent.IsSpreadsheetRowInSpreadsheet)
                    {
                        _parent.Children[item.Name, _parent.TemplateOfOrigin].ClearAnswers(false);
                    }
                }
            }
        }

        /// <summary>
        /// Gets whether or not the variable in the series of var names that is going "in" to the interview is
        /// marked. So var names are generally of the form &lt;group&gt;.&lt;varname&gt;.  This just checks the interview's
        /// understanding of what "in" variables are marked and also knows about the marked state of auto-mapmarked
        /// items.  This method should be used to determine the marked state of items "in".
        /// </summary>
        public bool VarIsMarked(string varName)
        {
            if (_parent == null)
                return false;
            return _parent._interview.VarIsMarked(varName);
        }

        /// <summary>
        /// Determines whether or not this item is marked anywhere in the interview.
        /// </summary>
        public bool Marked
        {
            get
            {
                IDialogItem item = this.DialogItem;
                switch (item.Type)
                {
                    case DialogItemType.TextVariable:
                    case DialogItemType.NumberVariable:
                    case DialogItemType.DateVariable:
                    case DialogItemType.TrueFalseVariable:
                    case DialogItemType.MultipleChoiceVariable:
                        return this.VarIsMarked(item.Name);
                }
                return false;
            }
        }

        /// <summary>
        /// Gets the item's mapping name (if it has one) or NULL if it's not mapped or NOTA or a dialog.
        /// </summary>
        public string MapName
        {
            get
            {
                if (this.NoneOfTheAbove || _varListIndex == SpreadsheetIndex)
                    return null;
                return _parent.GetItemMapName(_varListIndex);
            }
        }

        /// <summary>
        /// Gets the item's mapping type or ValueType.Unknown if it's not mapped
        /// or NOTA or is a dialog.
        /// </summary>
        public EvmeDex.Server.Engine.ValueType MapType
        {
            get
            {
                if (this.NoneOfTheAbove || _varListIndex == SpreadsheetIndex)
                    return ValueType.Unknown;
                return _parent.GetItemMapType(_varListIndex);
            }
        }

        /// <summary>
        /// Gets the item's underlying dialog item. For NOTA and spreadsheet nodes,
        /// we have proxy objects that are created to handle these two special cases.
        /// </summary>
        public IDialogItem DialogItem
        {
            get
            {
                if (this.NoneOfTheAbove)
                    return _parent._interview.GetNOTAProxyForDialog(_parent.Dialog, this.GroupNumber);
                if (_varListIndex == SpreadsheetIndex)
                    return _parent.Dialog;
                return _parent.Dialog.VariableList[_varListIndex];
            }
        }

        /// <summary>
        /// Gets the indices to use when accessing values from the engine for this node (if repeating).
        /// </summary>
        public int[] Indices
        {
            get
            {
                return _parent.Indices;
            }
        }

        /// <summary>
        /// Gets the interview node that contains this dialog item node.
        /// </summary>
        public InterviewNode Parent
        {
            get
            {
                return _parent;
            }
        }

        /// <summary>
        /// Gets the caption to use for this item. This will either be the evaluated prompt (with dotcodes
        /// processed) or if no prompt evaluates, the evaluated title.
        /// </summary>
        public string Caption
        {
            get
            {
                return this.GetCaption(TextLayoutConstraint.AnyLength, DotCode.DefaultProcessor);
            }
        }

        /// <summary>
        /// Gets whether the current prompt was built from a prompt expression in the variable (FALSE) or from the item's title (TRUE).
        /// </summary>
        public bool IsPromptSingleLine
        {
            get
            {
                return _promptIsSingleLine;
            }
        }

        /// <summary>
        /// Gets or sets the current prompt of this item.
        /// </summary>
        public string Prompt
        {
            get
            {
                return _prompt;
            }
            set
            {
                // The prompt flag is raised only on a real change, so unchanged evaluations cause
                // no redisplay.
                if (_prompt != value)
                {
                    this.SetUpdateFlags(DialogUpdateFlags.Prompt);
                }
                _prompt = value;
            }
        }

        public string GetCaption(TextLayoutConstraint constraint, DotCode.ProcessorDelegate processDotCodes)
        {
            string caption;
            if (String.IsNullOrEmpty(_prompt))
            {
                IDialogItem item = this.DialogItem;
                if (item is Variable)
                {
                    caption = item.Name;
                }
                else
                {
                    caption = String.Empty;
                }
                // With no prompt, a variable falls back to its name and any other item falls back
                // to an empty caption. Both are escaped the same way as prompt text outside
                // markers.
                caption = InterviewNode.HDEscQuots(caption, true, false);
            }
            else
            {
                // A single-line layout gets a trimmed prompt only when the prompt came from a
                // prompt expression; a title-based prompt is already single-line.
                string src = (constraint == TextLayoutConstraint.NeedSingleLine) && !_promptIsSingleLine ?
                    InterviewNode.TrimForUseAsTitle(_prompt) : _prompt;
                if (src.Contains("«"))
                {
                    // Doubled opening guillemets are swapped for a temporary two-character marker
                    // so the split below does not treat them as delimiters; they are restored
                    // after the rebuild.
                    src = src.Replace("««", "⅞⅞");
                    // Splitting on both guillemets makes even-index parts the text outside markers
                    // and odd-index parts the text inside them. For "a «x» b" the parts are "a ",
                    // "x" and " b".
                    string[] parts = src.Split(new char[] { '«', '»' });
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < parts.Length; i++)
                    {
                        // Only the outside text is escaped. The inside text is put back between
                        // its guillemets unchanged so dotcode processing still sees it.
                        if ((i % 2) == 0)
                        {
                            sb.Append(InterviewNode.HDEscQuots(parts[i], true, false));
                        }
                        else
                        {
                            sb.Append('«');
                            sb.Append(parts[i]);
                            sb.Append('»');
                        }
                    }
                    src = sb.ToString().Replace("⅞⅞", "««");
                }
                InterviewNodeOutlineFontFlags outputType;
                caption = processDotCodes(src, FormattingContext.RichText, out outputType);
            }
            if (this.Required && _parent._interview.Engine.RequiredAsterisk)
            {
                // A caption of exactly "NONE" becomes just the asterisk, so a required item with
                // that caption shows no text. Any other caption gets the asterisk as a prefix.
                if (String.CompareOrdinal(caption, "NONE") == 0) 
                {
                    caption = "*";
                }
                else
                {
                    caption = "*" + caption;
                }
            }
            return caption;
        }

        public DialogUpdateFlags UpdateFlags
        {
            get
            {
                return _updateFlags;
            }
        }

        public bool ShowAllResourceButtons
        {
            get
            {
                return this.Parent._interview.Engine.ShowAllResourceButtons;
            }
        }

        public Resource Resource
        {
            get
            {
                switch (this.DialogItem.Type)
                {
                    case DialogItemType.TextVariable:
                    case DialogItemType.NumberVariable:
                    case DialogItemType.DateVariable:
                    case DialogItemType.TrueFalseVariable:
                    case DialogItemType.False:
                    case DialogItemType.MultipleChoiceVariable:
                    case DialogItemType.Dialog:
                        return ((DialogItem as Variable).Resource);
                    default:
                        return null;
                }
            }
        }

        #endregion Updating

        #endregion

        #region State Updates for Script Evaluation

        internal void PrepareForScriptEvaluation()
        {
            // All flags are reset before the dialog script runs, so each script run has to set
            // hidden, gray, required and similar flags again. The previous state is kept for
            // comparison.
            _oldFlags = _flags;
            _flags = DialogItemNodeFlags.None;
        }

        internal void AfterScriptEvaluation()
        {
            // XOR leaves exactly the flags whose state differs from before the script, and only
            // those raise update flags.
            DialogItemNodeFlags diff = _flags ^ _oldFlags;
            if ((diff & DialogItemNodeFlags.Gray) != 0)
            {
                _updateFlags |= DialogUpdateFlags.Gray;
                IDialogItem item = this.DialogItem;
                if (item is Dialog)
                {
                    InterviewNode child = _parent.Children[item.Name, _parent.TemplateOfOrigin];
                    // A child dialog node is active only while its item is not gray. Gray and
                    // hidden changes are applied to it directly.
                    if (child != null)
                        child.Active = !this.Gray;
                }
            }
            if ((diff & DialogItemNodeFlags.Hidden) != 0)
            {
                _updateFlags |= DialogUpdateFlags.Hidden;
                // The check needs children to exist and the child dialog's node to be
                // present.
                if (this.DialogItem is Dialog && _parent.Children.Count > 0 &&
                    _parent.Children[this.DialogItem.Name, _parent.TemplateOfOrigin] != null)
                {
                    _parent.Children[this.DialogItem.Name, _parent.TemplateOfOrigin].Active = !this.Hidden; // deal with auto-hiding stuff
                }
            }
            if ((diff & DialogItemNodeFlags.Required) != 0)
            {
                _updateFlags |= DialogUpdateFlags.Required;
            }
            if ((diff & DialogItemNodeFlags.HasError) != 0)
            {
                _updateFlags |= DialogUpdateFlags.HasError;
            }
            if ((diff & DialogItemNodeFlags.SetByDialogScript) != 0)
            {
                _updateFlags |= DialogUpdateFlags.SetByDialogScript;
            }
        }

        #endregion

        #region Properties (Obtainers & Appliers)

        private bool GetFlag(DialogItemNodeFlags bit)
        {
            return ((_flags & bit) != 0);
        }

        private void SetFlag(DialogItemNodeFlags bit, bool value)
        {
            if (value)
            {
                _flags |= bit;
            }
            else
            {
                _flags = _flags & ~bit;
            }
        }

        public bool Visible
        {
            get
            {
                return (!this.Hidden && !this.AutoHidden);
            }
        }

        public bool AutoHidden
        {
            get
            {
                IDialogItem item = this.DialogItem;
                if (item is Dialog)
                {
                    InterviewNode child = _parent.Children[item.Name, _parent.TemplateOfOrigin];
                    // A child dialog with no node counts as auto-hidden.
                    return (child == null || child.AutoHidden);
                }
                else
                {
                    // An item is auto-hidden when it is hidden by something other than the script;
                    // a script setter also marks GrayOrHideSetByScript.
                    return (GetFlag(DialogItemNodeFlags.Hidden) && !GetFlag(DialogItemNodeFlags.GrayOrHideSetByScript));
                }
            }
        }

        public bool Hidden
        {
            get
            {
                // We need to make spreadsheet row items on non-default rows seems hidden if on
                // the master
                if (_parent.IsSpreadsheetRow && (_parent as IterationNode).IterationNumber > 0)
                {
                    // Items on non-default spreadsheet rows use the hidden state of the same item
                    // on row 0, so all rows hide the same columns.
                    return _parent.Parent.Children[0].ItemNodes[_parentIndex].GetFlag(DialogItemNodeFlags.Hidden);
                }
                else
                {
                    return GetFlag(DialogItemNodeFlags.Hidden);
                }
            }
            set
            {
                // Hiding is only stored on row 0, or outside spreadsheets. Settings on later rows
                // are ignored, because reads come from row 0.
                if (!_parent.IsSpreadsheetRow || (_parent as IterationNode).IterationNumber == 0)
                {
                    SetFlag(DialogItemNodeFlags.GrayOrHideSetByScript, true);
                    SetFlag(DialogItemNodeFlags.Hidden, value);
                }
            }
        }

        public bool Gray
        {
            get
            {
                return GetFlag(DialogItemNodeFlags.Gray);
            }
            set
            {
                SetFlag(DialogItemNodeFlags.GrayOrHideSetByScript, true);
                SetFlag(DialogItemNodeFlags.Gray, value);
            }
        }

        public bool GrayOrHideSetByScript
        {
            get
            {
                return GetFlag(DialogItemNodeFlags.GrayOrHideSetByScript);
            }
            set
            {
                SetFlag(DialogItemNodeFlags.GrayOrHideSetByScript, value);
            }
        }

        public bool Required
        {
            get
            {
                return this.GetFlag(DialogItemNodeFlags.Required);
            }
            set
            {
                // Only answer-holding items can become required; the setter does nothing for
                // elements and non-live dialogs.
                if (this.WantsAnswer())
                {
                    this.SetFlag(DialogItemNodeFlags.Required, value);
                }
            }
        }

        public bool HasError
        {
            get
            {
                return this.GetFlag(DialogItemNodeFlags.HasError);
            }
            set
            {
                this.SetFlag(DialogItemNodeFlags.HasError, value);
            }
        }

        public bool SetByDialogScript
        {
            get
            {
                return this.GetFlag(DialogItemNodeFlags.SetByDialogScript);
            }
            set
            {
                this.SetFlag(DialogItemNodeFlags.SetByDialogScript, value);
            }
        }

        public bool OmittedFromAnswerSource
        {
            get
            {
                return this.GetFlag(DialogItemNodeFlags.OmittedFromAnswerSource);
            }
            set
            {
                this.SetFlag(DialogItemNodeFlags.OmittedFromAnswerSource, value);
            }
        }

        public bool ConcealedOnAnswerSource
        {
            get
            {
                return this.GetFlag(DialogItemNodeFlags.ConcealedOnAnswerSource);
            }
            set
            {
                this.SetFlag(DialogItemNodeFlags.ConcealedOnAnswerSource, value);
            }
        }

        public bool NeedsProcessing()
        {
            IDialogItem item = this.DialogItem;
            if (item is DialogElement)
            {
                return false;
            }
            if (item.Type != DialogItemType.Dialog)
            {
                return true;
            }
            // Gray or hidden child dialogs are skipped, while ordinary variables are processed
            // whatever their state.
            if (this.Gray || this.Hidden)
            {
                return false;
            }
            // A grouped child dialog shown as a button needs processing only while its checkbox is
            // selected.
            if (_parent.Dialog.GroupType != TrueFalseGroupType.None && !this.IsDialogOnParent)
            {
                bool selected;
                this.GetAnswerBool(out selected);
                if (!selected)
                {
                    return false;
                }
            }
            return true;
        }

        public RuntimeOptionList GetOptions()
        {
            MultipleChoiceVariable mcVar = this.DialogItem as MultipleChoiceVariable;
            if (mcVar == null)
            {
                throw new ArgumentException("You can only retrieve options from multiple choice variables.", "itemIndex");
            }
            return _parent._interview.GetRuntimeOptionsForVariable(mcVar, _parent.TemplateOfOrigin.Name);
        }

        public bool GetAnswerString(out string formattedAnswer)
        {
            Variable var = this.DialogItem as Variable;
            if (var != null)
            {
                switch (var.Type)
                {
                    case DialogItemType.TextVariable:
                        Answer ans = _parent._interview.Engine.GetAnswer(
                            var.Name, var.ValueType);
                        if (ans != null)
                        {
                            TextValue val = ans.GetValue<TextValue>(this.Indices);
                            if (val.IsAnswered)
                            {
                                formattedAnswer = val.Value;
                                return true;
                            }
                        }
                        break;
                    case DialogItemType.NumberVariable:
                        // A pending input error takes priority, so the user's rejected text is
                        // shown again and the call reports no valid answer.
                        formattedAnswer = _parent._interview.GetErrorValue(this);
                        if (!string.IsNullOrEmpty(formattedAnswer))
                        {
                            return false;
                        }
                        NumberVariable nVar = var as NumberVariable;
                        double val2;
                        if (_parent.GetVariableAnswerDouble(nVar, out val2))
                        {
                            // Numbers are shown with the variable's decimal places in the locale
                            // format.
                            formattedAnswer = Locale.FormatNumberDef(val2, nVar.DecimalPlaces);
                            return true;
                        }
                        break;
                    case DialogItemType.DateVariable:
                        formattedAnswer = _parent._interview.GetErrorValue(this);
                        if (!string.IsNullOrEmpty(formattedAnswer))
                        {
                            return false;
                        }
                        DateTime val3;
                        if (_parent.GetVariableAnswerDate((var as DateVariable), out val3))
                        {
                            formattedAnswer = Locale.FormatDate(
                                val3.Day,
                                val3.Month,
                                val3.Year,
                                false);
                            return true;
                        }
                        break;
                }
            }
            formattedAnswer = "";
            return false;
        }

        public SetAnswerResult SetAnswerString(string value, out string errorMessage)
        {
            Variable var = this.DialogItem as Variable;
            if (var == null)
            {
                throw new ArgumentException("Tried to set an answer for something that was not a variable!", "itemIndex");
            }
            errorMessage = "";
            switch (var.Type)
            {
                case DialogItemType.TextVariable:
                    // Null or empty text is stored as unanswered, not as an empty answer.
                    TextValue val = string.IsNullOrEmpty(value) ? TextValue.Unanswered : new TextValue(value);
                    bool reformatted = (var as TextVariable).ValidateText(ref val);
                    _parent._interview.Engine.LoadAnswerValue<TextValue>(
                        var.Name, val, var.SaveAnswer, this.Indices);
                    // Text validation may rewrite the value through ref. When it does, the stored,
                    // reformatted text is sent back to the UI.
                    if (reformatted)
                        this.OnAnswerReformatted(val.Value);
                    return SetAnswerResult.AnswerWasSet;
                case DialogItemType.NumberVariable:
                    SetAnswerResult result;
                    double? dVal;
                    // Parsing uses the locale's number format before range checking.
                    if (Locale.ParseNumber(value, out dVal))
                    {
                        if (_parent.SetVariableAnswerDouble((var as NumberVariable), dVal, out errorMessage))
                        {
                            result = SetAnswerResult.AnswerWasSet;
                            _parent._interview.RemoveDialogItemNodeError(this);
                            string reformAns;
                            if (this.GetAnswerString(out reformAns))
                            {
                                // The UI is told of a reformat only when the formatted answer
                                // differs from what was typed.
                                if (reformAns != value)
                                    this.OnAnswerReformatted(reformAns);
                            }
                        }
                        else
                        {
                            result = SetAnswerResult.OutOfRange;
                        }
                    }
                    else
                    {
                        result = SetAnswerResult.InvalidAnswer;
                        errorMessage = Locale.GetStr("val_invnum");
                    }
                    // Invalid or out-of-range input is recorded as an error with the raw text,
                    // which GetAnswerString then returns in place of the stored number.
                    if (result != SetAnswerResult.AnswerWasSet)
                    {
                        _parent._interview.AddDialogItemNodeError(this, value);
                    }
                    return result;
                case DialogItemType.DateVariable:
                    SetAnswerResult result2;
                    DateTime? dtVal;
                    if (Locale.ParseDate(value, out dtVal))
                    {
                        // Dates are not range-checked here; any parsed date is accepted and any
                        // earlier error removed.
                        result2 = SetAnswerResult.AnswerWasSet;
                        _parent.SetVariableAnswerDate((var as DateVariable), dtVal);
                        _parent._interview.RemoveDialogItemNodeError(this);
                        string reformAns;
                        if (this.GetAnswerString(out reformAns))
                        {
                            if (reformAns != value)
                                this.OnAnswerReformatted(reformAns);
                        }
                    }
                    else
                    {
                        result2 = SetAnswerResult.InvalidAnswer;
                        errorMessage = Locale.GetStr("val_invdate");
                        _parent._interview.AddDialogItemNodeError(this, value);
                    }
                    return result2;
                case DialogItemType.MultipleChoiceVariable:
                    // this is only now used by the legacy C API (PutListAnswer) - its implemented weird
                    // because of the legacy API, not because of the new API
                    _parent.SetVariableAnswerList(this.DialogItem as MultipleChoiceVariable, value);
                    return SetAnswerResult.AnswerWasSet;
            }
            return SetAnswerResult.InvalidAnswer;
        }

        public bool GetAnswerDouble(out double answer)
        {
            NumberVariable var = this.DialogItem as NumberVariable;
            if (var != null)
            {
                return _parent.GetVariableAnswerDouble(var, out answer);
            }
            answer = Double.NaN;
            return false;
        }

        public bool SetAnswerDouble(double? value, out string errorMessage)
        {
            NumberVariable var = this.DialogItem as NumberVariable;
            if (var == null)
            {
                throw new ArgumentException("Tried to set an answer for something that was not a variable!", "itemIndex");
            }
            return _parent.SetVariableAnswerDouble(var, value, out errorMessage);
        }

        public bool GetAnswerDate(out DateTime answer)
        {
            DateVariable var = this.DialogItem as DateVariable;
            if (var != null)
            {
                return _parent.GetVariableAnswerDate(var, out answer);
            }
            answer = DateTime.MinValue;
            return false;
        }

        public void SetAnswerDate(DateTime? value)
        {
            DateVariable dVar = this.DialogItem as DateVariable;
            if (dVar == null)
            {
                throw new ArgumentException("Tried to set a date answer for something that was not a date variable!", "itemIndex");
            }
            _parent.SetVariableAnswerDate(dVar, value);
        }

        public bool GetAnswerBool(out bool answer)
        {
            if (this.NoneOfTheAbove)
            {
                // A NOTA reads as selected unless some true/false or dialog item in its group is
                // true. It always reports an answer, even when every group item is unanswered.
                answer = true;
                int firstIdx, lastIdx;
                this.GetTrueFalseGroupBounds(out firstIdx, out lastIdx);
                for (int i = firstIdx; i <= lastIdx; i++)
                {
                    DialogItemNode itemNode = _parent.ItemNodes[i];
                    IDialogItem item = itemNode.DialogItem;
                    // Only true/false and dialog items count toward the group; other items in the
                    // bounds are skipped.
                    if (item.Type == DialogItemType.TrueFalseVariable || item.Type == DialogItemType.Dialog)
                    {
                        bool fTemp;
                        itemNode.GetAnswerBool(out fTemp);
                        if (fTemp)
                        {
                            answer = false;
                            break;
                        }
                    }
                }
                return true;
            }
            else
            {
                Variable var = this.DialogItem as Variable;
                if (var != null)
                {
                    Answer engAns = _parent._interview.Engine.GetAnswer(var.Name, var.ValueType);
                    if (engAns != null)
                    {
                        if (var.Type == DialogItemType.TrueFalseVariable || var.Type == DialogItemType.Dialog)
                        {
                            TrueFalseValue val = engAns.GetValue<TrueFalseValue>(_parent.Indices);
                            if (val.IsAnswered)
                            {
                                answer = val.Value;
                                return true;
                            }
                        }
                    }
                }
            }
            answer = false;
            return false;
        }

        /// <summary>
        /// If this item is in a true/false group, or is a mandatory NOTA, sets the bounds (beginning and ending indices)
        /// of the group. If not in a true/false group or a mandatory NOTA, both bounds are set to -1.
        /// Does not care if the group is hidden, gray, etc.  Just whether the item is in a true/false
        /// group, and, if so, what the indices in the dialog's variable item list are that bound the group.
        /// </summary>
        private void GetTrueFalseGroupBounds(out int groupBegin, out int groupEnd)
        {
            if (this.NoneOfTheAbove)
            {
                _parent.Dialog.GetTrueFalseGroupBounds(
                    _parent.ItemNodes[_parentIndex - 1]._varListIndex,
                    out groupBegin,
                    out groupEnd);
            }
            else
            {
                _parent.Dialog.GetTrueFalseGroupBounds(
                    _varListIndex,
                    out groupBegin,
                    out groupEnd);
            }
            // The bounds come from the dialog's variable list, but item node indices can be offset
            // from it. Both bounds shift together until the item node at the start carries the
            // first group variable's name. For example, bounds 3..5 become 4..6 when node 3 holds
            // a different item.
            if (groupBegin >= 0)
            {
                // This runs only when the item is in a group. A negative begin means no group, and
                // both bounds stay as returned.
                string varName = _parent.Dialog.VariableList[groupBegin].Name;
                while (_parent.ItemNodes[groupBegin].DialogItem.Name != varName)
                {
                    ++groupBegin; ++groupEnd;
                }
            }
        }

        public void SetAnswerBool(bool? value)
        {
            Variable var = this.DialogItem as Variable;
            if (var == null || (var.Type != DialogItemType.TrueFalseVariable && var.Type != DialogItemType.Dialog))
            {
                throw new ArgumentException(
                    "Tried to set a true false answer for something that was not a true false variable or a dialog!", "variable");
            }

            // the true/false/NOTA group bounds - include NOTA for this as well, so we can propagate true/false changes to NOTAs
            int firstIdx, lastIdx;
            this.GetTrueFalseGroupBounds(out firstIdx, out lastIdx);
            if (firstIdx >= 0)
            {
                // Choosing the NOTA, or any item in a SingleSelect group, clears the other grouped
                // items first, so at most one stays selected.
                if (this.NoneOfTheAbove || _parent.Dialog.GroupType == TrueFalseGroupType.SingleSelect)
                {
                    _parent.ClearGroupedItems(firstIdx, lastIdx, this);
                }
                else if (_parent.Dialog.GroupType == TrueFalseGroupType.MultipleSelect && _parent.Dialog.NoneOfTheAbove)
                {
                    // In a protected-NOTA group, only the trailing NOTA node is flagged for
                    // redisplay; the other group answers are left alone.
                    _parent.ItemNodes[lastIdx + 1].SetUpdateFlags(DialogUpdateFlags.ScriptAnswer);
                }
            }
            // A NOTA stores no answer of its own; its state is derived from the group, so only an
            // interview update is needed.
            if (this.NoneOfTheAbove)
            {
                _parent._interview.Update();
            }
            else
            {
                _parent._interview.Engine.LoadAnswerValue<TrueFalseValue>(var.Name,
                    new TrueFalseValue(value), var.SaveAnswer, _parent.Indices);
            }
        }

        public bool GetAnswerList(out string[] answer)
        {
            MultipleChoiceVariable var = this.DialogItem as MultipleChoiceVariable;
            if (var != null)
            {
                return _parent.GetVariableAnswerList(var, out answer);
            }
            answer = null;
            return false;
        }

        public void SetAnswerList(string[] value)
        {
            MultipleChoiceVariable var = this.DialogItem as MultipleChoiceVariable;
            if (var == null)
            {
                throw new ArgumentException(
                    "Tried to set a multiple choice answer for something that was not a multiple choice variable!", "itemIndex");
            }
            _parent.SetVariableAnswerList(var, value);
        }

        public bool GetAnswerOther(out string answer)
        {
            MultipleChoiceVariable var = this.DialogItem as MultipleChoiceVariable;
            if (var != null)
            {
                return _parent.GetVariableAnswerOther(var, out answer);
            }
            answer = null;
            return false;
        }

        public string StringAnswer
        {
            get
            {
                string ans;
                if (!this.GetAnswerString(out ans))
                {
                    return String.Empty;
                }
                return ans;
            }
            set
            {
                string errorMessage;
                this.SetAnswerString(value, out errorMessage);
            }
        }

        public double? DoubleAnswer
        {
            get
            {
                double ans;
                if (!this.GetAnswerDouble(out ans))
                {
                    return null;
                }
                return ans;
            }
            set
            {
                string err;
                if (!this.SetAnswerDouble(value, out err))
                {
                    // The property setter throws with the range error text, unlike
                    // SetAnswerDouble, which returns false.
                    throw new Exception(err);
                }
            }
        }

        public DateTime? DateAnswer
        {
            get
            {
                DateTime ans;
                if (!this.GetAnswerDate(out ans))
                {
                    return null;
                }
                return ans;
            }
            set
            {
                this.SetAnswerDate(value);
            }
        }

        public bool? BoolAnswer
        {
            get
            {
                bool ans;
                if (!this.GetAnswerBool(out ans))
                {
                    return null;
                }
                return ans;
            }
            set
            {
                this.SetAnswerBool(value);
            }
        }

        public string[] ListAnswer
        {
            get
            {
                string[] ans;
                if (!this.GetAnswerList(out ans))
                {
                    return null;
                }
                return ans;
            }
            set
            {
                this.SetAnswerList(value);
            }
        }

        public string OtherAnswer
        {
            get
            {
                string ans;
                if (!this.GetAnswerOther(out ans))
                {
                    return null;
                }
                return ans;
            }
        }

        public int GetWidth()
        {
            // NOTA and spreadsheet proxy items have no layout entry of their own, so they take
            // full width and always start a new line.
            if (this.NoneOfTheAbove || _varListIndex == SpreadsheetIndex) return 100; // return default 100% width...
            return _parent.GetItemWidth(_varListIndex);
        }

        public bool IsOnPrevLine()
        {
            if (this.NoneOfTheAbove || _varListIndex == SpreadsheetIndex) return false;
            return _parent.IsItemOnPrevLine(_varListIndex);
        }

        /// <summary>
        /// Evaluates the computed variable on the given item if its a script link dialog element, and
        /// returns the thread of the computation.
        /// </summary>
        public Interview EvaluateComputedVariable()
        {
            ScriptLinkDialogElement sle = this.DialogItem as ScriptLinkDialogElement;
            if (sle == null)
            {
                return null;
            }
            return this.Parent._interview.ProcessComputationScript(sle.ComputedVariableName,
                this._parent.TemplateOfOrigin);
        }

        #endregion

        #region Focus Methods

        /// <summary>
        /// Clears focus on this item, if it has focus.
        /// </summary>
        internal void ClearFocus()
        {
            // A focused spreadsheet row also has its focused item node cleared, before the item's
            // own slot is reset.
            if ((this.IsSpreadsheet) && _focusedItem >= 0)
            {
                InterviewNode repeatNode = this.SpreadsheetNode;
                (repeatNode.Children[_focusedItem] as IterationNode).ClearFocusedItemNode();
            }
            this.OnFocusLeaving();
            _focusedItem = NoneOfTheAboveIndex;
        }

        /// <summary>
        /// Sets the last known focused item within this interview node to this item. If the current
        /// UI control allows it, sets the focused subitem to the specified option. Pass null for the option
        /// to set the focus to the default option (the first valid option).
        /// </summary>
        public void SetFocus(string optionName)
        {
            if (_parent._interview.IgnoringNextFocus())
            {
                return;
            }

            DialogItemNode focusNode = _parent._interview.GetFocusItem();
            // Focusing the item that already has focus changes nothing, whichever option is named.
            if (focusNode == this)
            {
                // don't really need to do anything here, nothing changed.
                IDialogItem thisItem = this.DialogItem;
                if (!String.IsNullOrEmpty(optionName) && thisItem.Type == DialogItemType.MultipleChoiceVariable && !_parent.IsSpreadsheetRowInSpreadsheet)
                {
                    MultipleChoiceVariable mcVar = thisItem as MultipleChoiceVariable;
                    RuntimeOptionList roptions = _parent._interview.GetRuntimeOptionsForVariable(mcVar, _parent.TemplateOfOrigin.Name);
                    // These cases cover an option that already matches the focused slot: slot 0
                    // for Other with an Other answer, slot Count for NOTA, slot 1 for the Other
                    // input box, or a regular option at its own index.
                    if ((optionName == OtherOptionName && _focusedItem == 0 && this.OtherAnswer != null) ||
                        (optionName == NoneOfTheAboveOptionName && _focusedItem == roptions.Count) ||
                        (optionName == OtherInputName && _focusedItem == 1) ||
                        (_focusedItem >= 0 && _focusedItem < roptions.Count && optionName == roptions[_focusedItem].Name))
                    {
                        return;
                    }
                }
                return;
            }

            DialogItemNode oldFocus = _parent._interview.GetFocusItem();
            bool oldFocusWasInRow = oldFocus != null && oldFocus.Parent.IsSpreadsheetRowInSpreadsheet;
            // Rows count as the same only when both parents are spreadsheet rows under the same
            // repeat node id.
            bool sameRowAsBefore = oldFocusWasInRow && this.Parent.IsSpreadsheetRowInSpreadsheet &&
                oldFocus.Parent.Parent.ID == this.Parent.Parent.ID;

            if (oldFocus != null)
            {
                // The answer at the old location must be pulled in before the focus item is
                // cleared; otherwise a value typed there but not yet stored would be lost.
                oldFocus.OnAnswerSync(); // pull answer from prior location before clearing it, if needed
            }
            _parent._interview.ClearFocusItem();

            // Leaving a spreadsheet row for a different row or item ends focus on that
            // spreadsheet's item node. Moving within the same row keeps it.
            if (oldFocusWasInRow && !sameRowAsBefore)
            {
                (oldFocus.Parent as IterationNode).SpreadsheetItemNode.OnFocusLeaving();
            }

            // The dialog to show is found by climbing from a spreadsheet row to its spreadsheet,
            // then from an on-parent node to the node that displays it. The second step is skipped
            // for a row in edit mode, which is shown on its own.
            InterviewNode node = _parent;
            if (node.IsSpreadsheetRowInSpreadsheet)
                node = node.Parent as InterviewNode;
            if (node.Type != InterviewNodeType.Iteration ||
                    !(node as IterationNode).IsSpreadsheetRowInEditMode)
                if (node.IsOnParent)
                    node = node.Parent as InterviewNode;

            // this is our current node... since we change the node here,
            // we need to see if the current node is reset...
            if (node != _parent._interview.CurrentOutlineNode)
            {
                string errMessage = "";
                // Navigation is asynchronous. A refusal's callback alerts with the reason it is
                // given.
                _parent._interview.GotoDialog(node, errMessage, false, false,
                    delegate(bool result, string msg)
                    {
                        if (!result)
                        {
                            Engine.Alert(msg);
                        }
                    });
            }

            // The focus node is set after navigation is requested, so it refers to this item's own
            // parent node, not the node that was displayed.
            _parent._interview.SetFocusNode(_parent);

            // Slot count by style: checkboxes get one slot per option plus one for Other when
            // allowed. Radio buttons get a second slot only when there is an Other answer.
            // Everything else has one slot.
            int numFocusable = 1;
            bool focusableAsRadio = false;
            bool focusableAsCheck = false;
            RuntimeOptionList options = null;
            IDialogItem item = null;
            item = this.DialogItem;
            if (item.Type == DialogItemType.MultipleChoiceVariable && !_parent.IsSpreadsheetRowInSpreadsheet)
            {
                MultipleChoiceVariable mcVar = item as MultipleChoiceVariable;
                MultipleChoiceStyle mcStyle = mcVar.Style;
                focusableAsRadio = mcStyle == MultipleChoiceStyle.RadioButtons ||
                    mcStyle == MultipleChoiceStyle.RadioButtonGrid;
                focusableAsCheck = !focusableAsRadio &&
                    (mcStyle == MultipleChoiceStyle.Checkboxes || mcStyle == MultipleChoiceStyle.CheckboxGrid);

                options = _parent._interview.GetRuntimeOptionsForVariable(mcVar, _parent.TemplateOfOrigin.Name);
                if (focusableAsCheck)
                {
                    numFocusable = options.Count;
                    if (mcVar.OtherAllowed)
                    {
                        ++numFocusable;
                    }
                }
                else if (focusableAsRadio && mcVar.OtherAllowed && this.OtherAnswer != null)
                {
                    ++numFocusable;
                }
            }
            else if (item.Type == DialogItemType.TrueFalseVariable && !_parent.IsSpreadsheetRowInSpreadsheet)
            {
                if ((_parent.Type == InterviewNodeType.DefaultDialog) ||
                        ((_parent.Dialog != null) && _parent.Dialog.GroupType == TrueFalseGroupType.None))
                {
                    focusableAsRadio = true;
                }
            }
            else if (item.Type == DialogItemType.Dialog)
            {
                if (!this.IsDialogOnParent && _parent.Dialog.GroupType != TrueFalseGroupType.None)
                {
                    focusableAsCheck = true;
                    // A grouped child dialog shown as a button has two slots: the group checkbox
                    // at 0 and the button at 1.
                    numFocusable = 2;
                }
            }

            if (this.CanFocus())
            {
                if (focusableAsRadio)
                {
                    if (item.Type == DialogItemType.TrueFalseVariable)
                    {
                        _focusedItem = 0;
                    }
                    else if (optionName == OtherInputName)
                    {
                        // For radio lists, slot 1 is the Other input box, and every other option
                        // maps to slot 0.
                        _focusedItem = 1;
                    }
                    else
                    {
                        _focusedItem = 0;
                    }
                }
                else if (focusableAsCheck)
                {
                    if (item.Type == DialogItemType.Dialog)
                    {
                        if (optionName == GroupedChildOptionName)
                        {
                            _focusedItem = 0;
                        }
                        else
                        {
                            _focusedItem = 1;
                        }
                    }
                    else if (optionName == NoneOfTheAboveOptionName)
                    {
                        // For checkbox lists, the NOTA slot sits just past the last option, at
                        // index options.Count.
                        _focusedItem = options.Count;
                    }
                    else
                    {
                        _focusedItem = options.IndexOf(optionName);
                    }
                }
                else
                {
                    _focusedItem = 0;
                }
            }
            else // else don't focus this item- its in a spreadsheet and isn't the one being focused on...
            {
                // An item that cannot take focus is left with no focused slot, but it is still
                // recorded as the node's last focused item below.
                _focusedItem = NoneOfTheAboveIndex;
            }
            _parent.SetFocus(_parentIndex); // make this item the last focused item in the interview node
        }

        internal int GetRowFocus()
        {
            // The corner item in display mode reports the row focus held by the spreadsheet's own
            // item node.
            if (_varListIndex == SpreadsheetIndex && this.IsDialogOnParent && !this.SpreadsheetNode.EditRowMode)
            {
                return this.SpreadsheetNode.SpreadsheetItemNode.GetRowFocus();
            }
            return _focusedItem;
        }

        internal void SetRowFocus(int rowNumber)
        {
            int oldRow = _focusedItem;
            _focusedItem = rowNumber;
            // for the "start here" case:
            if (oldRow < 0)
            {
                // A previous row below 0 means focus was not in the spreadsheet yet, so this is
                // the "start here" case and it raises focus-enter.
                _parent._interview.TriggerFocusEnter(this, null, FocusDirection.Forward);
            }

            // otherwise, switching rows in the same spreadsheet - we don't want to clear focus
            // on the current item in the spreadsheet necessarily.  consider the case of
            // navigating by clicking between rows in the same spreadsheet (as a way to progress through the interview).
            // ie SSable1.Row1.Name -> SSable1.Row7.Age -> SSable2.List1.Item2, etc - when the user clicks on
            // SSable1.Row7.Age to go directly to it, the old item shouldn't be wiped out.
            if (rowNumber >= 0)
            {
                InterviewNode node = _parent;
                // Row focus is recorded on the displayed node: the parent itself, or its parent
                // when the parent is shown on it.
                if (node.IsOnParent)
                {
                    node = node.Parent as InterviewNode;
                }
                node.SetFocus(_parentIndex);
            }
        }

        private bool CanFocus()
        {
            IDialogItem item = this.DialogItem;
            bool isNotfocusableDialogElement = (item is DialogElement);
            if (isNotfocusableDialogElement && !(item is LinkDialogElement))
            {
                return false;
            }

            // Child dialog buttons cannot take focus when the dialog hides its child buttons.
            if (item.Type == DialogItemType.Dialog && !this.IsDialogOnParent && this._varListIndex != SpreadsheetIndex &&
                    _parent.Dialog.HideChildButtons)
            {
                return false;
            }

            if (!_parent.IsSpreadsheetRowInSpreadsheet)
            {
                return this.Visible && !this.Gray && !this.SetByDialogScript;
            }
            else // spreadsheet rows: we can't focus on static items...
            {
                // In spreadsheet rows, static elements, links included, cannot take focus.
                return (!isNotfocusableDialogElement && this.Visible && !this.Gray && !this.SetByDialogScript);
            }
        }

        public void AssertFocus(FocusOperation operation, FocusDirection direction)
        {
            this.AssertFocus(operation, direction, delegate(bool result, string message) { });
        }

        //The public method that will be called to assert focus.
        //This checks to see if the item is either the spreadsheet item or not, and goes on from there depending
        //on the type of item.  It has been left public because there are several situations that it will be called
        //externally, including when the interview client changes the focus element, or on an operation like 'advance'
        //which is normally called after an answer is set.
        public void AssertFocus(FocusOperation operation, FocusDirection direction, Engine.NavigationDelegateContinuationDel callbackFunction)
        {
            // Check to see if this item is a spreadsheet item...if so we need to deal accordingly
            IDialogItem item = this.DialogItem;
            int itemCount = 1;
            if (_varListIndex == SpreadsheetIndex || this.IsDialogOnParent)
            {
                //If it is the spreadsheet item that is in edit mode then assert focus on the child spreadsheet
                //item instead, since the item passed in is the spread corner item
                if (_varListIndex == SpreadsheetIndex && this.IsDialogOnParent && !this.SpreadsheetNode.EditRowMode)
                {
                    this.SpreadsheetNode.SpreadsheetItemNode.AssertFocus(operation, direction, callbackFunction);
                    return;
                }
                if (this.CanFocus())
                {
                    RepeatNode relatedNode = this.SpreadsheetNode;
                    // AdvanceIfNecessary skips the row search and keeps the current row, which is
                    // then reasserted below if still in range.
                    if (operation != FocusOperation.AdvanceIfNecessary)
                    {
                        itemCount = relatedNode.Children.Count;
                        int formerRow = _focusedItem;
                        // Entering without a row starts at the first row going forward and at the
                        // last row going back. A stale row past the end is clamped to the last
                        // row.
                        if (_focusedItem == NoneOfTheAboveIndex)
                        {
                            _focusedItem = direction == FocusDirection.Forward ? 0 : itemCount - 1;
                        }
                        else if (_focusedItem >= itemCount)
                        {
                            _focusedItem = itemCount - 1;
                        }
                        Func<bool> assertFocusLoop = null;
                        assertFocusLoop = delegate()
                        {
                            Engine.NavigationDelegateContinuationDel loopContinuation = null;
                            //Asserts focus as usual, but then checks to see if the item ended up focusable or not.
                            if (_focusedItem >= 0 && _focusedItem < itemCount)
                            {
                                InterviewNode childNode = relatedNode.Children[_focusedItem];
                                bool advanceFocus = operation == FocusOperation.Advance;
                                FocusDirection focusDir = direction;
                                
                                if (loopContinuation == null)
                                {
                                    loopContinuation = delegate(bool proceed, string message)
                                    {
                                        if (proceed)
                                        {
                                            // Focus-enter fires only when the spreadsheet had no
                                            // focused row before this assert, so moving between
                                            // rows does not raise it again.
                                            if (formerRow == NoneOfTheAboveIndex)
                                            {
                                                _parent._interview.TriggerFocusEnter(this, null, direction);
                                            }
                                            callbackFunction(true, message);
                                        }
                                        else
                                        {
                                            // A row that refuses focus is skipped: the operation
                                            // becomes AdvanceIfNecessary and the row index steps
                                            // one in the travel direction. This repeats until a
                                            // row accepts focus or the index leaves
                                            // 0..itemCount-1, which fails the whole assert.
                                            operation = FocusOperation.AdvanceIfNecessary;
                                            _focusedItem += direction == FocusDirection.Forward ? 1 : -1;
                                            //keep going until it asserts focus successfully, or it hits the edge
                                            //of the spreadsheet
                                            assertFocusLoop();
                                        }
                                    };
                                }
                                
                                //loopContinuation is a little special as it does not pass back up through the event call stack, it simply
                                //keeps calling back on itself and passes the result back up until it succeeds, or fails with the edge case
                                //when it will stop with the result failed.
                                childNode.AdvanceFocus(advanceFocus, focusDir, loopContinuation);
                            }
                            else //It is just passing back a failure result
                            {
                                _focusedItem = NoneOfTheAboveIndex;
                                this.OnFocusLeaving();
                                callbackFunction(false, "");
                            }
                            return false;
                        }; //end of loop function
                        //This is the call that goes through the first loop (and if necessary, through all other loops) to look to see
                        //if any of the rows can have focus.
                        assertFocusLoop.Invoke();
                        return;
                    }
                    //needed because with AdvanceIfNecessary it doesn't go down the asserting loop, so it needs to make sure it has
                    //an 'active' spreadsheet row to focus on.
                    if (_focusedItem >= 0 && _focusedItem < relatedNode.Children.Count)
                    {
                        relatedNode.Children[_focusedItem].ReassertFocus(FocusDirection.Forward);
                    }
                    callbackFunction(true, "");
                }
                else // else this item can't be focused - either its gray, unanswered etc
                {
                    _focusedItem = NoneOfTheAboveIndex;
                    callbackFunction(false, ""); //Passes back false since it never set focus to this item
                }
                return;
            }
            //If it makes its way down to here then it has found an item that is not a spreadsheet item.
            bool focusableAsRadio = false;
            bool focusableAsCheck = false;
            bool hasOtherOption = false;
            RuntimeOptionList options = null;
            if (item.Type == DialogItemType.MultipleChoiceVariable && !_parent.IsSpreadsheetRowInSpreadsheet)
            {
                MultipleChoiceVariable mcVar = item as MultipleChoiceVariable;
                hasOtherOption = mcVar.OtherAllowed;
                MultipleChoiceStyle mcStyle = mcVar.Style;
                focusableAsRadio = mcStyle == MultipleChoiceStyle.RadioButtons ||
                    mcStyle == MultipleChoiceStyle.RadioButtonGrid;
                focusableAsCheck = !focusableAsRadio &&
                    (mcStyle == MultipleChoiceStyle.Checkboxes || mcStyle == MultipleChoiceStyle.CheckboxGrid);
                options = _parent._interview.GetRuntimeOptionsForVariable(item as MultipleChoiceVariable, _parent.TemplateOfOrigin.Name);
                if (focusableAsCheck)
                {
                    itemCount = options.Count;
                    if (hasOtherOption)
                    {
                        ++itemCount;
                    }
                }
                else if (focusableAsRadio && hasOtherOption != false && this.OtherAnswer != null)
                {
                    ++itemCount;
                }
                else if ((mcStyle == MultipleChoiceStyle.SingleSelList || mcStyle == MultipleChoiceStyle.TabButtons)
                        && options.Count == 0)
                {
                    // SingleSelList and TabButtons styles with no options have nothing to focus, so
                    // only Advance-independent entry fails as well.
                    itemCount = 0;
                }
            }
            else if (item.Type == DialogItemType.TrueFalseVariable && !_parent.IsSpreadsheetRowInSpreadsheet)
            {
                if ((_parent.Type == InterviewNodeType.DefaultDialog) ||
                        ((_parent.Dialog != null) && _parent.Dialog.GroupType == TrueFalseGroupType.None))
                {
                    focusableAsRadio = true;
                }
            }
            else if (item.Type == DialogItemType.Dialog && !this.IsDialogOnParent &&
                    _parent.Dialog.GroupType != TrueFalseGroupType.None)
            {
                focusableAsCheck = true;
                itemCount = 2;
            }

            int formerRow2 = _focusedItem;
            if (focusableAsRadio)
            {
                if (item.Type == DialogItemType.TrueFalseVariable)
                {
                    // A true/false radio takes focus on entry, or on any operation other than
                    // Advance. Advance on an already focused true/false moves on.
                    if ((_focusedItem == NoneOfTheAboveIndex || operation != FocusOperation.Advance) && this.CanFocus())
                    {
                        _focusedItem = 0;
                        bool fTemp;
                        if (this.GetAnswerBool(out fTemp))
                        {
                            // The focused button is the current answer. Unanswered items focus
                            // True going forward and False going back.
                            _parent._interview.TriggerFocusEnter(this, fTemp ? TrueOptionName : FalseOptionName, direction);
                        }
                        else
                        {
                            _parent._interview.TriggerFocusEnter(this,
                                direction == FocusDirection.Forward ? TrueOptionName : FalseOptionName, direction);
                        }
                        callbackFunction(true, "");
                        return;
                    }
                }
                else
                {
                    // ReassertOnly enters an unfocused item but never moves a focused slot.
                    if (operation == FocusOperation.Advance ||
                            (operation == FocusOperation.ReassertOnly && _focusedItem == NoneOfTheAboveIndex))
                    {
                        if (_focusedItem == NoneOfTheAboveIndex)
                        {
                            _focusedItem = direction == FocusDirection.Forward ? 0 : itemCount - 1;
                        }
                        else if (_focusedItem == 0)
                        {
                            // In a radio list, Forward from slot 0 goes to the Other input only
                            // when a second slot exists; otherwise, and from any other slot, focus
                            // leaves the item.
                            _focusedItem = direction == FocusDirection.Forward && itemCount == 2 ? 1 : NoneOfTheAboveIndex;
                        }
                        else
                        {
                            _focusedItem = direction == FocusDirection.Forward ? NoneOfTheAboveIndex : 0;
                        }
                    }
                    if (_focusedItem >= 0 && (options.Count > 0 || hasOtherOption) && this.CanFocus())
                    {
                        string option;
                        if (_focusedItem == 1)
                        {
                            option = OtherInputName;
                        }
                        else
                        {
                            string[] mcAnswer;
                            if (this.GetAnswerList(out mcAnswer))
                            {
                                // The first stored answer picks the focused button. An answer not
                                // among the options means it came from Other.
                                int index = options.IndexOf(mcAnswer[0]);
                                option = index >= 0 ? options[index].Name : OtherOptionName;
                            }
                            else if (direction == FocusDirection.Forward && options.Count > 0)
                            {
                                option = options[0].Name;
                            }
                            else
                            {
                                option = hasOtherOption ? OtherOptionName : options[options.Count - 1].Name;
                            }
                        }
                        _parent._interview.TriggerFocusEnter(this, option, direction);
                        callbackFunction(true, "");
                        return;
                    }
                }
            }
            else if (focusableAsCheck)
            {
                // ReassertOnly enters an unfocused item but never moves a focused slot.
                if (operation == FocusOperation.Advance ||
                        (operation == FocusOperation.ReassertOnly && _focusedItem == NoneOfTheAboveIndex))
                {
                    // NoneOfTheAboveIndex means no focused slot. Each advance moves one slot, and
                    // moving past either end fails below.
                    if (_focusedItem == NoneOfTheAboveIndex)
                    {
                        _focusedItem = direction == FocusDirection.Forward ? 0 : itemCount - 1;
                    }
                    else
                    {
                        _focusedItem += direction == FocusDirection.Forward ? 1 : -1;
                    }
                }

                if (_focusedItem >= 0 && _focusedItem < itemCount && this.CanFocus())
                {
                    if (options != null && _focusedItem == options.Count)
                    {
                        _parent._interview.TriggerFocusEnter(this, NoneOfTheAboveOptionName, direction);
                    }
                    else if (item.Type == DialogItemType.Dialog && _focusedItem == itemCount - 1)
                    {
                        _parent._interview.TriggerFocusEnter(this, null, direction);
                    }
                    else
                    {
                        _parent._interview.TriggerFocusEnter(this,
                            item.Type == DialogItemType.Dialog ? GroupedChildOptionName :
                            options[_focusedItem].Name, direction);
                    }
                    callbackFunction(true, "");
                    return;
                }
            }
            else if (itemCount > 0 && operation != FocusOperation.Advance && this.CanFocus())
            {
                _focusedItem = 0;
                _parent._interview.TriggerFocusEnter(this, null, direction);
                callbackFunction(true, "");
                return;
            }
            _focusedItem = NoneOfTheAboveIndex;
            // Focus-leaving is raised only if this item actually had a focused slot before the
            // attempt.
            if (formerRow2 >= 0)
            {
                this.OnFocusLeaving();
            }
            callbackFunction(false, "");
        }

        #endregion

        #region Serialization

        internal void Serialize(XmlWriter writer)
        {
            // The element name is the item type's enum name.
            writer.WriteStartElement(Enum.GetName(typeof(DialogItemType), this.DialogItem.Type));
            writer.WriteAttributeString("Name", this.DialogItem.Name);
            if (this.Gray)
                writer.WriteAttributeString("Gray", XmlConvert.ToString(this.Gray));
            if (this.Hidden)
                writer.WriteAttributeString("Hidden", XmlConvert.ToString(this.Hidden));
            if (this.Required)
                writer.WriteAttributeString("Required", XmlConvert.ToString(this.Required));
            if (this.SetByDialogScript)
                writer.WriteAttributeString("SetByDialogScript", XmlConvert.ToString(this.SetByDialogScript));

            string caption = this.Caption;
            // Caption is written only when it adds something beyond the item name. State
            // attributes are written only when true, so missing means false.
            if (!String.IsNullOrEmpty(caption) && caption != this.DialogItem.Name)
                writer.WriteElementString("Caption", caption);
            writer.WriteEndElement();
        }

        #endregion
    }

    #endregion
}
