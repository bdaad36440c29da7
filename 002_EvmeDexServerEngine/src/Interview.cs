using System;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace EvmeDex.Server.Engine {

	public class Interview {

		#region Fields

		Engine _engine;
		string _templateName, _assemblyName, _computationName;
		Dictionary<InterviewNodePath, int> _pathIndex;
		List<InterviewNodePath> _pathCache;
		VariableInfoStore _varInfo;
		List<DialogItemNodeError> _validationErrors;
		Stack<Template> _templateStack;
		Stack<bool> _unansStack;
		ScriptStack _scriptStack;
		RepeatStack _repeatStack;
		internal static int s_maxParagraphNumber = 9;
		int[] _paraNum;
		RootNode _root;
		Stack<BaseInterviewNode> _outlineStack;
		InterviewNode _reqNode, _errNode;
		bool _reqNodeWasSet, _errNodeWasSet;
		InterviewNode _reqNodeOld, _errNodeOld;
		bool _interviewTriggered, _dialogTriggered, _reTriggered;
		bool _inUsagePass;
		int _ancestorOnSinglePage;
		bool _inUpdate, _inInterview;
		int _templateProcessingDepth;
		bool _inDialog;
		Navigator _navigator;
		ComputationInsertTracker _computationInsertTracker;

		InterviewNode _curNode;
		private int _newNodeId, _prevNodeId;
		private int _prevOutlineNodeId;
		bool _ignoreNextSetFocus;
		bool? _singlePageMode;
		private int _tickCountFullUpdate, _tickCountDialogUpdate, _tickCountUsageUpdate, _tickCountStatusUpdate;
		private System.Windows.Threading.DispatcherTimer _refreshDialogTimer;
		private bool _moveFocus;
		private bool _performScroll;
		private System.DateTime _lastDialogRefresh;
		private RefreshInterviewEventArgs _dialogRefreshEventArgs;
		private bool _navigateInProgress;
		private System.Windows.Threading.DispatcherTimer _focusTimer;
		private List<MoveFocusEventArgs> _focusEnterQueue;

		#endregion Fields

		#region Events

		public event EventHandler<RefreshInterviewEventArgs> RefreshOutline;

		public event EventHandler<RefreshInterviewEventArgs> RefreshDialogContent;

		public event EventHandler<RefreshInterviewProgressEventArgs> RefreshInterviewProgress;

		public event EventHandler<PageModeChangingEventArgs> PageModeChanging;

		public event EventHandler<MoveFocusEventArgs> MoveFocus;

		public event EventHandler<NavigatedEventArgs> Navigated;

		public event EventHandler Closing;

		#endregion Events

		#region Ctors

		public Interview(Engine engine, string templateName, string assemblyName, string computationName, VariableInfoStore parentVarInfo) {
			_engine = engine;
			_engine.Answers.AnswerChanged += Engine_AnswerChanged;
			_templateName = templateName;
			_assemblyName = assemblyName;
			_computationName = computationName;
			_interviewTriggered = true;
			_dialogTriggered = false;
			_reTriggered = false;
			_newNodeId = _prevNodeId = _prevOutlineNodeId = -1;
			_curNode = _reqNode = _errNode = null;
			_reqNodeWasSet = _errNodeWasSet = false;
			_varInfo = new VariableInfoStore(parentVarInfo);
			_validationErrors = new List<DialogItemNodeError>(4);
			_pathCache = new List<InterviewNodePath>(32);
			_pathIndex = new Dictionary<InterviewNodePath, int>(32);
			_templateStack = new Stack<Template>();
			_unansStack = new Stack<bool>();
			_scriptStack = new ScriptStack();
			_repeatStack = new RepeatStack();
			_outlineStack = new Stack<BaseInterviewNode>();
			_paraNum = new int[s_maxParagraphNumber];
			_ancestorOnSinglePage = 0;
			_navigator = new Navigator(this);
			_refreshDialogTimer = new System.Windows.Threading.DispatcherTimer();
			_refreshDialogTimer.Tick += new EventHandler(_refreshDialogTimer_Tick);
			_moveFocus = true;
			_performScroll = true;
			_navigateInProgress = true;
			_dialogRefreshEventArgs = new RefreshInterviewEventArgs(DialogUpdateFlags.None, false, 0, 0, 0, 0);
			_focusTimer = new System.Windows.Threading.DispatcherTimer();
			_focusTimer.Tick += new EventHandler(_focusTimer_Tick);
			_focusEnterQueue = new List<MoveFocusEventArgs>(2);
			_templateProcessingDepth = 0;
		}

		#endregion Ctors

		#region Properties

		/// <summary>
		/// Only the interview on top of the engine's stack is live. The others ignore Update.
		/// </summary>
		public bool Suspended {
			get { return Engine.CurrentInterview != this; }
		}

		/// <summary>
		/// A popup interview is identified only by having a computation name.
		/// </summary>
		public bool IsPopup {
			get { return !string.IsNullOrEmpty(_computationName); }
		}

		public Navigator Navigator {
			get { return _navigator; }
		}

		public bool ProgressBarEnabled {
			get { return _engine.ProgressBarEnabled; }
		}

		public bool IsFirstEnabled {
			get { return _navigator.First != CurrentOutlineNode; }
		}

		public bool IsPreviousUnansEnabled {
			get { return _navigator.PreviousUnanswered != null; }
		}

		public bool IsPreviousEnabled {
			get { return _navigator.Previous != null; }
		}

		public bool IsNextEnabled {
			get { return true; }
		}

		public bool IsNextUnansEnabled {
			get { return _navigator.NextUnanswered != null; }
		}

		public bool IsLastEnabled {
			get { return _navigator.Last != CurrentOutlineNode; }
		}

		public bool InEditSpreadsheetRow {
			get {
				InterviewNode node = this.CurrentNode;
				return node != null && node.Type == InterviewNodeType.Iteration && (node as IterationNode).IsSpreadsheetRowInEditMode;
			}
		}

		public PreferenceCache PreferenceCache {
			get { return this.Engine.PreferenceCache; }
		}

		#endregion Properties

		#region Methods

		internal void BeginBulkAnswerChange()
		{
			this.Engine.BeginBulkAnswerChange();
		}

		internal void EndBulkAnswerChange(bool updateIfNecessary)
		{
			this.Engine.EndBulkAnswerChange(updateIfNecessary);
		}

		internal bool InBulkAnswerChange
		{
			get
			{
				return this.Engine.InBulkAnswerChange;
			}
		}

		public bool IsProcessing
		{
			get
			{
				return (_templateProcessingDepth > 0);
			}
		}

		/// <summary>
		/// IDs are indices into _pathCache. Out-of-range or negative IDs, including the -1 "none"
		/// value, give null.
		/// </summary>
		InterviewNodePath GetPathForId(int id) {
			if (id < 0 || id >= _pathCache.Count) {
				return null;
			}
			return _pathCache[id];
		}

		/// <summary>
		/// IDs are assigned by path, not by node instance. A rebuilt node at the same path gets the
		/// same ID, and IDs are never reused or removed.
		/// </summary>
		public int GetIdForNode(BaseInterviewNode node) {
			InterviewNodePath path = new InterviewNodePath(node);

			int index;
			if (!_pathIndex.TryGetValue(path, out index)) {
				index = _pathCache.Count;
				_pathCache.Add(path);
				_pathIndex[path] = index;
			}
			return index;
		}

		/// <summary>
		/// This changes the cached path in place. Because _pathIndex is keyed by path, a later
		/// GetIdForNode for the shifted path only finds this ID if the key's equality still matches
		/// after the change.
		/// </summary>
		public void OffsetIndicesForId(int id, int offsetAmount, int repeatLevel) {
			InterviewNodePath pathForId = this.GetPathForId(id);
			pathForId.OffsetIndex(offsetAmount, repeatLevel);
		}

		internal RuntimeOptionList GetRuntimeOptionsForVariable(MultipleChoiceVariable v, string templateName) {
			MultipleChoiceInfo info = _varInfo.GetInfo(v, templateName);
			return info.Options;
		}

		internal TrueFalseVariable GetNOTAProxyForDialog(Dialog d, int index) {
			DialogInfo info = _varInfo.GetInfo(d, this.CurrentTemplate.Name);
			return info.GetNOTAVariable(index);
		}

		/// <summary>
		/// Indexes the node and its item nodes by variable name and template. RegisterNode and
		/// UnregisterNode must be called in pairs, or lookups such as FindDialogByID and
		/// DoSetVarFlag will see stale nodes.
		/// </summary>
		internal void RegisterNode(InterviewNode node)
		{
			string templateName = node.TemplateOfOrigin.Name;
			VariableInfo vInfo = _varInfo.GetInfo(node.Variable, templateName);
			vInfo.InterviewNodes.Add(node);

			for (int i = 0; i < node.Dialog.VariableList.Count; i++)
			{
				Variable v = node.Dialog.VariableList[i] as Variable;
				if (v != null) {
					vInfo = _varInfo.GetInfo(v, templateName);
					vInfo.DialogItemNodes.Add(node.ItemNodes[i]);
				}
			}
		}

		internal void UnregisterNode(InterviewNode node)
		{
			if (node == null) return;
			string templateName = node.TemplateOfOrigin.Name;

			VariableInfo vInfo;
			for (int i = 0; i < node.Dialog.VariableList.Count; i++) {
				Variable v = node.Dialog.VariableList[i] as Variable;
				if (v == null) continue;

				// Clear any existing errors for this variable
				for (int j = 0; j < _validationErrors.Count; j++) {
					if (_validationErrors[j].ItemNode == node.ItemNodes[i]) {
						_validationErrors.RemoveAt(j);
						break;
					}
				}

				vInfo = _varInfo.GetInfo(v, templateName);
				vInfo.DialogItemNodes.Remove(node.ItemNodes[i]);
			}

			vInfo = _varInfo.GetInfo(node.Variable, templateName);
			vInfo.InterviewNodes.Remove(node);
		}

		/// <summary>
		/// Keeps at most one validation error per item node. A repeated error updates the value,
		/// and the UI is notified either way, since the message can change with the value.
		/// </summary>
		internal void AddDialogItemNodeError(DialogItemNode itemNode, string errorValue) {
			bool adding = true;

			// If the error exists for this node, update the error value and let the UI update
			foreach (DialogItemNodeError error in _validationErrors) {
				if (error.ItemNode == itemNode) {
					error.ErrorValue = errorValue;
					adding = false;
					itemNode.OnChangeErrorState(error);
					break;
				}
			}

			// Otherwise, add a new error
			if (adding) {
				DialogItemNodeError newError = new DialogItemNodeError(itemNode, errorValue);
				_validationErrors.Add(newError);

				// Give the UI an opportunity to update
				itemNode.OnChangeErrorState(newError);
			}
		}

		internal bool RemoveDialogItemNodeError(DialogItemNode itemNode) {
			// Look for the error for this node, and remove it
			for (int i = 0; i < _validationErrors.Count; i++) {
				DialogItemNodeError error = _validationErrors[i];
				if (error.ItemNode == itemNode) {
					_validationErrors.RemoveAt(i);

					// Give the UI an opportunity to update
					itemNode.OnChangeErrorState(null);

					return true;
				}
			}

			return false;
		}

		public bool HasValidationErrors()
		{
			return _validationErrors.Count > 0;
		}

		public string GetErrorText(string context)
		{
			return GetErrorText(context, ErrorNode != null, RequiredNode != null);
		}

		public string GetErrorText(string context,
									bool hasErrorText,
									bool hasRequired)
		{
			string text = "";
			if (hasErrorText)
				text += string.Format(Locale.GetStr("val_dlg_err" + context),
									  ErrorNode.Caption,
									  ErrorNode.ErrorText);
			if (hasRequired)
			{
				if (hasErrorText) text += "\r\n\r\n";
				text += string.Format(Locale.GetStr("val_req" + context),
									  RequiredNode.Caption);
			}
			return text;
		}

		internal string GetErrorValue(DialogItemNode itemNode) {
			for (int i = 0; i < _validationErrors.Count; i++) {
				if (_validationErrors[i].ItemNode == itemNode) {
					return _validationErrors[i].ErrorValue;
				}
			}
			return null;
		}

		/// <summary>
		/// Falls back to the declared type when no runtime info exists for the name. Unknown names
		/// give the default value 0.
		/// </summary>
		internal ValueType GetValueType(string varName) {
			VariableInfo vi = _varInfo.GetInfo(varName, CurrentTemplate.Name);
			ValueType valueType = 0;
			if (vi == null) {
				Variable v = GetComponentSafe<Variable>(varName);
				if (v != null) {
					valueType = v.ValueType;
				}
			} else {
				valueType = vi.ValueType;
			}
			return valueType;
		}

		internal bool VarIsMarked(string varName) {
			VariableInfo vi = _varInfo.GetInfo(varName, CurrentTemplate.Name);
			if (vi == null) {
				return false;
			}
			return vi.Marked;
		}

		/// <summary>
		/// Unmarked calls are ignored. A type is only recorded when marked is true.
		/// </summary>
		internal void SetValueType(string varName, ValueType valType, bool marked) {
			if (marked) {
				_varInfo.MarkVar(varName, valType);
			}
		}

		public int ResourcePaneInitialHeight
		{
			get { return _engine.ResourcePaneInitialHeight; }
		}

        public string GetResourceString(string key)
        {
            return Locale.GetStr(key);
        }

		#endregion Methods

		#region Internal Properties

		internal Engine Engine {
			get { return _engine; }
		}

		AnswerSet Answers {
			get { return _engine.Answers; }
		}

		#region Answer Handlers

		/// <summary>
		/// Decides how much of the interview an answer change invalidates. With no outline yet, or
		/// when the variable is unknown to the current template, everything is re-evaluated.
		/// Otherwise every template's info for the variable is checked: a full rebuild is needed
		/// for variables read by the interview script, not shown on a dialog, or inside a repeat
		/// answer. A dialog rebuild is needed for variables read by dialog scripts or belonging to
		/// a dialog.
		/// </summary>
		void Engine_AnswerChanged(object sender, AnswerChangedEventArgs e) {
			VariableInfo vInfo = null;

            // Trigger if the current variable name is under the current template or parent templates
            string currentTemplateName = _templateStack.Count > 0 ? CurrentTemplate.Name : null;

            if (!string.IsNullOrEmpty(e.VariableName))
            {
                vInfo = currentTemplateName != null ? _varInfo.GetInfo(e.VariableName, currentTemplateName) : null;
            }

            // In answer interview (not on the dialog), and the root node is not built, or there is
            // no vInfo then update everything
            if (_root == null || vInfo == null)
			{
				_interviewTriggered = true;
				_dialogTriggered = true;
                return;
			}

            foreach (string templateName in _varInfo.InfoBuckets.Keys)
            {
                vInfo = _varInfo.GetInfo(e.VariableName, templateName);
                if (vInfo != null)
                {
                    if (!_inInterview)
                    {
				        // Check for an interview re-trigger
                        if (vInfo.InterviewTrigger || vInfo.DialogItemNodes.Count == 0) {
					        // The Variable has been marked as an InterviewTrigger, so it was asked in the Interview,
					        // or it has not been asked on the dialog.
					        _interviewTriggered = true;
                        } else if ((_root.DescendantUpdateflags & DialogUpdateFlags.RepeatAnswer) != 0) {
                            _interviewTriggered = true;
                        }

				        // Check for a dialog re-trigger
				        if (!_inDialog) {
					        if (vInfo.DialogTrigger) {
						        _dialogTriggered = true;
					        }
					        else if (vInfo is DialogInfo) {
						        _dialogTriggered = true;
					        }
				        }
                    }

                    foreach (DialogItemNode idn in vInfo.DialogItemNodes)
                    {
                        // Check for a repeated IterationNode
                        if (RepeatIndices.AreEquivalent(idn.Parent.Indices, e.Indices))
                        {
                            // Set UpdateFlags on the DialogItemNode
                            DialogUpdateFlags flags;
                            // An answer counts as a script answer when it is written during a
                            // rebuild, a script or a bulk change, either in this interview or in
                            // the interview above it when this one is suspended. Anything else
                            // counts as a user answer.
                            if (InRebuild || _scriptStack.Count > 0 || _engine.InBulkAnswerChange) {
                                flags = DialogUpdateFlags.ScriptAnswer;
                            } else if (this.Suspended && (this.Engine.CurrentInterview.InRebuild || this.Engine.CurrentInterview._scriptStack.Count > 0 || this.Engine.CurrentInterview.InBulkAnswerChange)) {
				                flags = DialogUpdateFlags.ScriptAnswer;
                            } else {
                                flags = DialogUpdateFlags.UserAnswer;
                            }

                            if (idn.Required) {
                                flags |= DialogUpdateFlags.RequiredAnswer;
                            }
                            idn.SetUpdateFlags(flags);

                            // If this is a dialog, update the checkbox state in the dialog
                            if (vInfo.ValueType == ValueType.TrueFalse && vInfo is DialogInfo)
                            {
                                bool newStatus = false;
                                Answer answer;
                                TrueFalseValue tfValue;
                                if (e.ChangeType != ValueChangeType.BecameUnanswered &&
                                     Answers.TryGetAnswer(e.VariableName, ValueType.TrueFalse, out answer))
                                {
                                    tfValue = answer.GetValue<TrueFalseValue>(e.Indices);
                                    if (tfValue.IsAnswered)
                                    {
                                        newStatus = tfValue.Value;
                                    }
                                }
					            // Update the matching InterviewNode status as well
					            if (idn.Parent.Children.Count > 0 &&
                                    idn.Parent.Children[e.VariableName, idn.Parent.TemplateOfOrigin] != null) {
                                    idn.Parent.Children[e.VariableName, idn.Parent.TemplateOfOrigin].Active = newStatus;
					            }
                            }

                   			// Tabulate the answered status of this and cascade upward until we reach an IterationNode or
					        // an answered status no longer changes.
					        if (idn.Parent.Type == InterviewNodeType.Iteration
						        || (idn.Parent.Type == InterviewNodeType.Dialog && (idn.Parent).Indices.Length > 0)) {
						        InterviewNode parent = null;
                                AnsweredStatusTabulator originalStatus;
                                bool oldAnswer;
						        // Walks up from the item's node, recomputing the answered status.
						        // It stops at the first node whose status did not change or at the
						        // first iteration. Only a change that reaches an iteration
						        // requires a full interview update.
						        do {
							        parent = parent == null ? (idn.Parent) : (parent.Parent as InterviewNode);
							        originalStatus = parent.AnsStatus;
                                    oldAnswer = originalStatus.IsAnswered;
							        parent.TabulateAnsweredStatus();
						        } while (oldAnswer != parent.AnsStatus.IsAnswered && parent.Type != InterviewNodeType.Iteration);

						        if (parent.Type == InterviewNodeType.Iteration && oldAnswer != parent.AnsStatus.IsAnswered) {
							        _interviewTriggered = true;
						        }
					        }
                        }
                    }
                }
            }

			// Update the interview now, but only if this current interview is not suspended (i.e. not a popup), not in a bulk
			// answer change, not in the middle of an update, and not in the middle of executing template code.
			if (!_engine.InBulkAnswerChange && !Suspended && _templateProcessingDepth == 0)
				Update();
		}

		#endregion Answer Handlers

		internal Template CurrentTemplate {
			get { return _templateStack.Peek(); }
		}

		// The node that the user is currently looking at
		public InterviewNode CurrentNode {
			get { return _curNode; }
		}

		// The node that was just exited by the user, or the one that was last on the dialog when the 
		// interview is re-evaluated (this is just the ID of the Node, not the Node itself)
		internal int CurrentNodeId {
			get { return _newNodeId; }
		}

		// Get the node that should be highlighted in the outline.  This node handles the situations where a
		// repeat iteration has been exited and should be highlighted instead of the invisible repeat node.
		public InterviewNode CurrentOutlineNode {
			get {
				if (_curNode != null) {
					if (_curNode.IsSpreadsheetRowInEditMode) {
						return _curNode;
					}
					if (_curNode.IsSpreadsheetRow) {
						return ((_curNode.Parent as RepeatNode).IsOnParent ? (_curNode.Parent.Parent as InterviewNode) : (_curNode.Parent as InterviewNode));
					}
				}

				return _curNode;
			}
		}

		// The node whose Required property is responsible for the Required X displayed in the window
		// caption.  It's okay for this to be null, which indicates that there are no unanswered Required nodes.
		public InterviewNode RequiredNode {
			get { return _reqNode; }
		}

		// The node whose ErrorText property is responsible for the Error X displayed in the window
		// caption.  It's okay for this to be null, which indicates that there are no unanswered errors.
		public InterviewNode ErrorNode {
			get { return _errNode; }
		}

		// The node whose Required status displayed the Required X in the window caption
		// before the most recent evaluation of the interview.
		public InterviewNode OldRequiredNode {
			get { return _reqNodeOld; }
		}

		// The node whose ErrorText displayed the Error X in the window caption
		// before the most recent evaluation of the interview.
		public InterviewNode OldErrorNode {
			get { return _errNodeOld; }
		}

		/// <summary>
		/// Both the node gaining and the node losing the Required mark are flagged, so both redraw.
		/// When the node is unchanged, no flags are set.
		/// </summary>
		internal void SetRequiredNode(InterviewNode node) {
			if (node != _reqNodeOld) {
				if (node != null) {
					node.SetUpdateFlags(DialogUpdateFlags.NodeRequired);
				}
				if (_reqNodeOld != null) {
					_reqNodeOld.SetUpdateFlags(DialogUpdateFlags.NodeRequired);
				}
			}
			_reqNode = node;
			_reqNodeWasSet = true;
		}

		/// <summary>
		/// The new error node is always flagged, and the previous one only when it changes.
		/// </summary>
		internal void SetErrorNode(InterviewNode node) {
			if (node != null) {
				node.SetUpdateFlags(DialogUpdateFlags.NodeError | DialogUpdateFlags.HasError);
			}
			if (node != _errNodeOld && _errNodeOld != null) {
				_errNodeOld.SetUpdateFlags(DialogUpdateFlags.NodeError | DialogUpdateFlags.HasError);
			}
			_errNode = node;
			_errNodeWasSet = true;
		}

		// The node being built in the outline during a re-evaluation of the interview.  This
		// does not apply to the dialog tree, as it is built after the outline and may involve
		// a partial re-evaluation of the interview.
		internal BaseInterviewNode CurrentBuildNode {
			get {
				if (!InRebuild) {
					throw new InvalidOperationException("Current Build Node cannot be retrieved unless an interview rebuild is in progress.");
				}
				return _outlineStack.Peek();
			}
		}

		// An interview rebuild is in progress
		internal bool InRebuild
		{
			get { return _outlineStack.Count > 0; }
		}

		// This is a full interview evaluation (not just dialog-only rebuild)
		internal bool InFullRebuild
		{
			get { return _inInterview; }
		}

		// The root of the outline.
		// To see the dialog tree for the current dialog, use CurrentNode.Parent.
		// To see the current outline node, use CurrentOutlineNode.
		// If not interested in the outline, you can ignore Root
		// and use CurrentNode.Parent to get the dialog tree for the current dialog.
		// "Parent" and "Children" properties work together to navigate up and down
		// the dialog tree (treat the dialog tree like a view of the outline).
		public RootNode Root {
			get { return _root; }
		}

		public int SinglePageReturnId {
			get { return _ancestorOnSinglePage; }
		}

		public bool NextFollowsOutline {
			get { return _engine.NextFollowsOutline; }
		}
		#endregion Internal Properties

		#region Internal Methods

		/// <summary>
		/// A spreadsheet item does not move the current node. Only the focus notification is
		/// queued.
		/// </summary>
		internal void TriggerFocusEnter(DialogItemNode node, string optionName, FocusDirection direction) {
			if (!node.IsSpreadsheet) {
				this.SetFocusNode(node.Parent);
			}
			_focusEnterQueue.Add(new MoveFocusEventArgs(node, optionName, direction));
			_focusTimer.Start();
		}

		/// <summary>
		/// Also fires when only the ID differs. IDs come from node paths, so a rebuilt node at the
		/// same path keeps its ID, and a reused node can get a new one. Implicit answer processing
		/// runs on every change of focus node.
		/// </summary>
		internal void SetFocusNode(InterviewNode node) {
			if (_curNode != node || _newNodeId != node.ID) {
				_prevNodeId = _newNodeId;
				_curNode = node;
				_newNodeId = node.ID;
				_curNode.DoImplicitAnswerProcessing();
			}
		}

		/// <summary>
		/// Focus-entering notifications wait until no dialog refresh is pending. Otherwise the
		/// controls being focused could be replaced by the refresh. The queue is processed in order
		/// and cleared as a whole.
		/// </summary>
		private void _focusTimer_Tick(object sender, EventArgs e) {
			if (_refreshDialogTimer.IsEnabled) {
				return;
			}

			_focusTimer.Stop();
			_focusEnterQueue.ForEach((focused) => {
				focused.ItemNode.OnFocusEntering(focused.OptionName, focused.Direction);
				if (!focused.ItemNode.IsSpreadsheet && MoveFocus != null) {
					MoveFocus(focused.ItemNode, focused);
				}
			});
			_focusEnterQueue.Clear();
		}

		private void OnNavigated(bool moveFocus, bool performScroll) {
			if (Navigated != null) {
				Navigated(this, new NavigatedEventArgs(moveFocus, performScroll));
			}
		}

		/// <summary>
		/// Return the DialogItemNode that currently has focus.
		/// </summary>
		/// <returns>A DialogItemNode object representing the control that currently has focus, or null if none have focus.</returns>
		/// <remarks>A DialogItemNode represents a control, and a slightly higher layer of abstraction than a Widget. For a given variable / control, the DialogItemNode would typically contain the question text of the variable as its label, while the corresponding widget might include input controls to the right of the label.</remarks>
		public DialogItemNode GetFocusItem() {
			DialogItemNode focusItem = null;
			InterviewNode curNode = this.CurrentNode;
			if (curNode != null) {
				focusItem = curNode.GetFocusedItemNode();
			}
			return focusItem;
		}

		/// <summary>
		/// Clears the DialogItemNode that currently has focus.
		/// </summary>
		public void ClearFocusItem() {
			InterviewNode curNode = this.CurrentNode;
			if (curNode != null) {
				curNode.ClearFocusedItemNode();
			}
		}

		public void IgnoreNextFocus() {
			_ignoreNextSetFocus = true;
		}

		internal bool IgnoringNextFocus() {
			if (_ignoreNextSetFocus) {
				_ignoreNextSetFocus = false;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Clears the per-evaluation stacks and paragraph numbers, and creates the root on first
		/// use. The repeat stack is not cleared here; Update does that through ClearRpt.
		/// </summary>
		private void PrepareForFullUpdate() {
			_templateStack.Clear();
			_unansStack.Clear();
			_scriptStack.Clear();
			ClearParaNum();
			_engine.AskNone = false;

			if (_root == null) {
				_root = new RootNode(this);
			}
		}

		/// <summary>
		/// Evaluates a template's interview into the existing outline without resetting the trigger
		/// or usage flags that Update resets.
		/// </summary>
		internal void TryProcessTemplate(string templateName, string assemblyName) {
			PrepareForFullUpdate();
			_outlineStack.Push(_root);
			_root.Children.ClearUpdated();

			// Evaluate the interview
			ProcessScript(templateName, assemblyName, null);

			_outlineStack.Pop();
		}

		/// <summary>
		/// Runs one template's interview, or, when computationName is set, only that computation.
		/// Returns true when the run left no template to load (CheckForNewInserts). In that case,
		/// automatic hiding is applied to what has been built; otherwise the full re-evaluation is
		/// triggered again, to run once the templates have loaded.
		/// </summary>
		internal bool ProcessScript(string templateName, string assemblyName, string computationName) {
			bool inserted = false;
			Template tpl;
			if (_engine.TryGetTemplate(templateName, assemblyName, out tpl)) {
				_templateStack.Push(tpl);
				_templateProcessingDepth++;
				if (computationName == null) {
					// Regular interview

					// Keep track so we can ensure there's no infinite insert loop
					tpl.InsertDepth++;
					// InsertDepth counts nested runs of the same template. More than 20 is treated
					// as an endless insert loop and aborts with an engine error.
					if (tpl.InsertDepth > 20) {
						throw new EvmeDexIntrinsicException(Locale.GetStr("err_insrtlev"));
					}

					// Just execute the interview of the template (DO NOT recurse)
					if (_inUsagePass && tpl.HasTemplateInterview)
						tpl.RunTemplateInterview();
					else
						tpl.RunInterview();
					tpl.InsertDepth--;
				} else {
					// Computation insert

					// Make sure there's actually a computation with the specified name
					// If there is, execute it
					ComputedVariable svar = GetComponentSafe<ComputedVariable>(computationName);
					if (svar != null) {
						// Push and pop the Unans flag so that any inserted Computations start out answered.
						PushUnans();
						svar.EvaluateScript();
						PopUnans();
					}
				}
				_templateProcessingDepth--;
				_templateStack.Pop();

				// See if the inserts consume more templates
				inserted = _engine.CheckForNewInserts();
			}

			// If we still need more templates, wait until everything loads and then recalculate our data
			if (inserted) {
				if (_engine.AutoInterviews) {
					AutoHideDialogs(_root);
				}
			} else {
				_interviewTriggered = true;
			}
			return inserted;
		}

		internal bool CanUpdate {
			get { return _templateProcessingDepth == 0; }
		}

		internal void ClearRpt()
		{
			while (_engine.InRpt)
			{
				_engine.PopRpt();
			}
		}

		public void Update()
		{
			Update(true);
		}

		/// <summary>
		/// Runs a full evaluation of the interview, a dialog-only evaluation, or both, depending on
		/// the trigger flags. It then publishes outline, status and dialog refreshes. Suspended
		/// interviews (not on top of the engine's stack) never update.
		/// </summary>
		public void Update(bool bClearRepeatStack) {
			if (this.Suspended) {
				return;
			}
			// A re-triggered pass is a continuation of the previous call. It skips
			// OnBeforeInterviewUpdate, and the timing counters keep their values so the pass is
			// reported as part of the same update.
			if (_reTriggered) {
				_reTriggered = false;
			}
			else {
				_engine.OnBeforeInterviewUpdate();
				_tickCountDialogUpdate = 0;
				_tickCountFullUpdate = 0;
				_tickCountUsageUpdate = 0;
				_tickCountStatusUpdate = 0;
			}

			// Non-popup interviews always open in Single Page mode, and we are not saving that info.
			// Template interviews, however, should respect the single page mode from their owner.
			if (!_singlePageMode.HasValue) {
				// Skip(1).ElementAt(0) is the interview just below this one on the stack. A popup
				// inherits its owner's page mode, while a top-level interview takes the
				// preference. This is decided only once per interview.
				if (this.Engine.InterviewStack.Count > 1) {
					_singlePageMode = this.Engine.InterviewStack.Skip(1).ElementAt(0).IsSinglePage;
				}
				else {
					_singlePageMode = this.PreferenceCache.SinglePageOnInitially;
				}
			}

			// Clear lingering info
			if (bClearRepeatStack)
				ClearRpt();
			while (_templateStack.Count > 0)
				_templateStack.Pop();

			try {
				_inUpdate = true;

				// Evaluate the interview for variable usage, which affects the next call to ProcessScript
				if (this.Engine.AutoInterviews && _interviewTriggered)
					VarUsagePass();

				if (this.Engine.AllTemplatesLoaded) {
					// When a full evaluation runs, the current node was reset to null, so the
					// dialog pass must start from the outline node that InitCurrentNode picks.
					// Otherwise it rebuilds from _curNode.
					bool currentNodeSet = _interviewTriggered;

					// Do a full interview update (only do this when the _interviewTriggered flag is set)
					if (_interviewTriggered) {
						_tickCountFullUpdate = Environment.TickCount;

						// Reset the usage flags
						_varInfo.Reset(VariableInfoFlags.InterviewTrigger | VariableInfoFlags.AddedToInterview
							| VariableInfoFlags.WasSet | VariableInfoFlags.DialogTrigger,
							IndexedVariableInfoFlags.None);

						PrepareForFullUpdate();
						_curNode = null;

						// Evaluate the interview
						_inInterview = true;
						_outlineStack.Push(_root);
						_root.Children.ClearUpdated();
						this.ComputationInsertTracker = null;
						ProcessScript(_templateName, _assemblyName, _computationName);
						// Trim drops children that were not updated by this pass, which is why
						// ClearUpdated is called before ProcessScript.
						_root.Children.Trim();
						_outlineStack.Pop();
						_inInterview = false;

						// Re-evaluate, if necessary
						if (this.Engine.AllTemplatesLoaded) {
							_interviewTriggered = false;
							_dialogTriggered = true;
						}
						else if (_prevNodeId > 0) {
							_dialogTriggered = false;
							_curNode = FindDialogByID(_prevNodeId, true);
						}

						_tickCountFullUpdate = Environment.TickCount - _tickCountFullUpdate;
					}

					// Evaluate the dialog
					if (_dialogTriggered && this.Engine.AllTemplatesLoaded) {
						_tickCountDialogUpdate = Environment.TickCount;

						if (InitCurrentNode()) {
							_inDialog = true;
							ProcessBranch(currentNodeSet ? CurrentOutlineNode : _curNode);
							_inDialog = false;
						}
						_dialogTriggered = false;

						// An answer change during a dialog-only pass can ask for a full
						// evaluation. The pass then recurses through Update below instead of
						// publishing a half-evaluated state.
						if (_interviewTriggered && !currentNodeSet) {
							_reTriggered = true;
						}

						_tickCountDialogUpdate = Environment.TickCount - _tickCountDialogUpdate;
					}
				}
				_inUpdate = false;

				// See if we have to reevaluate the interview
				if (_reTriggered) {
					Update();
				}
				else {
					// Update the answered status, if necessary
					if (this.Engine.AllTemplatesLoaded) {
						_engine.OnChangeUIState(UIState.Ready, null);
						UpdateAnsweredStatus();

						// Update the navigation structure now that we have completed the interview
						_navigator.Update();

						// Tell the outline to update
						if (_curNode != null) {
							// The template and repeat scope of the current node are left active
							// after the update. Expressions evaluated later by the UI then resolve
							// against that node's template and iteration.
							_templateStack.Push(_curNode.TemplateOfOrigin);
							SyncRepeatStackWithNode(_curNode);
						}
						int curOutlineNodeId = (this.CurrentOutlineNode == null ? -1 : this.CurrentOutlineNode.ID);
						bool currentNodeChanged = (curOutlineNodeId != _prevOutlineNodeId);

						if (RefreshOutline != null) {
							RefreshOutline(this, new RefreshInterviewEventArgs(_root.UpdateFlags|_root.DescendantUpdateflags, currentNodeChanged, _tickCountFullUpdate, _tickCountDialogUpdate, _tickCountUsageUpdate, _tickCountStatusUpdate));
						}

						// The outline flags are cleared right after the outline event. The dialog
						// flags are kept until the deferred dialog refresh has picked them up.
						_root.ClearUpdateFlags(DialogUpdateFlags.AllOutlineRelated);

						// Update the dialog.
						BeginDisplayUpdate(currentNodeChanged);

						_prevNodeId = _newNodeId;
						if (_curNode != null) {
							_prevOutlineNodeId = curOutlineNodeId;
						}

						// Call any Interview Updated events
						_engine.OnAfterInterviewUpdate();
					}
					else {
						_engine.OnChangeUIState(UIState.Busy, "Please wait while additional components are downloaded...");
					}
				}
            } catch (Exception e) {
				_inUpdate = false;
				// A template that threw left its run counted: clear the counts, or no update would
				// run again and later runs would pass the insert limit.
				_templateProcessingDepth = 0;
				foreach (Template tpl in _templateStack) {
					tpl.InsertDepth = 0;
				}
                string text = e.Message;
				if (!(e is EvmeDexIntrinsicException)) {
					if (e.InnerException != null) {
						e = e.InnerException;
						if (e is System.Reflection.TargetInvocationException && e.InnerException != null) {
							e = e.InnerException;
						}
						text += " (" + e.Message + ")";
					}
					text += "\r\n\r\n" + e.StackTrace;
				}
                _engine.OnChangeUIState(UIState.Error, text);
            }
		}

		/// <summary>
		/// Merges the new flags into the refresh that is still pending. Several updates before the
		/// timer fires therefore produce one dialog refresh with the union of flags, and "current
		/// node changed" stays set if any of them set it.
		/// </summary>
		internal void BeginDisplayUpdate(bool currentNodeChanged) {
			_dialogRefreshEventArgs = new RefreshInterviewEventArgs(_dialogRefreshEventArgs.UpdateFlags | _root.UpdateFlags | _root.DescendantUpdateflags, _dialogRefreshEventArgs.CurrentNodeChanged || currentNodeChanged, _tickCountFullUpdate, _tickCountDialogUpdate, _tickCountUsageUpdate, _tickCountStatusUpdate);
			// During navigation, a refresh that follows the previous one within 300 ms is delayed
			// by 300 ms. Otherwise it runs on the next dispatcher tick.
			if (_navigateInProgress && (DateTime.Now - _lastDialogRefresh).TotalMilliseconds < 300) {
				// Give the browser a chance to display a message if it's busy updating the outline.
				_refreshDialogTimer.Interval = new TimeSpan(0, 0, 0, 0, 300);
			} else {
				_refreshDialogTimer.Interval = new TimeSpan(0);
			}
			_refreshDialogTimer.Start();
			_lastDialogRefresh = DateTime.Now;
		}

		/// <summary>
		/// Publishes the merged dialog refresh and resets the accumulated flags. Navigated and the
		/// script navigated callback only fire for refreshes started by a navigation, and the focus
		/// and scroll requests go back to their defaults afterwards.
		/// </summary>
		private void _refreshDialogTimer_Tick(object sender, EventArgs e) {
			
			_refreshDialogTimer.Stop();

			if (RefreshDialogContent != null) {
				RefreshDialogContent(this, _dialogRefreshEventArgs);
			}
			_dialogRefreshEventArgs.UpdateFlags = DialogUpdateFlags.None;
			_dialogRefreshEventArgs.CurrentNodeChanged = false;
			_root.ClearUpdateFlags(DialogUpdateFlags.All);

			if (_navigateInProgress) {
				this.OnNavigated(_moveFocus, _performScroll);
			}
			_moveFocus = true;
			_performScroll = true;

			if (_navigateInProgress) {
				_navigateInProgress = false;
				_engine.DoNavigatedJSAPI(this.CurrentOutlineNode);
			}
		}

		/// <summary>
		/// A dry run over the root template that only records which variables are used, for
		/// automatic hiding and graying. _inUsagePass must be set after the Used flags are reset.
		/// While it is set, value reads mark usage, reads are not cut short by Unans, and PushRpt
		/// runs one extra iteration.
		/// </summary>
		bool VarUsagePass()
		{
			_tickCountUsageUpdate = Environment.TickCount;
			_inUsagePass = true;        // We MUST set this _after_ clearing the last set of flags
            _varInfo.Reset(VariableInfoFlags.None, IndexedVariableInfoFlags.Used);
			PrepareForFullUpdate();
			bool inserted = ProcessScript(_engine.RootTemplateName,
										  _engine.RootAssemblyName,
										  null);
			_inUsagePass = false;

			_tickCountUsageUpdate = Environment.TickCount - _tickCountUsageUpdate;
			return inserted;
		}

		/// <summary>
		/// Hides dialogs whose variables are unused, working post-order so a repeat or parent sees
		/// its children's AutoHidden state before deciding. A repeat is hidden only if every
		/// iteration is hidden. An ordinary dialog is hidden only if it has at least one variable
		/// and every variable is gray, hidden, or unused at the node's indices. Child dialog items
		/// do not count as unused.
		/// </summary>
		void AutoHideDialogs(BaseInterviewNode node) {

			// Evaluate the children first, so inner dialogs are evaluated before their parents
			foreach (InterviewNode child in node.Children) {
				AutoHideDialogs(child);
			}

			// Skip the root node
			if (node.Type == InterviewNodeType.Root) {
				return;
			}

			// Determine whether this dialog should be automatically hidden
			bool useAutoHiding = false, varsFound;
			Dialog dlg;
			if (node is InterviewNode) {
				useAutoHiding = (node as InterviewNode).Dialog.HideIfVarsUnused;
			}

			if (useAutoHiding) {
				bool hideDialog = true;
				InterviewNode iNode = node as InterviewNode;

				// A repeat dialog should only be hidden if ALL if its children will be hidden
				if (node.Type == InterviewNodeType.Repeat) {
					foreach (InterviewNode child in iNode.Children) {
						hideDialog = hideDialog && child.AutoHidden;
					}
					iNode.AutoHidden = hideDialog;
				}
				else {
					// Determine if the dialog has the appropriate variables
					varsFound = false;
					foreach (DialogItemNode din in iNode.ItemNodes) {
						// Skip Help and Resource nodes
						if (din.DialogItem is Variable) {
							varsFound = true;
							VariableInfo vi = _varInfo.GetInfo(din.DialogItem.Name,
								iNode.TemplateOfOrigin.Name);
							hideDialog = hideDialog && (din.Gray || din.Hidden ||
								din.DialogItem.Type != DialogItemType.Dialog && !vi.GetUsed(iNode.Indices));
							if (!hideDialog) {
								// Short circuit--no need to check the rest of the nodes
								break;
							}
						}
					}
					// Make sure we have at least one variable
					iNode.AutoHidden = (hideDialog && varsFound);
				}
				// The hidden state of a nested dialog is applied as an AutoHide on the item that
				// stands for it in the parent dialog. It runs inside the parent's answer-source
				// script frame, because DoSetVarFlag locates its target through TopDialogScript.
				// The NOTA state of the parent item is then recomputed.
				if (iNode.Parent is DialogNode) {
					DialogNode parent = iNode.Parent as DialogNode;
					dlg = parent.Dialog;
					_templateStack.Push(parent.TemplateOfOrigin);

					// Evaluate the script of the evaluating dialog as though it was asked
					PushScript(dlg.Name, ScriptType.Dialog);
					AutoHideVar(iNode.Dialog.Name, iNode.AutoHidden);
					PopScript();
					_templateStack.Pop();

					// Reevaluate the NOTA relationships
					parent.ItemNodes[iNode.Dialog.Name].AfterScriptEvaluation();
				}
			}
		}

		internal void AddToVarUsageList(Variable v, int[] rptIdx) {
			// Mark the variable's usage flag
			_varInfo.GetInfo(v, CurrentTemplate.Name).SetUsed(true, rptIdx);

			// If the variable has a containing dialog, mark it usage flag as well
			if (v.Parent != null) {
				_varInfo.GetInfo(v.Parent, CurrentTemplate.Name).SetUsed(true, rptIdx);
			}
		}

		/// <summary>
		/// Rebuilds only the part of the outline starting at intNode, for a dialog-only update. The
		/// node is rebuilt under its real parent, or under its owner when it was asked implicitly.
		/// Nodes that were asked implicitly before it at the root are also cleared, so they can be
		/// added again.
		/// </summary>
		void ProcessBranch(InterviewNode intNode) {

			if (intNode == null) throw new ArgumentNullException("intNode");

            _templateStack.Push(intNode.TemplateOfOrigin);

            _templateProcessingDepth++;

			// We start with the CurrentNode, and build a sub-tree of nodes that will replace the 
			// existing one.  We build the tree up until the node is NOT asked on the dialog.
			// If we eventually get all the way to the Variable itself, then we use the existing
			// branch, and all of _its_ children.  If we exit the loop before getting to the Variable,
			// we nuke the rest of the dialog tree, and trim the outline tree, replacing it with what
			// we just determined up to the point.
			_outlineStack.Push(intNode.AskedImplicitly ? intNode.Owner : intNode.Parent);

			// Clear the AddedToInterview flag for the Dialog
			_varInfo.ClearAddedToInterview(intNode);

			// Properly set the children collection to update and nuke any obsolete branches. 
			// Any branches that are nuked will have their DialogTrigger and InterviewTrigger flags cleared.
			BaseInterviewNode targetParent = intNode.Parent;
			targetParent.Children.PrepareToUpdate(intNode);

            // Also, clear AddedToInterview on any asked by implication nodes
            int firstImplied, lastImplied;
            InterviewNode referenceNode = null;
            intNode.FindNodesAskedImplicitly(out firstImplied, out lastImplied);

            // We need this reference node in case we blow away the node in the root.  This happens when
            // an AskImplicitly node is built in the root, and it doesn't get asked.
            if (targetParent.Type != InterviewNodeType.Root) {
                referenceNode = _root.Children[lastImplied];
            }

            _root.Children.PrepareToUpdate(firstImplied);

            // CAREFUL HERE - never clear AddedToInterview on the actual node being updated, or odd
            // things happen.
            for (int i = firstImplied; i < lastImplied; i++) {
                _varInfo.ClearAddedToInterview(_root.Children[i]);
            }

			// Manage the scope of the repeat indices
			SyncRepeatStackWithNode(intNode);

			// Construct the subtree
			// If there are any children that were asked, evaluate them and add them, too
			DefineInterviewNode(intNode.Variable, intNode.AskedImplicitly, (intNode.Type == InterviewNodeType.Iteration && intNode.New == true));

			// Remove any old elements after the root update range, and then trim off any other stale elements that may
			// exist in the update range (but don't touch top level elements like the cover page).
			if (targetParent.Type != InterviewNodeType.Root) {
				_root.Children.RemoveUntil(referenceNode);
			}
			targetParent.Children.FinishUpdating();
			_root.Children.FinishUpdating();

			// Flags every ancestor so the outline and dialog both redraw the rebuilt branch.
			intNode.SendUpdateFlagsUpstream(DialogUpdateFlags.All, true);
			ClearRpt();

            _outlineStack.Pop();

            _templateProcessingDepth--;

            _templateStack.Pop();
        }

		/// <summary>
		/// Pushes one repeat frame per enclosing iteration, outermost first, through the recursion
		/// to the parent. For example, an iteration at {1, 2} leaves frames with Index 1 and 2. The
		/// frames are added on top of whatever is already on the stack.
		/// </summary>
		internal void SyncRepeatStackWithNode(InterviewNode intNode) {
			if (intNode == null) {
				throw new ArgumentNullException("intNode");
			}
			InterviewNode parent = intNode.Parent as InterviewNode;
			if (parent != null) {
				SyncRepeatStackWithNode(parent);
			}
			if (intNode.Type == InterviewNodeType.Iteration) {
				PushRpt(intNode.Variable.Name);
				CurrentIndex = intNode.Indices[intNode.Indices.Length - 1];
			}
		}

		/// <summary>
		/// Recomputes the Required and Error nodes. If this pass set no required node, the old one
		/// is kept while its requirement is still enforceable. If no error node was set, the old
		/// error node is kept while it is still a direct root child.
		/// </summary>
		void UpdateAnsweredStatus() {
			int startTime = Environment.TickCount;

			//  Save off the old nodes, then clear for the new check
			_reqNodeOld = _reqNode;
			_errNodeOld = _errNode;
			_reqNode = null;
			_reqNodeWasSet = false;
			_errNode = null;
			_errNodeWasSet = false;

			_root.UpdateAnsweredStatus(false);
			if (!_reqNodeWasSet && _reqNodeOld != null && _reqNodeOld.RequiredIsEnforcable) {
				_reqNode = _reqNodeOld;
			}
			if (!_errNodeWasSet && _errNodeOld != null && Root.Children.IndexOf(_errNodeOld) >= 0) {
				_errNode = _errNodeOld;
			}
			if (RefreshInterviewProgress != null) {
				RefreshInterviewProgress(this, new RefreshInterviewProgressEventArgs(AnsweredCount, TotalCount, _reqNode != null, _errNode != null));
			}

			_tickCountStatusUpdate += Environment.TickCount - startTime;
		}

		internal bool WantProgressNotifications {
			get { return RefreshInterviewProgress != null; }
		}

		/// <summary>
		/// These counts keep navigation and progress disabled before the outline exists.
		/// </summary>
		public int UnansweredCount {
			get {
				int i;
				if (Root == null) {
					i = 1;  // The interview is not loaded yet, fake as if there's one unanswered question to disable navigation and progress.
				} else {
					i = Root.AnsStatus.UnansweredCount;
				}
				return i;
			}
		}

		public int AnsweredCount {
			get {
				int i;
				if (Root == null) {
					i = 0; // The interview is not loaded yet, fake as if there no answered questions to disable navigation and progress.
				} else {
					i = Root.AnsStatus.AnsweredCount;
				}
				return i;
			}
		}

		public int TotalCount {
			get {
				int i;
				if (Root == null) {
					i = 1;  // The interview is not loaded yet, fake as if there's one question to disable navigation and progress.
				} else {
					i = Root.AnsStatus.TotalCount;
				}
				return i;
			}
		}

		public bool HasRequiredUnansweredQuestions {
			get { return _reqNode != null; }
		}

		public bool HasErrorText {
			get { return _errNode != null; }
		}

		/// <summary>
		/// For example, {"Answered":3,"Total":5,"State":1}. State 2 means required questions are
		/// still unanswered, 0 means all questions are answered, and 1 means anything else.
		/// </summary>
		public string Progress() {
			return "{" +
				string.Format("\"Answered\":{0},\"Total\":{1},\"State\":{2}",
					AnsweredCount.ToString(), TotalCount.ToString(),
					HasRequiredUnansweredQuestions ? "2" : (AnsweredCount >= TotalCount ? "0" : "1")) +
				"}";
		}

		// The first node in the interview that is shown in the outline.  All nodes up to this point
		// are answer source only, so the user should not be prompted for them.  This matters when
		// starting the interview and when FirstRootChild is removed.
		internal InterviewNode FirstRootChild {
			get {
				InterviewNode child = null;
				for (int i = 0; i < _root.Children.Count; i++) {
					child = _root.Children[i];
					if (child.ShowInOutline) {
						break;
					}
					child = null;
				}
				return child;
			}
		}

		/// <summary>
		/// Picks the node to show: the one with _newNodeId if it still exists (closest match
		/// otherwise), else the first outline node. IDs of 0 or below count as "no selection". A
		/// repeat is replaced by its first focusable iteration. It returns false and clears the ID
		/// when nothing is asked. A top-level interview additionally reports this as an engine
		/// error.
		/// </summary>
		bool InitCurrentNode() {
			InterviewNode newCurrentNode, firstRootNode = FirstRootChild;

			if (firstRootNode != null) {
				if (_newNodeId > 0) {
					// Try to find dialog node for the specified ID.
					if (_curNode != null && _curNode.ID == _newNodeId) {
						newCurrentNode = _curNode;
					}
					else {
						newCurrentNode = FindDialogByID(_newNodeId, true);
					}
				}
				else {
					// There is no ID, use the FirstRootChild
					newCurrentNode = firstRootNode;
				}

				// If we didn't find the desired node, default to FirstRootChild
				if (newCurrentNode == null) {
					newCurrentNode = firstRootNode;
				}

				// Update the current node
				if (newCurrentNode != _curNode) {
					if (newCurrentNode.Type == InterviewNodeType.Repeat) {
						newCurrentNode = (newCurrentNode as RepeatNode).GetFirstFocusableNode();
					}
					_curNode = newCurrentNode;
				}

				// Process AnswerSource items if this node is implicit
				if (_newNodeId <= 0) {
					_curNode.DoImplicitAnswerProcessing();
				}
				_newNodeId = _curNode.ID;
			}
			else {
				// Nothing asked - this is a boilerplate interview
				_curNode = null;
			}

			if (_curNode == null) {
				_newNodeId = -1;
				if (!IsPopup) {
					// Non-popup interviews need to know this is an error condition: Update's catch hands it to the page as ChangeUIState Error.
					throw new EvmeDexIntrinsicException(GetResourceString("err_noint"));
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Looks a node up from a stable ID. The ID must have been handed out by GetIdForNode, or
		/// the lookup of its path fails. For a dialog, the live node with that exact ID is
		/// preferred. For a plain variable, the first registered node is taken. As a last resort,
		/// the path is walked from the root.
		/// </summary>
		public InterviewNode FindDialogByID(int id, bool returnClosestIfNotFound) {
			InterviewNode node = null;
			InterviewNodePath path = GetPathForId(id);
			string dlgName = path.DialogName;
			VariableInfo vInfo = _varInfo.GetInfo(dlgName, path._template.Name);

			// If we have more than one dialog instance, find the one that is in the interview just now
			if (vInfo is DialogInfo) {
				int pos, count = vInfo.InterviewNodes.Count;
				for (pos = 0; pos < count; pos++) {
					if (vInfo.InterviewNodes[pos].ID == id) {
						break;
					}
				}
				if (pos < count) {
					node = vInfo.InterviewNodes[pos];
				}
			}
			else if (vInfo.InterviewNodes.Count > 0) {
				node = vInfo.InterviewNodes[0];
			}

			// If we still don't have a match, recursively search the tree
			if (node == null) {
				node = path.FindNode(_root, returnClosestIfNotFound) as InterviewNode;
			}

			return node;
		}

		/// <summary>
		/// Switches between single-page and paged modes. This is refused while validation errors
		/// exist, with the reason in errMessage. Leaving a spreadsheet row edit in single-page mode
		/// can navigate back to the spreadsheet.
		/// </summary>
		public bool SetPageMode(PageMode mode, ref string errMessage, bool navigateIfNecessary) {
			// Do not allow the view to change if there are validation errors
			if (HasValidationErrors()) {
				errMessage = Locale.GetStr("val_err");
				return false;
			}

			// Remember whether an item currently has focus, so focus can be restored after navigating.
			bool wasFocusTimerRunning = (GetFocusItem() != null);
			_singlePageMode = (mode == PageMode.SinglePage);

			if (this.PageModeChanging != null) {
				this.PageModeChanging(this, new PageModeChangingEventArgs(mode));
			}

			if (mode == PageMode.SinglePage) {
				if (_curNode.IsSpreadsheetRowInEditMode) {
					(_curNode as IterationNode).EndRowEdit();
					if (navigateIfNecessary) {
						GotoDialog(_curNode.Parent as RepeatNode, errMessage, wasFocusTimerRunning, true, (success, msg) => { });
					}
				}
				_root.DirtySinglePage();
			}
			else {
				_curNode.SetUpdateFlags(DialogUpdateFlags.All);
				_curNode.SendUpdateFlagsUpstream(DialogUpdateFlags.All, true);
			}

			// Since we're refreshing either the whole outline, or just the visible node, our effect on the total
			// status is minor, so we don't redo the total status computation.

			ForgetLocation();
			if (navigateIfNecessary) {
				_navigateInProgress = true;
				_moveFocus = wasFocusTimerRunning;
			}
			errMessage = string.Empty;
			return true;
		}

		internal void ForgetLocation() {
			_prevOutlineNodeId = -1;
		}

		public bool IsSinglePage {
			get {
				if (!_singlePageMode.HasValue) {
					return false;
				}
				return _singlePageMode.Value;
			}
		}

		public void DoAnswerSync() {
			_engine.DoAnswerSync();
		}
		#endregion Internal Methods

		#region Navigation Commands

		/// <summary>
		/// Next either moves to the next dialog or, on the last one, acts as Finish. A popup
		/// closes. A top-level interview checks for errors and may ask for confirmation. The
		/// continuation is always called exactly once on every path.
		/// </summary>
		public void GotoNext(string message, Engine.NavigationDelegateContinuationDel continuationCallback) {
			// Double check the cached paragraph at the current level.  The InterviewNode located in
			// the current outline element may have changed.  The goal is to determine whether the
			// user has entered a boundary scenario.
			InterviewNode current = this.CurrentOutlineNode;
			if ((this.Navigator.Next != null && !this.Navigator.CanProceedToNext(out message)) || (this.Navigator.Next == null && !this.Navigator.CanProceedToLast(out message))) {
				continuationCallback(false, message);
				return;
			}

			// A spreadsheet row being edited is not treated as the end even on the last node, so
			// Next moves within the row editor.
			if (current == this.Navigator.Last && !this.IsRowEdit()) {
				if (this.IsPopup) {
					this.Finish(message, continuationCallback);
					return;
				}
				else {
					if (this.HasValidationErrors()) {
						message = Locale.GetStr("val_err");
						continuationCallback(false, message);
						return;
					}

					if (this.RequiredNode != null || this.ErrorNode != null) {
						message = this.GetErrorText("p");
						continuationCallback(false, message); 
						return;
					}

					if (this.Engine.DisableFinishWarning ||
					  EvmeDex.Server.Engine.Engine.Confirm((this.AnsweredCount < this.TotalCount ?
							 Locale.GetStr("nav_warnfin_unans", (this.TotalCount - this.AnsweredCount).ToString()) :
						 Locale.GetStr("nav_warnfin")) + "\r\n" + Locale.GetStr("nav_warnfin_ok"))) {
						// The result shows the interview should end.  Notify subscribers that we are done
						if (this._engine.OnInterviewComplete() && this.Closing != null) {
							this.Closing(this, new EventArgs());
						}
					}
				}
				// Finish is the last place going forward, so fake a success result.
				message = string.Empty;
				// The callback reports success even when the user declined the confirmation.
				// Staying on the last page is not a failure.
				continuationCallback(true, message);
			} else {
				this.GotoDialog(this.Navigator.Next, message, true, true, continuationCallback);
			}
		}

		public void GotoPrev(string message, Engine.NavigationDelegateContinuationDel continuationCallback) {
			message = string.Empty;
			if (this.Navigator.Previous == null) {
				return;
			}
			this.GotoDialog(_engine.Navigator.Previous, message, true, true, continuationCallback);
		}

		public void GotoNextUnans(string message, Engine.NavigationDelegateContinuationDel continuationCallback) {
			if (!this.Navigator.CanProceedToNextUnanswered(out message)) {
				message = _engine.ResolveDotCodes(message);
				continuationCallback(false, message);
				return;
			}
			this.GotoDialog(this.Navigator.NextUnanswered, message, true, true, continuationCallback);
		}

		public void GotoPrevUnans(string message, Engine.NavigationDelegateContinuationDel continuationCallback) {
			this.GotoDialog(this.Navigator.PreviousUnanswered, message, true, true, continuationCallback);
		}

		public void GotoFirst(string message, Engine.NavigationDelegateContinuationDel continuationCallback) {
			this.GotoDialog(this.Navigator.First, message, true, true, continuationCallback);
		}

		public void GotoLast(string message, Engine.NavigationDelegateContinuationDel continuationCallback) {
			if (!this.Navigator.CanProceedToLast(out message)) {
				message = _engine.ResolveDotCodes(message);
				continuationCallback(false, message);
				return;
			}
			this.GotoDialog(this.Navigator.Last, message, true, true, continuationCallback);
		}

		public void Finish(string message, Engine.NavigationDelegateContinuationDel continuationCallback) {
			this.Finish(false, message, continuationCallback);
		}

		/// <summary>
		/// imperative skips the error checks, which is used by Close. A popup removes itself from
		/// the engine's stack, detaches from answer changes, and updates the interview now on top.
		/// A top-level finish goes through the script navigation hook and the unanswered warning.
		/// </summary>
		private void Finish(bool imperative, string message, Engine.NavigationDelegateContinuationDel continuationCallback) {
			// For popups, we simply close the interview
			if (this.IsPopup) {
				if (!imperative) {
					// Abort if we have any validation, error, or required errors
					if (this.HasValidationErrors()) {
						message = Locale.GetStr("val_err");
						continuationCallback(false, message);
						return;
					}
					if (this.RequiredNode != null || this.ErrorNode != null) {
						message = this.GetErrorText("p");
						continuationCallback(false, message); 
						return;
					}
				}

				// Notify subscribers that the interview was completed (cancelled because it's a popup)
				if (this.Closing != null) {
					this.Closing(this, new EventArgs());
				}

				// Pop and discard this interview
				this.Engine.Answers.AnswerChanged -= Engine_AnswerChanged;
				this.Engine.InterviewStack.Pop();
				this.Engine.CurrentInterview.Update(); // Update, because the parent interview might have answer that changed

				// Finishing a popup was successful
				message = string.Empty;
				continuationCallback(true, message);
				return;
			}

			// If a spreadsheet row is being edited, navigate back to the spreadsheet instead of finishing.
			InterviewNode curOutlineNode = this.CurrentOutlineNode;
			// Finishing during a row edit returns to the spreadsheet instead. The target is the
			// repeat when it appears in the outline, and otherwise the dialog that holds it.
			if (curOutlineNode != null && curOutlineNode.Type == InterviewNodeType.Iteration && (curOutlineNode as IterationNode).IsSpreadsheetRowInEditMode) {
				if ((curOutlineNode.Parent as RepeatNode).ShowInOutline) {
					curOutlineNode = curOutlineNode.Parent as InterviewNode;
				} else {
					curOutlineNode = curOutlineNode.Parent.Parent as InterviewNode;
				}
				this.GotoDialog(curOutlineNode, message, true, true, continuationCallback);
				return;
			}

			_engine.DoPreNavigateJSAPI(
					cmd: curOutlineNode != null ? curOutlineNode.Variable.Name : "",
					target: "{Finish Button}",
					errMessage: message,
					callback: (proceed, errorMessage) =>
					{
						if (!proceed)
						{
							continuationCallback(false, errorMessage);
							return;
						}

						if (curOutlineNode != null)
						{
							// Abort if we have any required or error text errors
							if (this.RequiredNode != null || this.ErrorNode != null)
							{
								continuationCallback(false, this.GetErrorText("g"));
								return;
							}

							// Check the more rigorous navigation rules
							if (!this.Navigator.CanProceedToLast(out errorMessage))
							{
								continuationCallback(false, _engine.ResolveDotCodes(errorMessage));
								// Script messages can contain dot codes, which are resolved before
								// being shown.
								return;
							}

							// Warn about unanswered questions
							if (!_engine.DisableFinishWarning && this.AnsweredCount < this.TotalCount)
							{
								if (!EvmeDex.Server.Engine.Engine.Confirm(Locale.GetStr("nav_warnfin_unans", (this.TotalCount - this.AnsweredCount).ToString()) +
																			"\r\n" +
																			Locale.GetStr("nav_warnfin_ok")))
								{
									message = string.Empty;
									continuationCallback(false, message);
									return;
								}
							}

						}

						// The engine may elect to start then next root interview or give the host system a chance to OnDone()
						if (_engine.OnInterviewComplete() && this.Closing != null)
						{
							this.Closing(this, new EventArgs());
						}

						continuationCallback(true, string.Empty);
					});
		}

		private bool IsRowEdit() {
			InterviewNode currentNode = this.CurrentNode;
			if (currentNode != null) {
				if (currentNode.Type == InterviewNodeType.Iteration && (currentNode as IterationNode).IsSpreadsheetRowInEditMode) {
					return true;
				}
				if (currentNode.Type == InterviewNodeType.Repeat && (currentNode as RepeatNode).IsSpreadsheet) {
					return (currentNode as RepeatNode).EditRowMode;
				}
			}
			return false;
		}

		public void GotoDialog(InterviewNode target, string errMessage, bool moveFocus) {
			this.GotoDialog(target, errMessage, moveFocus, true, (s, m) => { });
		}

		public void GotoDialog(InterviewNode target, string errMessage, bool moveFocus, Engine.NavigationDelegateContinuationDel continuationCallback) {
			this.GotoDialog(target, errMessage, moveFocus, true, continuationCallback);
		}

		/// <summary>
		/// Navigates to target after syncing answers and checking validation and navigation rules.
		/// The work after the script navigation hook runs in the callback, which then switches page
		/// mode as needed, flags repeat Add button refreshes, and runs Update.
		/// </summary>
		public void GotoDialog(InterviewNode target, string errMessage, bool moveFocus, bool scroll, Engine.NavigationDelegateContinuationDel continuationCallback) {
			if (target == null)
				throw new ArgumentNullException("target");
			InterviewNode oldNode = this.CurrentOutlineNode;   // CurrentOutlineNode is used in overprompt check below

			// Tell the answer sync to do its thing
			if (oldNode != null)
				_engine.DoAnswerSync();

			// Validation safety
			if (this.HasValidationErrors()) {
				// With validation errors, navigation is allowed only when it stays within the
				// single page. Both the old and the target node must be on the single page.
				if (!this.IsSinglePage || ((oldNode != null) &&
					(!oldNode.OnSinglePage || !target.OnSinglePage))) {
					errMessage = Locale.GetStr("val_err");
					continuationCallback(false, errMessage);
					return;
				}
			} else if (!this.Navigator.CanProceedToNode(target, out errMessage)) {
				continuationCallback(false, errMessage);
				return;
			}

			// oldNode is dereferenced here even though later code checks it for null. Callers are
			// expected to navigate only once a current node exists.
			this._engine.DoPreNavigateJSAPI(cmd: oldNode.Variable.Name, target: target.Variable.Name, errMessage: errMessage, callback: (proceed, message) =>
			{
				if (!proceed)
				{
					continuationCallback(false, message);
					return;
				}

				// Notify the old node that it's losing focus
				if (oldNode != null)
				{
					oldNode.ClearFocusedItemNode();

					// Clear the repeat spreadsheet's edit row mode, if we're leaving the spreadsheet.
					if (oldNode.Type == InterviewNodeType.Iteration && target.Parent != oldNode.Parent && (oldNode.Parent as RepeatNode).EditRowMode)
					{
						(oldNode.Parent as RepeatNode).ClearEditRowMode();
					}
				}

				// Move to the new node
				if (target.Type == InterviewNodeType.Repeat)
				{
					target = (target as RepeatNode).GetFirstFocusableNode();
				}
				else if (target.Type == InterviewNodeType.Iteration && (target.Parent as RepeatNode).EditRowMode)
				{
					(target.Parent as RepeatNode).SetEditRow((target as IterationNode).IterationNumber);
				}

				_newNodeId = target.ID;

				// Manage single page mode as necessary
				if (this.IsSinglePage)
				{
					// See if we're navigating to an answer source only node
					if (target.HasAncestorOnSinglePage(ref this._ancestorOnSinglePage))
					{
						// Swap to PageMode.NormalPaged and don't navigate since we're already doing it now
						if (!this.SetPageMode(PageMode.NormalPaged, ref message, false))
						{
							continuationCallback(false, message);
							return;
						}
					}
				}
				else
				{
					// Note: we preserve the _ancestorOnSinglePage flag when toggling between SPM and PPM
					if (this._ancestorOnSinglePage != 0)
					{
						bool okToSetAncestorFlag = true;

						if (target.ID != this._ancestorOnSinglePage && target.HasAncestorOnSinglePage(ref this._ancestorOnSinglePage))
						{
							// Override suspension: the designated ancestor node is not target node, and the flag is still set.
							// If flag is still set after that check, we know it has a new value: flip back to SinglePage automatically.
							okToSetAncestorFlag = false;
						}

						if (okToSetAncestorFlag)
						{
							// Overriding the previous _ancestorOnSinglePage value.  Navigate to this new location
							if (!this.SetPageMode(PageMode.SinglePage, ref message, false))
							{
								continuationCallback(false, message);
								return;
							}

							// Swap back to SPM and navigate (don't navigate if we were forced in here just to set the page mode)
							this._ancestorOnSinglePage = 0;
						}
					}
				}


				// Re-evaluate if necessary
				if (this._newNodeId != this._prevNodeId)
				{
					this._navigateInProgress = true;
					this._dialogTriggered = true;
					target.DoImplicitAnswerProcessing();

					// Set flags to force rebuild of outline and controls
					IterationNode newNode = oldNode.NewIterationNode;
					if (newNode != null)
					{
						InterviewNode nodeToNotify;
						// A new iteration past the first makes the previous last iteration redraw
						// its Add button. For the first iteration, the new node itself carries the
						// button.
						if (newNode.IterationNumber > 0)
						{
							newNode.NotifyParentOfChildCountChange(true);
							nodeToNotify = newNode.Parent.Children[newNode.Parent.Children.Count - 2];
						}
						else
						{
							nodeToNotify = newNode;
						}
						nodeToNotify.SetUpdateFlags(DialogUpdateFlags.AddButtonRefresh);
					}
					else if (newNode == null && oldNode.Type == InterviewNodeType.Iteration && (oldNode as IterationNode).IterationNumber >= oldNode.Parent.Children.Count)
					{
						// There's an invisible node for repeats which holds the "Add" button.  Move it back down if we change direction before selecting "Add".
						oldNode.Parent.Children[oldNode.Parent.Children.Count - 1].SetUpdateFlags(DialogUpdateFlags.AddButtonRefresh);
						oldNode.NotifyParentOfChildCountChange(true);
					}

					// Do the same if visiting a hidden new node
					if (target.IsHiddenNew)
					{
						target.SetUpdateFlagsCascading(DialogUpdateFlags.ChildCount | DialogUpdateFlags.NodeChildCount | DialogUpdateFlags.NewlyAdded);
						target.NotifyParentOfChildCountChange(true);
						if (target.Type == InterviewNodeType.Iteration && (target as IterationNode).IterationNumber > 0)
						{
							target.Parent.Children[target.Parent.Children.Count - 2].SetUpdateFlags(DialogUpdateFlags.AddButtonRefresh);
						}
					}
				}
				this._moveFocus = moveFocus;
				this._performScroll = scroll;
				this.Update();
				continuationCallback(true, "");
			});
		}
		#endregion Navigation Commands

		#region Session Control

		/// <summary>
		/// Bookmarks name the dialog that owns the focused item, or the current outline node when
		/// nothing has focus. Throws if there is no current node.
		/// </summary>
		public string GetBookmark() {
			InterviewNode curNode = CurrentOutlineNode;

			DialogItemNode inode = curNode.GetFocusedItemNode();
			if (inode != null) {
				return inode.Parent.GenerateBookmark();
			}

			return curNode.GenerateBookmark();
		}

		public string QueuedBookmark { get; set;}

		/// <summary>
		/// A bookmark is "name" or "name|item|index|index...". For example, "Dlg|2|0|1" focuses
		/// item 2 of Dlg at iteration indices {0, 1}. Until an outline listener is attached, the
		/// bookmark is only queued.
		/// </summary>
		public void GotoBookmark(string bookmark) {
			if (this.RefreshOutline == null) {
				this.QueuedBookmark = bookmark;
				return;
			}
			else {
				this.QueuedBookmark = null;
			}

			if (string.IsNullOrEmpty(bookmark))
				return;

			string[] parts = bookmark.Split('|');
			VariableInfo varInfo = _varInfo.GetInfo(parts[0], this.CurrentTemplate.Name);
			if (varInfo != null) {
				bool hasBadIndex = false;
				int idx;
				int[] indices;

				// When the second part is not a number, all indices are ignored and the
				// non-repeated node is looked for. Any index that is not a number cancels the
				// jump.
				if (parts.Length > 1 && Int32.TryParse(parts[1], out idx)) {
					indices = new int[parts.Length - 2];
					for (int i = 2; i < parts.Length; i++) {
						if (!Int32.TryParse(parts[i], out indices[i - 2])) {
							hasBadIndex = true;
						}
					}
				}
				else {
					idx = -1;
					indices = RepeatIndices.Empty;
				}

				if (!hasBadIndex) {
					InterviewNode node = null;
					// The last registered node with matching indices wins.
					foreach (InterviewNode iNode in varInfo.InterviewNodes) {
						if (RepeatIndices.AreEquivalent(indices, iNode.Indices)) {
							node = iNode;
						}
					}
					if (node != null) {
						bool onParent = node.IsOnParent;
						// An out-of-range item index still navigates, but does not focus an item
						// and lets GotoDialog move focus itself.
						bool focusTarget = (idx >= 0 && idx < node.ItemNodes.Count);
						this.GotoDialog(onParent ? node.Parent as InterviewNode : node, string.Empty, !focusTarget, (proceed, message) =>
						{
							if (proceed) {
								if (focusTarget) {
									this.TriggerFocusEnter(node.ItemNodes[idx], null, FocusDirection.Forward);
								}
							}
							else {
								Engine.Alert(message);
							}
						});
					}
				}
			}
		}

		/// <summary>
		/// Runs a computation as a popup interview on top of this one. The popup shares this
		/// interview's repeat stack, so the computation sees the current iteration, and a parent
		/// VariableInfoStore. A popup with no outline node is discarded immediately, and this
		/// interview updates again.
		/// </summary>
		internal Interview ProcessComputationScript(string computationName, Template template) {
			// Suspend answer change processing
			this.BeginBulkAnswerChange();

			// Push a new Interview onto the stack
			Interview popup = new Interview(this.Engine,
										 template.Name,
										 template.AssemblyName,
										 computationName,
										 _varInfo);
			this.Engine.InterviewStack.Push(popup);

			// Run the popup's interview
			popup._repeatStack = _repeatStack;
            
			popup.Update(false);

			if (popup.CurrentOutlineNode == null) {
				// Problem running the template - discard the popup
				this.Engine.InterviewStack.Pop();
				popup = null;

				// Force an update since we have resumed suspension
				_dialogTriggered = true;

				// End the suspension
				this.EndBulkAnswerChange(false);

				// Force update
				Update();
			}
			else {
                // End the suspension so we can evaluate any sub-popups
                this.EndBulkAnswerChange(false);

                // Force an interview update
                _interviewTriggered = true;
			}

			// Return the interview (contains the answers from the popup)
			return popup;
		}

		public void Close() {
			// We don't ask confirmation when we are closing because the user has already seen a dialog window.
			if (IsPopup) {
				Finish(true, "", (r, m) => { });
			}
		}
		#endregion Session Control

		#region Intrinsic Methods

		bool CanGetComponent() {
			return _templateStack.Count > 0;
        }

		T GetComponent<T>(string compName) where T : Component {
			T comp = GetComponentSafe<T>(compName);
			if (comp == null) {
				throw new ArgumentException(string.Format("The component '{0}' does not exist.", compName));
			}
			return comp;
		}

		T GetComponentSafe<T>(string compName) where T : Component {
			T comp = default(T);
			foreach (Template tpl in _templateStack) {
				comp = tpl.GetComponentSafe<T>(compName);
				if (comp != null) {
					break;
				}
			}
			return comp;
		}

		void ClearParaNum() {
			for (int i = 0; i < s_maxParagraphNumber; i++) {
				_paraNum[i] = 0;
			}
		}
		#endregion Intrinsic Methods

		#region Intrinsic Support - Template Methods

		internal void PushTemplate(Template tpl) {
			_templateStack.Push(tpl);
		}

		internal void PopTemplate(Template tpl) {
			_templateStack.Pop();
		}

		/// <summary>
		/// Outside the usage pass, once the current expression has already read an unanswered
		/// value, further reads return default(T) without looking anything up. During the usage
		/// pass every read goes through, so all referenced variables get marked as used. Any
		/// unanswered result sets Unans for the rest of the expression.
		/// </summary>
		internal T GetVarValue<T>(string varName, params NumberValue[] indices) where T : IValue {

            if (!_inUsagePass)
            {
                if (this.Unans)
                {
                    return default(T);
                }
            }

			T val = GetVarValueImpl<T>(varName, true, indices);
            if (!val.IsAnswered)
            {
                this.Unans = true;
            }
            return val;
		}

		/// <summary>
		/// Same as GetVarValue, but reading an unanswered value does not set Unans. This lets
		/// expressions test values without turning the whole expression unanswered.
		/// </summary>
		internal T GetVarValueAllowUnans<T>(string varName, params NumberValue[] indices) where T : IValue
		{
			if (!_inUsagePass)
			{
				if (this.Unans)
				{
					return default(T);
				}
			}

			T val = GetVarValueImpl<T>(varName, true, indices);
			return val;
		}

		/// <summary>
		/// Builds the repeat indices for a variable from the current repeat stack, scanning from
		/// the innermost frame outward. The first frame whose dialog contains the variable sets the
		/// array length to that frame's depth plus one, and its index passes through the frame's
		/// repeatMap. Frames further out contribute their raw Index. If no frame contains the
		/// variable, the result is RepeatIndices.Empty. For example, with outer frame index 1 and
		/// inner frame index 0 mapped to 3, a variable on the inner dialog gets {1, 3}.
		/// </summary>
		int[] LookupIndicesForVariable(string varName) {
			bool foundVar = false;
			int level = _repeatStack.Count - 1;
			int[] indices = RepeatIndices.Empty;
			Dialog d;
			string prevDialogName = null;
			foreach (RepeatStackFrame frame in _repeatStack) {
				if (foundVar) {
					// Simply put on the correct index to the end
					indices[level] = frame.Index;
				}
				else {
					// Keep parsing until we find the variable in a repeat dialog
					d = GetComponent<Dialog>(frame.DialogName);
					// prevDialogName is the next-inner frame's dialog. It is passed so the
					// containment check can take the nesting of the previous frame into account.
					if (d.VariableList.Contains(varName, true, prevDialogName)) {
						foundVar = true;
						indices = new int[level + 1];
						// repeatMap can be shorter than Index once IncRpt has moved past the
						// sorted/filtered entries. It is extended with identity entries so the
						// lookup never runs off the end. With a map of {2, 0} and Index 3, the map
						// becomes {2, 0, 2, 3} and index 3 is used.
						while (frame.repeatMap.Count <= frame.Index) {
							frame.repeatMap.Add(frame.repeatMap.Count);
						}
						indices[level] = frame.repeatMap[frame.Index];
					}
				}
				prevDialogName = frame.DialogName;
				level--;
			}
			return indices;
		}

		/// <summary>
		/// Resolves the indices (explicit ones win over the repeat stack) and then reads the
		/// answer. A null index array means an index expression was unanswered; ResolveIndices has
		/// already set Unans in that case, and the default value is returned. Besides returning the
		/// value, this pulls an ask-automatically variable into the interview while the outline is
		/// being built, except inside Do-Not-Ask or dialog scripts. It also records the variable as
		/// an interview or dialog trigger.
		/// </summary>
		internal T GetVarValueImpl<T>(string varName, bool autoMerge, params NumberValue[] indices) where T : IValue {
			T val = default(T);                     // Return an "unanswered expression" if lookup of defaultValue fails
			Variable v = GetComponent<Variable>(varName);
			int[] newIndices;
			if (indices != null && indices.Length > 0) {
				newIndices = ResolveIndices(indices);
			} else {
				newIndices = LookupIndicesForVariable(varName);
			}
			if (newIndices == null) return val;		// Return if index lookup failed (we know we're unanswered due to the index expression)

            // Check for use case - if we are doing the usage pass, simply mark the variable
            // as being "used" and return.
            if (_inUsagePass)
            {
                AddToVarUsageList(v, newIndices);
			}
            else if (autoMerge && _outlineStack.Count > 0 && v.AskAutomatically && 
                !_scriptStack.InDoNotAskProperty && !_scriptStack.InDialogScript) 
            {
                // The original NumberValue indices are passed on, not newIndices, so IncludeVar
                // resolves them again by itself.
                IncludeVar(varName, VariableIncludeMode.TemplateMerge, indices);
            }

            // Get the value of the variable
		    VariableInfo vInfo = _varInfo.GetInfo(v, CurrentTemplate.Name);
		    MarkAsTrigger(vInfo);

		    Answer answer;
		    if (_engine.Answers.TryGetAnswer(varName, v.ValueType, out answer)) {
			    val = answer.GetValue<T>(newIndices);
		    }
		    return val;
		}

		/// <summary>
		/// Writes a value at the resolved indices, creating the answer if it does not exist.
		/// Without setAlways, an answered value is never overwritten, which gives default-value
		/// behaviour. Variables that are not saved have their whole answer marked Save = false.
		/// </summary>
		internal void DoSetVarValue<T>(string varName, T value, bool setAlways, params NumberValue[] indices) where T : IValue {
			Variable var = GetComponent<Variable>(varName);
			int[] newIndices;
			if (indices != null && indices.Length > 0) {
				newIndices = ResolveIndices(indices);
			} else {
				newIndices = LookupIndicesForVariable(varName);
			}
			if (newIndices == null) return;		// Return if index lookup failed (we know we're unanswered due to the index expression)
			Answer answer;
			if (!_engine.Answers.TryGetAnswer(varName, value.Type, out answer)) {
				answer = _engine.Answers.CreateAnswer<T>(varName);
			}
			if (!var.SaveAnswer) {
				answer.Save = false;
			}
			T currentVal = answer.GetValue<T>(newIndices);
			if (setAlways || !currentVal.IsAnswered) {
				answer.SetValue(value, newIndices);
				// While AskNone is set, values that are written are not flagged as set. As a
				// result they do not keep IncludeVar from asking the variable.
				if (!_engine.AskNone) {
					FlagVarAsSet(var, setAlways, newIndices);
				}
			}
		}

		/// <summary>
		/// Only unconditional sets mark the variable as WasSet. WasSet makes IncludeVar skip the
		/// variable. When the set happens inside the answer source of the dialog that owns the
		/// variable, the matching iteration's item node is also flagged SetByDialogScript. Only the
		/// first iteration with equal indices is flagged.
		/// </summary>
		void FlagVarAsSet(Variable variable, bool setAlways, int[] rptIdx) {
			if (setAlways)
			{
				VariableInfo info = _varInfo.GetInfo(variable, CurrentTemplate.Name);
				info.WasSet = true;

				string dsName = _scriptStack.TopDialogScript;
				Dialog d = dsName == null ? null : GetComponent<Dialog>(dsName);
				if (d != null && d.VariableList.Contains(variable))
				{
					DialogInfo di = _varInfo.GetInfo(d, CurrentTemplate.Name);
					foreach (InterviewNode node in di.InterviewNodes)
					{
						if (RepeatIndices.AreEquivalent(rptIdx, node.Indices))
						{
							node.ItemNodes[variable.Name].SetByDialogScript = true;
							break;
						}
					}
				}
			}
		}

		internal enum VariableIncludeMode { TemplateMerge, ExplicitAsk, ExplicitRepeat, ExpressionMerge }
		/// <summary>
		/// Decides whether a variable read or an ASK adds a node to the outline. It does nothing
		/// outside a rebuild, only marks usage during the usage pass, and returns early for
		/// unanswered indices. Only ExplicitAsk can override AskNone or a variable that is not
		/// asked automatically.
		/// </summary>
		internal void IncludeVar(string varName, VariableIncludeMode mode, params NumberValue[] indices) {
			Variable v = GetComponent<Variable>(varName);
			int[] newIndices = null;
			if (indices != null && indices.Length > 0) {
				newIndices = ResolveIndices(indices);
				if (newIndices == null) {
					return;
				}
			}
			if (_inUsagePass) {
				AddToVarUsageList(v, (newIndices == null ? LookupIndicesForVariable(varName) : newIndices));
				return;
			}
			if (!InRebuild) {
				return;
			}

			// Return immediately if the variable is not a candidate for automatic inclusion in the interview
			bool skipDoNotAsk = false;
			if (_engine.AskNone || !v.AskAutomatically) {
				if (mode == VariableIncludeMode.ExplicitAsk) {
					skipDoNotAsk = true;
				}
				else {
					return;
				}
			}

			// If we're repeating a dialog and this is an iteration of one that won't automagically ask its iterations
			// unless they're affected by the repeat, return without changing the interview.
			Dialog d = skipDoNotAsk ? null : v.Parent;	// Do not stop if we're trying to create a default Node for a variable that says 'Do Not Ask'
			// Inside the repeat of a dialog that is not asked automatically, iterations are added
			// only through the repeat itself, not through variable references.
			if (d != null && d.IsRepeated && !d.AskAutomatically && InRpt && d.Name == _repeatStack.Peek().DialogName) {
				return;
			}

			// Return immediately if the variable has already been asked.  This answer set travels along 
			// an interview thread.
			VariableInfo vi = _varInfo.GetInfo(v, CurrentTemplate.Name);
			if (_varInfo.AlreadyAdded(varName, vi.ValueType)) {
				return;
			}

			// If the variable has already been set, we should only include it in the interview but
			// not on the relevant dialog if the dialog is not owned by the variable (it's a dependent of
			// the default show)
			if (v.Type != DialogItemType.Dialog) {
				if (vi.WasSet) {
					return;
				}
				if (d != null) {
					v = d;
					vi = _varInfo.GetInfo(d, CurrentTemplate.Name);
				}
			}
			if (IsPopup && vi is DialogInfo) {
				// If this is a popup, set the AddedToInterview flag to false for
				// an explicit repeat or an explicit ask. This is a special case
				// because popups can share dialog infos with their parent interviews.
				if (mode == VariableIncludeMode.ExplicitAsk || mode == VariableIncludeMode.ExplicitRepeat) {
					vi.AddedToInterview = false;
				}
			}
			if (!vi.AddedToInterview)
			{
				// A dialog can repeat if one of its true/false children is repeated
				if (v == d) {
					// If any enclosing dialog is already in the interview, this dialog is asked as
					// part of it, and adding it again would duplicate the node.
					while (d.Parent != null) {
						d = d.Parent;
						vi = _varInfo.GetInfo(d, CurrentTemplate.Name);
						if (vi.AddedToInterview) {
							return; // Repeat happened in some outer dialog
						}
					}
				}
				DefineInterviewNode(v, true, false);
			}
		}

        internal void PushUnans()
        {
            _unansStack.Push(false);
        }

        internal void PopUnans()
        {
            _unansStack.Pop();
        }

        /// <summary>
        /// The top of _unansStack is the "an unanswered value was read" flag for the expression now
        /// being evaluated. PushUnans opens a fresh false scope. Setting the flag replaces only the
        /// top entry, so outer scopes are untouched. Reading it with an empty stack throws.
        /// </summary>
        internal bool Unans
        {
            get { return _unansStack.Peek(); }
            set
            {
                if (_unansStack.Peek() != value)
                {
                    _unansStack.Pop();
                    _unansStack.Push(value);
                }
            }
        }

		internal int[] ResolveIndices(NumberValue[] indices) {
			int[] newIndices = RepeatIndices.ValuesToInts(indices);
			if (newIndices == null) {
				this.Unans = true;
			}
			return newIndices;
		}

		/// <summary>
		/// Paragraph levels run from 0 to s_maxParagraphNumber - 1. Anything else throws instead of
		/// indexing out of bounds.
		/// </summary>
		internal NumberValue GetPN(int level) {
			if (level < 0 || level >= s_maxParagraphNumber) {
				throw new ArgumentOutOfRangeException(string.Format("A paragraph level of {0} is not valid.", level));
			}
			return new NumberValue(_paraNum[level]);
		}

		internal void SetPN(int level, NumberValue numberValue) {
			if (level < 0 || level >= s_maxParagraphNumber) {
				throw new ArgumentOutOfRangeException(string.Format("A paragraph level of {0} is not valid.", level));
			}
			// Unanswered values store 0. Fractions are truncated, so 2.7 is stored as 2.
			_paraNum[level] = (numberValue.IsAnswered ? (int)numberValue.Value : 0);
		}

		/// <summary>
		/// Formats a value for merging. format[0] names the option or value format, and format[1]
		/// names the list format or conjunction group format. For multiple choice, the strings
		/// passed to ToString are: the group text first, then one entry per choice. Each entry
		/// comes from the MultipleChoiceFormat when its option index is in range, and is the choice
		/// text otherwise.
		/// </summary>
		internal string FormatValue<T>(T value, string[] format, params int[] optionIndices) where T : IValue {
			// Special Case for lists
			if (value is MultipleChoiceValue) {
				MultipleChoiceValue val = ValueConverter.Convert<T, MultipleChoiceValue>(value);
				List<string> formatStrings = new List<string>(val.Choices.Length + 1);

				// New Conjunction format (note that this changes the format string array below)
				GroupFormat gf = (format != null && format.Length > 1 && !string.IsNullOrEmpty(format[1]) ? GetComponentSafe<GroupFormat>(format[1]) : null);
				formatStrings.Add(gf != null ? gf.Text : string.Empty);

				// List format (be sure to resolve any references)
				string listFormat = null;
				if (format != null && format.Length > 1 && !string.IsNullOrEmpty(format[1])) {
					listFormat = format[1];
					Format f = GetComponentSafe<Format>(listFormat);
					if (f != null) {
						listFormat = f.Text;
					}
				}

				// Resolve the option formats (if any are specified)
				MultipleChoiceFormat mcf = (format != null && format.Length > 0 && !string.IsNullOrEmpty(format[0]) ? GetComponentSafe<MultipleChoiceFormat>(format[0]) : null);

				for (int i = 0; i < val.Choices.Length; i++) {
					// If there's a MCF component, we need to evaluate it for each index
					if (mcf != null && optionIndices != null &&
						i < optionIndices.Length && optionIndices[i] >= 0 && optionIndices[i] < mcf.Count) {
						formatStrings.Add(mcf.EvaluateChoice(optionIndices[i]));
					}
					// Otherwise, we're using the actual option to display
					else {
						formatStrings.Add(val.Choices[i]);
					}
				}

				// Finally, concat the list
				format = formatStrings.ToArray();
				// A locale list pattern formats the choices directly and drops the group text at
				// index 0. Any other list format is applied to each choice separately.
				if (!string.IsNullOrEmpty(listFormat)) {
					if (Locale.IsListFormat(listFormat)) {
						string[] dataToFormat = new string[format.Length - 1];
						Array.Copy(format, 1, dataToFormat, 0, format.Length - 1);
						return Locale.FormatList(dataToFormat, listFormat);
					}
					for (int i = 1; i < format.Length; i++) {
						format[i] = Locale.FormatTextVal(format[i], listFormat);
					}
				}
				return ValueConverter.Convert<T, MultipleChoiceValue>(value).ToString(format);
			}

			// Otherwise, format as usual
			else {
				Format f = null;
				string formatString = (format != null && format.Length > 0 ? format[0] : null);
				if (formatString != null) {
					f = GetComponentSafe<Format>(formatString);
					if (f != null) {
						formatString = f.Text;
					}
				}

				if (value is TextValue) {
					return Locale.FormatTextVal(ValueConverter.Convert<T, TextValue>(value).Value, formatString);
				}
				if (value is NumberValue) {
					// format[1] holds the decimal places when the caller has them; else -1, no fixed places.
					return Locale.FormatNumVal(ValueConverter.Convert<T, NumberValue>(value).Value, formatString, (format != null && format.Length > 1 ? int.Parse(format[1]) : -1));
				}
				if (value is DateValue) {
					return Locale.FormatDateVal(ValueConverter.Convert<T, DateValue>(value).Value, formatString);
				}
				if (value is TrueFalseValue) {
					return Locale.FormatTFVal(ValueConverter.Convert<T, TrueFalseValue>(value).Value, formatString);
				}
			}

			// Still didn't match, return an empty string
			return string.Empty;
		}

		/// <summary>
		/// Builds merge text. The merge field's settings win over the variable defaults. Answered
		/// values are formatted and then padded to the field width. Unanswered values use the
		/// field's or variable's text, or else the engine's placeholder preference.
		/// </summary>
		internal string FormatValue<T>(T value, string varName, string fieldText, MergeFormat mergeFormat) where T : IValue {
			string valText = string.Empty;
			Variable var = null;
			int width = 0;
			char fillChar = ' ';
			MergeAlignment align = MergeAlignment.Left;
			string[] formats = null;
			int[] optionIndices = null;

			var = GetComponentSafe<Variable>(varName);

			if (value.IsAnswered) {
				// Use the MergeFormat info, if it exists
				if (mergeFormat != null) {

					width = mergeFormat.FieldWidth;
					fillChar = mergeFormat.FillChar;
					align = mergeFormat.Alignment;
					formats = mergeFormat.Format;
				}
				// Otherwise fall back on properties stored in the variable
				else if (var != null) {
					width = var.DefFieldWidth;
					fillChar = var.DefFillChar;
					align = var.DefAlignment;

					// Show defaults if no format is supplied, too
					DialogItemType dit = var.Type;
					if (dit == DialogItemType.NumberVariable) {
						NumberVariable nv = var as NumberVariable;
						formats = new string[2] { nv.DefFormat, nv.DecimalPlaces.ToString() };
					}
					else if (dit == DialogItemType.MultipleChoiceVariable) {
						MultipleChoiceVariable mcv = var as MultipleChoiceVariable;
						formats = new string[2] { mcv.DefaultMergeList, mcv.DefFormat };
					}
					else {
						formats = new string[1] { var.DefFormat };
					}
				}

				// For multiple choice, we also need the option index so that any MCF or ICF lists can be used
                if (var != null && var.Type == DialogItemType.MultipleChoiceVariable)
                {
                    MultipleChoiceValue mcValue = ValueConverter.Convert<T, MultipleChoiceValue>(value);
                    MultipleChoiceVariable mcVariable = var as MultipleChoiceVariable;
                    MultipleChoiceInfo info = _varInfo.GetInfo(mcVariable, CurrentTemplate.Name);

                    // Reconcile the options with the actual grouping. Then convert the (possibly updated) mcValue back to an IValue.
                    if (mcVariable.ReconcileOptions(ref mcValue, info.Options))
                    {
                        value = ValueConverter.Convert<MultipleChoiceValue, T>(mcValue);
                    }

                    if (value.IsAnswered)
                    {
                        optionIndices = new int[mcValue.Choices.Length];
                        for (int i = 0; i < mcValue.Choices.Length; i++)
                        {
                            optionIndices[i] = info.Options.IndexOf(mcValue.Choices[i]);
                        }
                    }
				}
			}

			if (value.IsAnswered) {
				valText = FormatValue<T>(value, formats, optionIndices);

				// Deal with justification and fill char
				if (width > 0) {
					valText = (align == MergeAlignment.Left ?
						valText.PadRight(width, fillChar) :
						valText.PadLeft(width, fillChar));
				}
			}
			else {
				// Get the default unanswered string; the "merge field info" takes precedence
				string defUnans = null;
				if (mergeFormat != null) {
					defUnans = mergeFormat.UnansText;
				}
				else if (var != null) {
					defUnans = var.DefUnansText;
				}

				// Merge unanswered based on the preference if there is no default value supplied
				if (string.IsNullOrEmpty(defUnans)) {
					switch (this.Engine.UnansweredPlaceholder) {
						case EvmeDex.Server.Engine.Engine.PlaceholderType.Nothing:
							valText = string.Empty;
							break;

						case EvmeDex.Server.Engine.Engine.PlaceholderType.Asterisks:
							valText = "***";
							break;

						case EvmeDex.Server.Engine.Engine.PlaceholderType.Underscores:
							valText = "_________________";
							break;

						case EvmeDex.Server.Engine.Engine.PlaceholderType.AsterisksAndVarName:
							valText = "***" +
								(string.IsNullOrEmpty(varName) ? fieldText : varName) +
								"***";
							break;
						default:	// BracketsAndVarName
							valText = "[" +
								(string.IsNullOrEmpty(varName) ? fieldText : varName) +
								"]";
							break;
					}
				}
				else {
					valText = defUnans;
				}
			}

			// Replace angle brackets with ASCII entities
			valText = valText.Replace("<", "%%lt%%").Replace(">", "%%gt%%");
			return valText;
		}

		/// <summary>
		/// Adds a runtime option to a multiple choice variable. Evaluated text of the form
		/// "option|prompt" splits at the first '|'. An empty option is ignored. A design-time
		/// option with the same name supplies its resource and, unless a prompt was given, its
		/// prompt. Duplicates are not checked here.
		/// </summary>
		internal void Add(TextEvaluator textEvaluator, string varName) {
			string text = textEvaluator.EvaluateText();
			if (text == null) return;

			string prmpt = null;
			int pipeIdx = text.IndexOf('|');
			if (pipeIdx >= 0) {
				prmpt = text.Substring(pipeIdx + 1);
				text = text.Substring(0, pipeIdx);
			}
            if (text == "") {
                return;
            }

			// Add the choice to the current runtime option list
			MultipleChoiceVariable v = GetComponent<MultipleChoiceVariable>(varName);
			Resource optRes = null;

			int idx = v.OptionList.IndexOf(text);
			if (idx >= 0) {
				if (prmpt == null) {
					prmpt = v.OptionList[idx].EvaluatePromptImmed();
				}
				optRes = v.OptionList[idx].Resource;
			}

			MultipleChoiceInfo info = _varInfo.GetInfo(v, CurrentTemplate.Name);
			TextEvaluator pte = (string.IsNullOrEmpty(prmpt) ? null : new StaticTextEvaluator(prmpt));
			Option newOpt = new Option(text, pte, optRes);
			info.Options.Add(newOpt);
		}

		internal void Clear(string varName) {
			// Purge any selections for the named multiple choice variable
			MultipleChoiceVariable v = GetComponent<MultipleChoiceVariable>(varName);
			if (v == null) {
				throw new InvalidOperationException(string.Format("Unable to CLEAR options; multiple choice variable '{0}' not found.", varName));
			}

			MultipleChoiceInfo info = _varInfo.GetInfo(v, CurrentTemplate.Name);
			info.Options.Clear();
			// Clearing replaces the runtime list with an empty one, and it is shadowed for this
			// name so options added later start from nothing.
			_varInfo.Shadow(varName, info);
		}

		/// <summary>
		/// Clears a variable's answer, or for a dialog every member answer plus the dialog's own
		/// true/false proxy. This is done as one bulk change so the interview updates once. Erasing
		/// a plain variable counts as an unconditional set, so it is not asked again automatically.
		/// </summary>
		internal void Erase(string varName) {
			// Find the variable or dialog with the given name
			Variable v = GetComponent<Variable>(varName);
			if (v == null) {
				throw new ArgumentException(string.Format("Variable '{0}' not found.", varName), varName);
			}

			// Execute a bulk answer change of the specified variable
			this.BeginBulkAnswerChange();

			Answer ans;
			if (v.Type == DialogItemType.Dialog) {
				Dialog d = v as Dialog;
				foreach (IDialogItem div in d.VariableList) {
					if (div is Variable && this.Engine.Answers.TryGetAnswer(div.Name, (div as Variable).ValueType, out ans)) {
						ans.Clear();
					}
				}
				if (this.Engine.Answers.TryGetAnswer(varName, ValueType.TrueFalse, out ans)) {
					// This will handle NotAskedOnDialog
					ans.Clear();
				}
			}
			else {
				if (this.Engine.Answers.TryGetAnswer(varName, v.ValueType, out ans)) {
					ans.Clear();
				}

				FlagVarAsSet(v, true, _repeatStack.GetIndices());
			}

			this.EndBulkAnswerChange(false);
		}

		/// <summary>
		/// Limits apply per iteration path of the current repeat. Unanswered values, and
		/// expressions that have already read unanswered values, are ignored.
		/// </summary>
		internal void SetLimit(string varName, NumberValue numberValue) {
			// Make sure there was a valid value passed in
			if (this.Unans || !numberValue.IsAnswered) {
				return;
			}

			Dialog d = GetComponent<Dialog>(varName);
			if (d == null) {
				throw new InvalidOperationException(string.Format("Unable to set LIMIT; no dialog '{0}' found.", varName));
			}

			DialogInfo info = _varInfo.GetInfo(d, CurrentTemplate.Name);

			int[] rptIdx = _repeatStack.GetIndices();
			info.SetLimit(numberValue, rptIdx);
		}

		internal void GrayVar(string varName, bool setting) {
			DoSetVarFlag(varName, setting, SetGrayFlag);
		}

		internal void AutoGrayVar(string varName, bool setting) {
			DoSetVarFlag(varName, setting, SetAutoGrayFlag);
		}

		internal void HideVar(string varName, bool setting) {
			DoSetVarFlag(varName, setting, SetHiddenFlag);
		}

		internal void AutoHideVar(string varName, bool setting) {
			DoSetVarFlag(varName, setting, SetAutoHiddenFlag);
		}

		internal void ConcealVar(string varName, bool setting) {
			DoSetVarFlag(varName, setting, SetConcealFlag);
		}

		internal void OmitVar(string varName, bool setting) {
			DoSetVarFlag(varName, setting, SetOmitFlag);
		}

		internal void RequireVar(string varName) {
			DoSetVarFlag(varName, true, SetRequireFlag);
		}

		static void SetGrayFlag(DialogItemNode vNode, bool value) {
			vNode.Gray = value;
		}

		/// <summary>
		/// Automatic gray and hide never override a state set explicitly by a script.
		/// </summary>
		static void SetAutoGrayFlag(DialogItemNode vNode, bool value) {
			if (!vNode.GrayOrHideSetByScript) {
				vNode.Gray = value;
				vNode.GrayOrHideSetByScript = false;
			}
		}

		static void SetHiddenFlag(DialogItemNode vNode, bool value) {
			vNode.Hidden = value;
		}

		static void SetAutoHiddenFlag(DialogItemNode vNode, bool value) {
			if (!vNode.GrayOrHideSetByScript) {
				vNode.Hidden = value;
				vNode.GrayOrHideSetByScript = false;
			}
		}

		delegate void VarFlagSetter(DialogItemNode vNode, bool value);

		static void SetRequireFlag(DialogItemNode vNode, bool value) {
			vNode.Required = value;
		}

		static void SetErrorFlag(DialogItemNode vNode, bool value) {
			vNode.HasError = value;
		}

		static void SetConcealFlag(DialogItemNode vNode, bool value) {
			vNode.ConcealedOnAnswerSource = value;
		}

		static void SetOmitFlag(DialogItemNode vNode, bool value) {
			vNode.OmittedFromAnswerSource = value;
		}

		/// <summary>
		/// The error text goes on the node being built, and the item of the current dialog script
		/// is flagged as an error. An error text of null clears the text but leaves the error flag
		/// alone.
		/// </summary>
		public void SetErrorText(TextValue errorText) {
			InterviewNode target = (InterviewNode)_outlineStack.Peek();
			target.ErrorText = errorText.Value;
			if (errorText.Value != null) {
				DoSetVarFlag(_scriptStack.CurrentDialogScript, true, SetErrorFlag);
			}
		}

		/// <summary>
		/// Applies a flag to an item on the dialog whose answer-source script is on top of the
		/// script stack. Using the dialog's own name applies it to every item. Throws when no
		/// dialog script is running.
		/// </summary>
		void DoSetVarFlag(string varName, bool value, VarFlagSetter setter) {
			// Calculations may happen on other dialogs, but if this is named after a dialog 
			// then it must be run inside that dialog's answer source script
			string topDlgScript = _scriptStack.TopDialogScript;
			bool sameDlg = (topDlgScript == varName);

			Dialog d = GetComponent<Dialog>(topDlgScript);
			if (d == null) {
				throw new InvalidOperationException(string.Format("Bad script stack: dialog '{0}' not found.", topDlgScript));
            }
			//  Setting hidden for a dialog iteration has meaning if the dialog iteration is first
			//  in a spreadsheet (to enable calculated rows to be hidden), but is not applicable for
			//  hiding inner dialogs, so check for which case we have before doing anything.
			if (setter == SetHiddenFlag && d.RepeatType == RepeatType.Spreadsheet && CurrentIndex != 0) {
				return;
			}

            // Find the right iteration for this dialog
            InterviewNode targetNode = null;
			int[] indices = _repeatStack.GetIndices();
			DialogInfo dlg = _varInfo.GetInfo(d, CurrentTemplate.Name);
            foreach (InterviewNode iNode in dlg.InterviewNodes) {
				// The root-level node is accepted whatever its indices, because top-level dialogs
				// are matched by name only.
				if (RepeatIndices.AreEquivalent(indices, iNode.Indices) ||
					(iNode.Parent != null && iNode.Parent.Type == InterviewNodeType.Root)) {
					// Do not break: the LAST available iteration for this dialog is used.
					targetNode = iNode;
				}
            }
            if (targetNode == null) {
                throw new IndexOutOfRangeException(string.Format("Bad repeat stack: correct iteration of repeated dialog '{0}' not found.", topDlgScript));
            }

			if (sameDlg) {
				foreach (DialogItemNode i in targetNode.ItemNodes) {
					DoSetVarFlagImpl(targetNode, i, value, setter);
				}
			} else {
				// A name that is not an item of the dialog is silently ignored.
				try {
					DialogItemNode inode = targetNode.ItemNodes[varName];
					DoSetVarFlagImpl(targetNode, inode, value, setter);
				} catch (KeyNotFoundException) { }		// If something's not a Variable, leave it alone.
			}
		}

		/// <summary>
		/// Hiding or graying an item that has a validation error clears its invalid answer, so the
		/// hidden item cannot block navigation. This applies to the spreadsheet header row as well.
		/// Dialog elements instead get the flag on every same-named item in the node, and in the
		/// parent spreadsheet.
		/// </summary>
		void DoSetVarFlagImpl(InterviewNode node, DialogItemNode itemNode, bool value, VarFlagSetter setter) {
			if (!(itemNode.DialogItem is DialogElement)) {
				if (setter == SetHiddenFlag || setter == SetAutoHiddenFlag || setter == SetGrayFlag || setter == SetAutoGrayFlag) {
					// If this is a spreadsheet row and we change its gray or hidden status, make sure that corresponding error color on the header is cleared.
					if (itemNode.IsDialogOnParent && itemNode.SpreadsheetNode != null) {
						InterviewNode repeatNode = itemNode.SpreadsheetNode.Children[0];
						foreach (DialogItemNode din in repeatNode.ItemNodes) {
							if (this.Engine.CurrentInterview.GetErrorValue(din) != null) {
								din.ClearAnswer(false);
							}
						}
					}
					if (this.Engine.CurrentInterview.GetErrorValue(itemNode) != null) {
						itemNode.ClearAnswer(false);
					}
				}
				setter(itemNode, value);
				return;
			}

			// We need to search all main spreadsheet instances to see if vars should also be
			// conceal/omitted, and if this is a spreadsheet row, we have to search the row the outline node came from, as GotoDialog changes things.
			foreach (DialogItemNode subInode in node.ItemNodes) {
				if (subInode.DialogItem.Name == itemNode.DialogItem.Name) {
					setter(subInode, value);
				}
			}
			if (node.IsSpreadsheetRowInSpreadsheet) {
				foreach (DialogItemNode subInode in (node.Parent as RepeatNode).ItemNodes) {
					if (subInode.DialogItem.Name == itemNode.DialogItem.Name) {
						setter(subInode, value);
					}
				}
			}
		}

		/// <summary>
		/// Comparison used to order repeat iterations by one sort key. dir flips the sign for
		/// descending order. An unanswered or null value compares as greater than an answered one
		/// times dir, so with ascending order unanswered iterations go last, and with descending
		/// order they go first. Two unanswered values keep their original order by Index when
		/// ascending, and reverse it when descending.
		/// </summary>
		static int sortFunction(SortMapValue v1, SortMapValue v2, SortDirection ordr, bool firstValues) {
			if (v1 == v2 || ordr == SortDirection.None) {
				return 0;
			}
			IValue val1 = firstValues ? v1.Value1 : v1.Value2;
			IValue val2 = firstValues ? v2.Value1 : v2.Value2;
			// Equal answered values return 0 here. Without this, the Number and Date branches
			// below, which only test '>', would report equal values as less-than.
			if (val1 != null && val1.IsAnswered && val2 != null && val2.IsAnswered && val1.Equals(val2)) {
				return 0;
			}

			int dir = ordr == SortDirection.Ascending ? 1 : -1;

			// Sort unanswered questions to the last
			if (val1 == null || !val1.IsAnswered) {
				if (val2 == null || !val2.IsAnswered) {
					return v1.Index <= v2.Index ? -dir : dir;
				}
				return dir;
			}
			else if (val2 == null || !val2.IsAnswered) {
				return -dir;
			}
			if (val1 is TextValue) {
				TextValue t1 = (TextValue)val1;
				return String.Compare(t1.Value, ((TextValue)val2).Value, StringComparison.InvariantCultureIgnoreCase) * dir;
			}
			if (val1 is NumberValue) {
				NumberValue n1 = (NumberValue)val1;
				// Never returns 0. Equality was already handled above through Equals.
				return (n1.Value > ((NumberValue)val2).Value ? dir : -dir);
			}
			if (val1 is DateValue) {
				DateValue d1 = (DateValue)val1;
				return (d1.Value > ((DateValue)val2).Value ? dir : -dir);
			}
			if (val1 is MultipleChoiceValue) {
				MultipleChoiceValue m1 = (MultipleChoiceValue)val1;
				return String.Compare(m1.Value, ((MultipleChoiceValue)val2).Value, StringComparison.InvariantCultureIgnoreCase) * dir;
			}
			if (val1 is TrueFalseValue) {
				TrueFalseValue t1 = (TrueFalseValue)val1;
				// Ascending puts true before false. Two equal true/false values never reach this
				// line because of the Equals check.
				return t1.Value ? -dir : dir;
			}
			return 0;
		}

		internal string GetRepeatPunctuation(bool prePart) {
			RepeatStackFrame rf = _repeatStack.Peek();
			if (prePart) {
				return rf.lp.GetPrePart();
			}
			else {
				string punct = rf.lp.GetPunctuation();
				rf.lp.IncrementCodeIndex();
				return punct;
			}
		}

		internal bool SortRepeatList(string sortKey1, SortDirection order1, string sortKey2, SortDirection order2) {
			// An empty first key means there is nothing to sort. Returning true lets PushRpt go on
			// to filter.
			if (string.IsNullOrEmpty(sortKey1)) {
				return true;
			}
			RepeatStackFrame currentFrame = _repeatStack.Peek();
			Answer ans1 = null;
			Answer ans2 = null;

			bool success = false;
			// Only the first AnsweredCount entries of repeatMap are sorted. When the usage pass
			// has added its extra iteration, that iteration is sorted too.
			var sortMap = new SortMapValue[currentFrame.AnsweredCount];

			_engine.Answers.TryGetAnswer(sortKey1, _engine.GetValueType(sortKey1), out ans1);
			if (!string.IsNullOrEmpty(sortKey2)) {
				_engine.Answers.TryGetAnswer(sortKey2, _engine.GetValueType(sortKey2), out ans2);
			}

			for (int index = 0; index < currentFrame.AnsweredCount; index++) {
				var targ = new SortMapValue(currentFrame.repeatMap[index]);
				if (ans1 != null) {
					targ.Value1 = ans1.GetValue(new int[] { targ.Index });
				}
				if (ans2 != null) {
					targ.Value2 = ans2.GetValue(new int[] { targ.Index });
				}
				sortMap[index] = targ;
			}
			// Falls back to the second sort key only when the first key ties. A tie means both
			// values are null, both answered and equal, or both unanswered. An answered value and
			// an unanswered value never count as a tie.
			Array.Sort(sortMap, (a, b) => {
				// If we're sorting by two values, first check to see if the first values were answered equally
				bool sameAnswer = (a.Value1 == null && b.Value1 == null);
				if (!sameAnswer && a.Value1 != null && b.Value1 != null) {
					sameAnswer = (a.Value1.IsAnswered && b.Value1.IsAnswered && a.Value1.Equals(b.Value1)) || (a.Value1.IsAnswered == b.Value1.IsAnswered && !a.Value1.IsAnswered);
				}
				// If the first values are equal and there is a second set of data, sort on the second values
				if (sameAnswer && ans2 != null) {
					return sortFunction(a, b, order2, false);
				}
				return sortFunction(a, b, order1, true);
			});
			// Writes the sorted original indices back into repeatMap, so later index lookups in
			// this frame visit iterations in sorted order. For example, a map of {0, 1, 2} sorted
			// descending by a number key may become {2, 0, 1}.
			for (int index = 0; index < currentFrame.AnsweredCount; index++) {
				currentFrame.repeatMap[index] = sortMap[index].Index;
			}

			success = true;
			return success;
		}

		/// <summary>
		/// Keeps only the iterations for which the filter computation gives an answered true. Index
		/// is set to each position of the map, which variable lookups turn into the original
		/// iteration, so the filter reads that iteration's answers, also after a sort. After the
		/// loop, repeatMap holds the kept original indices, and AnsweredCount and the punctuation
		/// count shrink to match. For example, with 4 iterations where the filter
		/// passes 1 and 3, the map becomes {1, 3} and the count becomes 2.
		/// </summary>
		internal bool FilterRepeatList(string filterName) {
			if (string.IsNullOrEmpty(filterName)) {
				return true;
			}
			RepeatStackFrame currentFrame = _repeatStack.Peek();
			ComputedVariable filter = GetComponent<ComputedVariable>(filterName);
			List<int> fl = new List<int>();
			for (int index = 0; index < currentFrame.AnsweredCount; index++) {
				currentFrame.Index = index;
				TrueFalseValue tfv = (TrueFalseValue)filter.EvaluateScript();
				if (tfv.IsAnswered && tfv.Value) {
					fl.Add(currentFrame.repeatMap[index]);
				}
			}
			// Index is reset because the loop above left it at the last position that was
			// evaluated, not at the first position of the new map.
			currentFrame.Index = 0;
			currentFrame.repeatMap = fl;
			currentFrame.AnsweredCount = fl.Count;
			currentFrame.lp.CodeCount = fl.Count;
			return true;
		}

		internal void PushRpt(string dialogName) {
			PushRpt(dialogName, null, null, SortDirection.None, null, SortDirection.None, null, false);
		}

		/// <summary>
		/// Pushes a frame for a repeated dialog and prepares its iteration order. The frame is
		/// pushed before sorting and filtering because both work on _repeatStack.Peek(). The
		/// frame's indices are read before the push, so GetAnswerCount sees only the enclosing
		/// repeats.
		/// </summary>
		internal void PushRpt(string dialogName, string format, string sort1, SortDirection sortDirection1, string sort2, SortDirection sortDirection2, string filter, bool sortFirst) {
			Dialog d = GetComponent<Dialog>(dialogName);
			RepeatStackFrame rf = new RepeatStackFrame(dialogName);
			rf.AnsweredCount = GetAnswerCount(d, _repeatStack.GetIndices());

			// If doing a simple update pass, repeat iterations once to cause the iteration's variable to make it into UsageStatus
			if (_inUsagePass)
				rf.AnsweredCount++;

			_repeatStack.Push(rf);
			rf.repeatMap = new List<int>();
			rf.lp = new ListPunctuation(format, rf.AnsweredCount);
			for (int i = 0; i < rf.AnsweredCount; i++) {
				rf.repeatMap.Add(i);
			}
			if (rf.AnsweredCount > 0) {
				// Sorting and filtering read answers. The fresh Unans frame keeps an unanswered
				// read inside them from marking the caller's expression unanswered, and an
				// unanswered flag already set by the caller cannot make every filter read return
				// default values.
				this.PushUnans();
				// Sort before filtering
				if (sortFirst && SortRepeatList(sort1, sortDirection1, sort2, sortDirection2)) {
					FilterRepeatList(filter);
				}
				// Filter before sorting
				else if (FilterRepeatList(filter)) {
					SortRepeatList(sort1, sortDirection1, sort2, sortDirection2);
				}
				this.PopUnans();
			}
		}

		internal void PopRpt() {
			if (_repeatStack.Count == 0) {
				throw new InvalidOperationException("Error: Unable to pop an empty repeat stack.");
			}
			_repeatStack.Pop();
		}

		internal void IncRpt() {
			if (_repeatStack.Count == 0) {
				throw new InvalidOperationException("Error: Unable to access the top of an empty repeat stack.");
			}
			_repeatStack.Peek().Index++;
		}

		/// <summary>
		/// Index cannot go below 0.
		/// </summary>
		internal void DecRpt() {
			if (_repeatStack.Count == 0) {
				throw new InvalidOperationException("Error: Unable to access the top of an empty repeat stack.");
			}
			if (_repeatStack.Peek().Index == 0) {
				throw new InvalidOperationException("Error: Unable to decrement a repeat index that is already at its lowest.");
			}
			_repeatStack.Peek().Index--;
		}

		/// <summary>
		/// Iteration numbers seen by templates are 1-based, while the stack stores 0-based ones.
		/// Setting 3 stores Index 2, and an unanswered value stores 0. Reading with an empty stack
		/// during an update gives 1 instead of throwing.
		/// </summary>
		internal NumberValue TopRptNdx {
			get {
				if (_repeatStack.Count == 0 && _inUpdate) {
					return new NumberValue(1);
				}
				return new NumberValue(CurrentIndex + 1);
			}
			set {
				CurrentIndex = (value.IsAnswered ? (int)value.Value : 1) - 1;
			}
		}

		/// <summary>
		/// Setting an unanswered count stores 0. Fractions are truncated.
		/// </summary>
		internal NumberValue TopRptCnt {
			get {
				if (_repeatStack.Count == 0) {
					throw new InvalidOperationException("Error: Unable to access the top of an empty repeat stack.");
				}
				return new NumberValue(_repeatStack.Peek().AnsweredCount);
			}
			set {
				if (_repeatStack.Count == 0) {
					throw new InvalidOperationException("Error: Unable to access the top of an empty repeat stack.");
				}
				_repeatStack.Peek().AnsweredCount = (value.IsAnswered ? (int)value.Value : 0);
			}
		}

		internal bool InRpt {
			get { return _repeatStack.Count > 0; }
		}

		internal void PushScript(string varName, ScriptType scriptType) {
            _scriptStack.Push(new ScriptStackFrame(varName, scriptType));
		}

		internal void PopScript() {
			_scriptStack.Pop();
		}

		internal bool InComputationScript {
			get { return _scriptStack.InComputationScript; }
		}

		internal ComputationInsertTracker ComputationInsertTracker {
			get { return _computationInsertTracker; }
			set { _computationInsertTracker = value; }
		}

		bool VarOnDialog(VariableInfo varInfo, string dlgName) {
			// If the variable appears on the specified dialog, return true
            foreach (DialogItemNode itemNode in varInfo.DialogItemNodes)
            {
				Dialog d = itemNode.Parent.Dialog;
                if (d != null && d.Name == dlgName) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// A read from inside a dialog's script, of a variable on that dialog, or from an Ask
		/// property, only needs a dialog rebuild when it changes. So does any read while evaluating
		/// the dialog outside scripts. Every other read triggers a full interview rebuild.
		/// </summary>
		internal void MarkAsTrigger(VariableInfo varInfo) {
            if (_scriptStack.Count > 0 &&
                     (_scriptStack.InDialogScriptOrCallee && VarOnDialog(varInfo, _scriptStack.CurrentDialogScript) ||
                       _scriptStack.InAskProperty) ||
				 _scriptStack.Count == 0 && _inDialog) {
                varInfo.DialogTrigger = true;
            } else {
                varInfo.InterviewTrigger = true;
            }
		}

		/// <summary>
		/// Outside the usage pass, once the expression is unanswered, the result is unanswered as
		/// well, not false.
		/// </summary>
		internal TrueFalseValue Answered(IValue val) {
            if (!_inUsagePass)
            {
                if (this.Unans)
                {
                    return TrueFalseValue.Unanswered;
                }
            }
            return new TrueFalseValue(val.IsAnswered);
		}

		/// <summary>
		/// Explicit indices win. Without them, inside a repeat, the indices come from the repeat
		/// stack. An unanswered index expression gives unanswered.
		/// </summary>
		internal TrueFalseValue Answered(string varName, NumberValue[] indices) {
            if (!_inUsagePass)
            {
                if (this.Unans)
                {
                    return TrueFalseValue.Unanswered;
                }
            }

			int[] rptIdx = ResolveIndices(indices);
			if (rptIdx == null) {
				return TrueFalseValue.Unanswered;
			}

            if (rptIdx.Length == 0 && _repeatStack.Count > 0) {
                rptIdx = LookupIndicesForVariable(varName);
            }
			Variable v = GetComponent<Variable>(varName);
			bool isAnswered = v != null && Answered_Implementation(v, rptIdx);
			return new TrueFalseValue(isAnswered);
		}

        /// <summary>
        /// A plain variable is answered when its answer exists at the indices. A dialog is answered
        /// when any visible member, including nested dialogs, is answered. Gray and hidden members
        /// never count. Members with no item node at these indices are checked directly.
        /// </summary>
        bool Answered_Implementation(Variable variable, int[] rptIdx) {
			bool answered = false;
            Dialog dlg = variable.Type == DialogItemType.Dialog ?  variable as Dialog : null;

            // Check for use case - if we are doing the usage pass, simply mark the variable
            // as being "used" and return.
            if (_inUsagePass) {
                AddToVarUsageList(variable, rptIdx);
            }

			// Set the answered status of the variable
			if (dlg == null) {
				MarkAsTrigger(_varInfo.GetInfo(variable, CurrentTemplate.Name));

                Answer answer;
                if (_engine.Answers.TryGetAnswer(variable.Name, variable.ValueType, out answer))
                {
					answered = answer.GetAnswered(rptIdx);
                }
			}

            // If this is a dialog account for any NotAskedOnDialog
            else {
                foreach (IDialogItem vItem in dlg.VariableList)
                {
                    if (vItem is Variable) {
                        bool selfAnswered = false, nonHidden = false;
                        Variable dv = vItem as Variable;
                        VariableInfo varInfo = _varInfo.GetInfo(dv, CurrentTemplate.Name);

                        foreach (DialogItemNode dItem in varInfo.DialogItemNodes)
                        {
                            if (RepeatIndices.AreEquivalent(dItem.Indices, rptIdx)) {
                                // Nonvisible variables don't count as being part of the interview
                                nonHidden = true;
                                if (!dItem.Gray && !dItem.Hidden) {
                                    if (vItem.Type == DialogItemType.Dialog)
                                    {
                                        // Determine answered status for any child dialog
                                        selfAnswered = Answered_Implementation(dv, rptIdx);
                                    }
                                    else
                                    {
                                        // Determine answered status for any child variable
                                        MarkAsTrigger(varInfo);

                                        Answer answer;
                                        if (!selfAnswered &&
                                                _engine.Answers.TryGetAnswer(vItem.Name, dv.ValueType, out answer))
                                        {
                                            selfAnswered = answer.GetAnswered(rptIdx);
                                        }
                                    }
                                }
                            }
                        }

                        // VarInfo can create non-dialog variables for NotAsked indicators. otherwise there
                        // are missing nodes for this variable; which can happen when this is an updated
                        // repeat module that has been added, but it variable is not in the repeat module
                        // and it not on its parent dialog.
                        if (!nonHidden) {
                            if (vItem.Type == DialogItemType.Dialog) {
                                // Determine answered status for any child dialog
                                selfAnswered = Answered_Implementation(dv, rptIdx);
                            } else {
                                // Determine answered status for any child variable
                                MarkAsTrigger(varInfo);

                                Answer answer;
                                if (!selfAnswered &&
                                        _engine.Answers.TryGetAnswer(vItem.Name, dv.ValueType, out answer)) {
                                    selfAnswered = answer.GetAnswered(rptIdx);
                                }
                            }
                        }

                        if (selfAnswered && !answered) {
                            answered = true;
                        }
                    }
                }
			}
			return answered;
		}

		/// <summary>
		/// For a repeated dialog, returns the number of iterations with answers and may add the
		/// dialog to the interview. For multiple choice, returns the number of choices after
		/// reconciling, where a lone "None of the Above" counts as 0. Other types give 0.
		/// </summary>
		internal NumberValue Count(string varName, NumberValue[] indices) {
            if (this.Unans)
            {
                return NumberValue.Unanswered;
            }

			int count = 0;
			Variable v = GetComponent<Variable>(varName);
			if (v.Type == DialogItemType.Dialog) {
				int[] rptIdx = (indices != null && indices.Length > 0 ? ResolveIndices(indices) : _repeatStack.GetIndices());
				count = GetAnswerCount(v as Dialog, rptIdx);

                // Check for use case - if we are doing the usage pass, simply mark the variable
                // as being "used" and return.
                if (_inUsagePass)
                {
                    AddToVarUsageList(v, rptIdx);
                }
                else if (_outlineStack.Count > 0 && v.AskAutomatically && !_scriptStack.InDoNotAskProperty && !_scriptStack.InDialogScript)
                {
                    IncludeVar(varName, VariableIncludeMode.ExpressionMerge, indices);
                }
			}
			else if (v.Type == DialogItemType.MultipleChoiceVariable) {
				// Depends on multiple choice option list
				MultipleChoiceVariable mcv = v as MultipleChoiceVariable;
				MultipleChoiceValue answer = GetVarValue<MultipleChoiceValue>(varName, indices);
				MultipleChoiceInfo info = _varInfo.GetInfo(mcv, CurrentTemplate.Name);
				mcv.ReconcileOptions(ref answer, info.Options);
				if (answer.IsAnswered) {
					count = answer.Choices.Length;
					// Only an exact, case-sensitive match is treated as "None of the Above".
					if (count == 1 && answer.Choices[0].Equals("None of the Above", StringComparison.Ordinal)) {
						count = 0 ;
					}
				}
				else {
					return NumberValue.Unanswered;
				}
			}
			return new NumberValue(count);
		}

		/// <summary>
		/// Returns a single answered choice that is not in the runtime option list, which is a
		/// free-text "other" entry. Otherwise returns empty text, not unanswered.
		/// </summary>
		internal TextValue Other(string varName, NumberValue[] indices) {
			if (this.Unans) {
				return TextValue.Unanswered;
			}
			MultipleChoiceValue mcValue = GetVarValue<MultipleChoiceValue>(varName, indices);
			if (!mcValue.IsAnswered) {
				return new TextValue(string.Empty);
			}
			MultipleChoiceVariable mcVariable = GetComponent<MultipleChoiceVariable>(varName);
			MultipleChoiceInfo info = _varInfo.GetInfo(mcVariable, CurrentTemplate.Name);

			mcVariable.ReconcileOptions(ref mcValue, info.Options);
			if (mcValue.IsAnswered && mcValue.Choices.Length == 1 && !info.Options.Contains(mcValue.Choices[0])) {
				return new TextValue(mcValue.Choices[0]);
			}
			return new TextValue(string.Empty);
		}

		/// <summary>
		/// Choice numbers are 1-based, so 1 returns the first choice. A number past the last choice
		/// gives empty text.
		/// </summary>
		internal TextValue Selection(string varName, NumberValue[] indices, NumberValue numberValue) {

            if (this.Unans || !numberValue.IsAnswered)
            {
                return TextValue.Unanswered;
            }

			string choice = "";
			MultipleChoiceValue mcValue = GetVarValue<MultipleChoiceValue>(varName, indices);
            // Paranoia
			if (mcValue.IsAnswered && mcValue.IsAnswered && mcValue.Choices.Length >= (int)numberValue.Value) {
				choice = mcValue.Choices[(int)numberValue.Value - 1];
			}
            return new TextValue(choice);
		}

		/// <summary>
		/// Sums a number variable over the iterations of the next repeat level below the given
		/// indices. Unanswered entries are skipped, so the result is 0 rather than unanswered. A
		/// computed variable delegates to its own repeat sum.
		/// </summary>
		internal NumberValue SumNum(string varName, NumberValue[] indices) {
			if (this.Unans) {
				return NumberValue.Unanswered;
			}

            NumberValue sum = (NumberValue)0;
			int[] rptIdx = ResolveIndices(indices);
			if (RepeatIndices.IsNullOrEmpty(rptIdx)) {
                rptIdx = GetCurrentIndices();
				indices = RepeatIndices.IntsToValues(rptIdx);
			}
            Variable v = GetComponentSafe<Variable>(varName);
            if (rptIdx != null && v != null) {
				if (v.Type == DialogItemType.NumberVariable) {
					NumberValue[] newIndices = RepeatIndices.Push(indices);
					bool counted = true;
					Answer ans;
					if (_engine.Answers.TryGetAnswer(varName, v.ValueType, out ans)) {
						int count = ans.GetChildCount(rptIdx);
						for (int i = 0; i < count; i++) {
							NumberValue val = GetVarValueImpl<NumberValue>(varName, true, newIndices);
							if (val.IsAnswered) {
								sum += val;
							}
							RepeatIndices.Increment(newIndices);
							counted = false;
						}
					}
					// With no iterations the value is still read once, so the variable is marked
					// as used and as a trigger.
					if (counted) { // Run for usage purposes if we didn't ask anything else
						GetVarValueImpl<NumberValue>(varName, true, newIndices);
					}
				}
				else if (v.Type == DialogItemType.ComputedVariable) {
					NumberValue summed = ((ComputedVariable)v).GetRepeatSum();
					if (summed.IsAnswered) {
						sum = summed;
					}
				}
			}
            return sum;
		}

		/// <summary>
		/// Creates or locates the node for a variable or dialog under the node being built and
		/// appends it. Variables asked from elsewhere are placed at the root. Repeated dialogs
		/// build one iteration per limited answer count, plus a trailing new iteration unless the
		/// maximum is reached.
		/// </summary>
		void DefineInterviewNode(Variable variable, bool wasAsked, bool newIteration) {
			BaseInterviewNode node = CurrentBuildNode;
			bool asked = wasAsked && node.Type != InterviewNodeType.Root;
			if (asked) {
				node = _root;
			}
			InterviewNode current;			// tracks the new tree branch that we construct and bash into the existing one
			bool found;

			// Process a Dialog
			if (variable.Type == DialogItemType.Dialog) {

				// Handle Dialogs specially; they may be repeated and they always have variables.
				Dialog d = variable as Dialog;

				// We're going to start a new branch for this dialog
				// Create or locate a node for the specified dialog
				bool parentActive = node.Active;
				// A dialog nested on an active parent is only evaluated when its item on the
				// parent needs it. Inactive branches are still built, but skip their scripts.
				if (parentActive && !wasAsked) {
					InterviewNode fetchNode = ((node.Type != InterviewNodeType.Repeat) ? node : node.Parent) as InterviewNode;
					if (fetchNode != null) {
						parentActive = fetchNode.ItemNodes[variable.Name].NeedsProcessing();
					}
				}

				//
				// A repeat dialog may only have a dialog item as a top level node on its dialog.  If the DialogItem
				// is another dialog, execute the following code block.  If the DialogItem is just a variable, ignore
				// this and follow the same process as though we had encountered any other variable.
				//
				if (d.IsRepeated && node.Type != InterviewNodeType.Repeat) {
					_varInfo.SetAddedToInterview(d, CurrentTemplate.Name);

					// This is the first iteration of the repeat.  Locate or create and
					// initialize the repeat node.
					RepeatNode rNode = RepeatNode.CreateOrLocate(this, node, d, out found);

					// Push the repeat node
					_outlineStack.Push(rNode);

					// Evaluate the repeat node(s).
					if (parentActive) {
						rNode.EvaluateText();
					}

					// Push the Repeat stack information
					PushRpt(d.Name);

					// Iterate the repeated dialog
					if (parentActive || !d.TrimEndmostIterations) {
						// CurrentIndex counts from 0. With 3 answered iterations and no limit,
						// iterations 0 to 2 are built here.
						while (CurrentIndex < TopLimitedAnswerCount) {
							DefineInterviewNode(d, false, false);
							IncRpt();
						}

						// trim off everything at the end of the new branch
						if (d.TrimEndmostIterations) {
							rNode.Children.TrimUnanswered();
						}
					}

					rNode.Active = parentActive;

					// Iterate once more if we haven't done it already (this is the "new instance")
					int answeredCount = rNode.Children.UpdatedCount;
					// UpdatedCount is taken after trimming, so the extra iteration follows the
					// last answered one.
					if (answeredCount < TopMaxRptCount) {
						DefineInterviewNode(d, false, true);
						IncRpt();
					}
					// The repeat's count is reset to the number of real iterations. The trailing
					// new iteration is not counted.
					TopRptCnt = (NumberValue)answeredCount;
					rNode.AnsweredIterationCount = answeredCount;
					rNode.Limit = TopRptLim;

					PopRpt();				// Pop the stack

					_outlineStack.Pop();

					current = rNode;

				}
				else {		// Handle a dialog

					DialogNode dlgNode;
					if (d.IsRepeated) {
						dlgNode = IterationNode.CreateOrLocate(this, node as RepeatNode, newIteration, out found);
					} else {
						_varInfo.SetAddedToInterview(d, CurrentTemplate.Name);
						dlgNode = DialogNode.CreateOrLocate(this, node, d, out found);
					}

					// Push one dialog node/variable node
					_outlineStack.Push(dlgNode);

					// Process any answer source for the existing node
					if (parentActive) {
						ProcessDialogScript(dlgNode);
						if (d.IsRepeated) {
							// Once per iteration, check for limit property to see if it's been LIMIT()'ed
							NumberValue limitValue = _varInfo.GetInfo(d, CurrentTemplate.Name).GetLimit(dlgNode.Indices);
							if (limitValue.IsAnswered) {
								TopRptLim = (int)limitValue.Value;
							}
						}
						dlgNode.EvaluateText();
					}

					// Notifications such as hide and gray will cascade down to the children from here
					dlgNode.Active = parentActive;

					// Dives down into the sub-dialog here
					foreach (IDialogItem i in d.VariableList) {
						if (i.Type == DialogItemType.Dialog) {
							DefineInterviewNode(i as Dialog, false, false);
						}
					}

					_outlineStack.Pop();

					current = dlgNode;
				}
			}
			else {	// Handle a variable

				_varInfo.SetAddedToInterview(variable, CurrentTemplate.Name);

				// Create or locate a node for the specified variable
				DefaultDialogNode newNode = DefaultDialogNode.CreateOrLocate(this, variable, out found);

				// Push one dialog node
				_outlineStack.Push(newNode);

				// Evaluate the variables
				newNode.EvaluateText();

				_outlineStack.Pop();

				current = newNode;
			}

			// Remove any children nodes that are new (this handles question marks and such that are not useful
			// to the interview)
			current.Children.Trim();
			
			// Tabulate the child's answered counts to help Navigator
			current.TabulateAnsweredStatus();

			// If we're changing this variable's position in the node tree, remove the old structure
			if (!found) {
				node.Children.RemoveUntil(current);
			}

			// Add the new node to the dialog tree
			node.Children.Add(current);
		}

		/// <summary>
		/// Returns the largest answer count among the dialog's variables. For example, if member A
		/// has 3 iterations and member B has 5, it returns 5. Nested dialogs count through their
		/// members (group type None) or their true/false proxy. Only top-level calls require a
		/// repeated dialog.
		/// </summary>
		private int GetAnswerCount(Dialog dialog, int[] indices, Dialog parent = null) {

			if (parent == null && !dialog.IsRepeated) {
				throw new EvmeDexIntrinsicException("The dialog " + dialog.Name + " is not repeated. " +
					"A dialog used with REPEAT, COUNT or SUM must have a repeated style.");
			}

			Answer answer;
			int answerCount = 0, largestCount = 0;

			foreach (IDialogItem di in dialog.VariableList) {
				if (di is Variable && di.Type != DialogItemType.Dialog &&
						_engine.Answers.TryGetAnswer(di.Name, (di as Variable).ValueType, out answer)) {
					// We've found the answer; populate the result number of answers for this Variable
					answerCount = answer.GetChildCount(indices);

					// If this is a TF GROUP dialog, need to check each Variable to see if GetAnswer works
					// if it does, need to get the count for that answer.
				} else if (di is Dialog) {
					if ((dialog).GroupType == TrueFalseGroupType.None) {
						answerCount = GetAnswerCount(di as Dialog, indices, dialog);
					} else if (_engine.Answers.TryGetAnswer(di.Name, ValueType.TrueFalse, out answer)) {
						// We've found the hidden proxy dialog for a GROUP dialog - poll for the count
						answerCount = answer.GetChildCount(indices);
					}
				}

				if (answerCount > largestCount) {
					largestCount = answerCount;
				}
			}

			return largestCount;
		}

		/// <summary>
		/// Runs a dialog's answer source, then applies automatic gray and hide from the usage pass.
		/// It then reconciles the multiple choice answers as one bulk change, and decides NOTA
		/// visibility before notifying the items.
		/// </summary>
		void ProcessDialogScript(DialogNode dlgNode) {
			Dialog dlg = dlgNode.Dialog;
			foreach (DialogItemNode i in dlgNode.ItemNodes) {
				i.PrepareForScriptEvaluation();
			}
			dlg.EvaluateScript();

			// Answered state of the current iteration must be known before we select variable values to ask.
			if (this.Engine.AutoInterviews) {
				PushScript(dlg.Name, ScriptType.Dialog);
				int[] indexes = _repeatStack.GetIndices();
				foreach (IDialogItem i in dlg.VariableList) {
					// Do not automatically gray dialogs, because we will create the variables that
					// the dialog depends on (thus answering it).
					if (i is Variable && !(i is Dialog)) {
						Variable var = i as Variable;
						VariableInfo vInfo = _varInfo.GetInfo(var, CurrentTemplate.Name);
						bool used = vInfo.GetUsed(indexes);
						if (var.AutoInterviewAction == AutoInterviewAction.Hide) {
							AutoHideVar(var.Name, !used);
						} else if (var.AutoInterviewAction == AutoInterviewAction.Gray) {
							AutoGrayVar(var.Name, !used);
						}
					}
				}
				PopScript();
			}

			// Tweak wishy-washy MC variables before we show the user anything.
			this.BeginBulkAnswerChange();
			foreach (IDialogItem item in dlg.VariableList) {
				if (item.Type == DialogItemType.MultipleChoiceVariable) {
					MultipleChoiceVariable v = item as MultipleChoiceVariable;
					Answer a = this.Engine.GetAnswer(v.Name, v.ValueType);
					if (a != null) {
						MultipleChoiceValue val = a.GetValue<MultipleChoiceValue>(dlgNode.Indices);
						if (v.ReconcileOptions(ref val, GetRuntimeOptionsForVariable(v, dlgNode.TemplateOfOrigin.Name))) {
							this.Engine.LoadAnswerValue(v.Name, val, v.SaveAnswer, dlgNode.Indices);
						}
					}
				}
			}
			this.EndBulkAnswerChange(true);

			List<DialogItemNode> NOTAProxies = new List<DialogItemNode>();
			bool foundSelection;
			int currentGroup;
			// A None-of-the-Above item is hidden unless a visible item of the same group appears
			// after the previous NOTA item. The list is cleared at every NOTA item, so each NOTA
			// only sees the items since the previous one.
			foreach (DialogItemNode itemNode in dlgNode.ItemNodes) {
				if (itemNode.NoneOfTheAbove) {
					foundSelection = true;
					currentGroup = itemNode.GroupNumber;
					foreach (DialogItemNode item in NOTAProxies) {
						if (item.GroupNumber == currentGroup && item.Visible) {
							foundSelection = false;
							break;
						}
					}
					itemNode.Hidden = foundSelection;
					NOTAProxies.Clear();
				} else if (itemNode.GroupNumber >= 0) {
					NOTAProxies.Add(itemNode);
				}
			}

			foreach (DialogItemNode itemNode in dlgNode.ItemNodes) {
				itemNode.AfterScriptEvaluation();
			}

            // Check for hidden iterations and set IterationHidden if we should
            if (dlg.RepeatType == RepeatType.Series) {
                if (dlgNode is IterationNode) {
                    bool foundUnhidden = true;

                    foreach (DialogItemNode din in dlgNode.ItemNodes) {
                        if (!din.Hidden) {
                            foundUnhidden = false;
                            break;
                        }
                    }
                    (dlgNode as IterationNode).IterationHidden = foundUnhidden;
                }
            }
        }

		internal int[] GetCurrentIndices() {
			return _repeatStack.GetIndices();
		}

		internal int CurrentIndex {
			get {
				if (_repeatStack.Count == 0) {
					throw new InvalidOperationException("Error: Unable to access the top of an empty repeat stack.");
				}
				return _repeatStack.Peek().Index;
			}
			set {
				if (_repeatStack.Count == 0) {
					throw new InvalidOperationException("Error: Unable to access the top of an empty repeat stack.");
				}
				_repeatStack.Peek().Index = value;
			}
		}

		bool FirstRpt {
			get {
				foreach (RepeatStackFrame rf in _repeatStack) {
					if (rf.Index > 0) {
						return false;
					}
				}
				return true;
			}
		}

		int TopRptLim {
			get {
				if (_repeatStack.Count == 0) {
					throw new InvalidOperationException("Error: Unable to access the top of an empty repeat stack.");
				}
				return _repeatStack.Peek().Limit;
			}
			set {
				if (_repeatStack.Count == 0) {
					throw new InvalidOperationException("Error: Unable to access the top of an empty repeat stack.");
				}
				_repeatStack.Peek().Limit = value;
			}
		}

		int TopLimitedAnswerCount {
			get {
				if (_repeatStack.Count == 0) {
					throw new InvalidOperationException("Error: Unable to access the top of an empty repeat stack.");
				}
				return _repeatStack.Peek().LimitedAnsweredCount;
			}
		}

		int TopMaxRptCount {
			get {
				if (_repeatStack.Count == 0) {
					throw new InvalidOperationException("Error: Unable to access the top of an empty repeat stack.");
				}
				return _repeatStack.Peek().MaxCount;
			}
		}
		#endregion Intrinsic Support - Template Methods

		private class RepeatStackFrame
		{
			private string _dialogName;
			private int _index;
			private int _answeredCount;
			private int _limit;

			public List<int> repeatMap { get; set; }
			public ListPunctuation lp { get; set; }

			public RepeatStackFrame(string dialogName)
			{
				_dialogName = dialogName;
				_index = 0;
				_limit = 0;
				_answeredCount = 0;
			}

			public string DialogName
			{
				get { return _dialogName; }
			}

			public int Index
			{
				get { return _index; }
				set { _index = value; }
			}

			public int AnsweredCount
			{
				get { return _answeredCount; }
				set { _answeredCount = value; }
			}

			public int Limit
			{
				get { return _limit; }
				set { 
					// Zero and negative limits both mean "no limit". Limit is therefore never
					// negative, and the count properties above can test it against 0.
					if (value > 0) {
						_limit = value;
					} else {
						_limit = 0;
					}
				}
			}

			public int LimitedAnsweredCount {
				get {
					// The number of answered iterations that are actually built. It is
					// AnsweredCount unless a positive Limit is smaller. With Limit 2 and 5
					// answered it returns 2. With Limit 0 it returns AnsweredCount unchanged.
					return (Limit == 0 || AnsweredCount <= Limit ? AnsweredCount : Limit);
				}
			}

			public int MaxCount {
				get {
					// The iteration count the repeat may reach, including the empty "new instance"
					// iteration. With no limit, or while AnsweredCount is below the limit, it is
					// AnsweredCount + 1; otherwise it is capped at Limit. With Limit 0 and 3
					// answered iterations it returns 4. With Limit 5 and 5 answered it returns 5,
					// so no new instance is offered.
					return (Limit == 0 || AnsweredCount < Limit ? AnsweredCount + 1 : Limit);
				}
			}
		}

	    private class RepeatStack : Stack<RepeatStackFrame>
	    {
	        public RepeatStack() : base(4) { }

	        /// <summary>
	        /// The stack enumerates from the top (innermost repeat) down, so the array is filled
	        /// from the end. Index 0 is the outermost repeat. With an outer frame at 2 and an inner
	        /// frame at 0 the result is {2, 0}. An empty stack gives an empty array.
	        /// </summary>
	        public int[] GetIndices()
	        {
	            int count = Count;
	            int[] indices = new int[count];
	            int i = count - 1;
	            foreach (RepeatStackFrame f in this)
	            {
	                indices[i--] = f.Index;
	            }
	            return indices;
	        }

	    }

	    // Element for the script stack
	    private class ScriptStackFrame
	    {
	        private string _varName;
	        private ScriptType _type;

	        public ScriptStackFrame(string varName, ScriptType type)
	        {
	            _varName = varName;
	            _type = type;
	        }

	        public string VariableName { get { return _varName; } }
	        public ScriptType ScriptType { get { return _type; } }
	    }

	    // The script stack
	    private class ScriptStack : Stack<ScriptStackFrame>
	    {
	        public ScriptStack() { }

	        public string TopDialogScript
	        {
	            get
	            {
	                // Only the top frame counts. Inside a computation called from a dialog script,
	                // this is null, while CurrentDialogScript still finds the dialog.
	                return ((Count > 0) && (Peek().ScriptType == ScriptType.Dialog))
	                    ? Peek().VariableName : null;
	            }
	        }

	        public bool InDialogScript
	        {
	            get
	            {
	                return TopDialogScript != null;
	            }
	        }

	        public string CurrentDialogScript
	        {
	            get
	            {
	                foreach (ScriptStackFrame f in this)
	                {
	                    if (f.ScriptType == ScriptType.Dialog) { return f.VariableName; }
	                }
	                return null;
	            }
	        }

	        public bool InDialogScriptOrCallee
	        {
	            get
	            {
	                return CurrentDialogScript != null;
	            }
	        }

	        public bool InComputationScript
	        {
	            get
	            {
	                foreach (ScriptStackFrame f in this)
	                {
	                    if (f.ScriptType == ScriptType.Computation) { return true; }
	                }
	                return false;
	            }
	        }

			// A computation script can return TRUE for both InDoNotAskProperty and InAskProperty if there
			// is no DiscInt at the top of the stack.  We check for DoNotAsk first to resolve this conflict.
	        public bool InDoNotAskProperty
	        {
	            get
	            {
	                foreach (ScriptStackFrame f in this)
	                {
	                    if (f.ScriptType == ScriptType.DoNotAskProperty) { return true; }
	                }
	                return false;
	            }
	        }

	        /// <summary>
	        /// The frame closest to the top wins. A suppress frame above an ask frame gives false.
	        /// </summary>
	        public bool InAskProperty
	        {
	            get
	            {
	                foreach (ScriptStackFrame f in this)
	                {
	                    if (f.ScriptType == ScriptType.DoNotAskProperty) { return false; }
	                    if (f.ScriptType == ScriptType.AskProperty) { return true; }
	                }
	                return false;
	            }
	        }

	    }
	}

}
