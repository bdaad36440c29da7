using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Windows;

namespace EvmeDex.Server.Engine
{
	/// <summary>
	/// Represents a node in a tree. There are a number of specific kinds
	/// of nodes, including DialogNode.
	/// </summary>
	public abstract class InterviewNode : BaseInterviewNode
	{
		#region Fields
		protected Template _template = null;
		protected Dialog _dialog = null;
		protected int[] _indices = null;
		protected InterviewNode _owner = null;
		protected bool _active = true;
		protected bool _autoHidden = false;
		protected string _title = null;
		protected DialogItemNodeList _itemNodes;
		protected static readonly DialogItemNodeList EmptyItemNodes = new DialogItemNodeList(0);
		protected int _focusedItem = -1;
		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the InterviewNode class.
		/// </summary>
		/// <param name="interview">The Interview.</param>
		/// <param name="type">The type of InterviewNode.</param>
		/// <param name="parent">The parent.</param>
		protected InterviewNode(Interview interview, InterviewNodeType type, BaseInterviewNode parent, Dialog dialog, int[] indices)
			: base(interview, type, parent)
		{
			_template = interview.CurrentTemplate;
			_dialog = dialog;
			_indices = indices;
			_owner = null;
			// A node built during a rebuild while another node is being built, other than its own
			// parent, is recorded as implicitly owned by that node. This is what makes
			// AskedImplicitly true.
			if (interview.InRebuild && interview.CurrentBuildNode != parent)
				_owner = interview.CurrentBuildNode as InterviewNode;
			// All nodes share one static empty list until real item nodes are assigned, so
			// _itemNodes is never null.
			_itemNodes = EmptyItemNodes;
			_focusedItem = -1;
		}

		#endregion

		#region Properties and methods

		/// <summary>
		/// Gets associated Dialog.
		/// </summary>
		public Dialog Dialog
		{
			get { return _dialog; }
		}

		/// <summary>
		/// Provide specific implementation for the abstract base class property.
		/// </summary>
		public virtual Variable Variable
		{
			get { return _dialog; }
		}

		/// <summary>
		/// Gets the original template from which this template was included.
		/// </summary>
		public Template TemplateOfOrigin
		{
			get { return _template; }
		}

		/// <summary>
		/// Gets the iteration indices.
		/// </summary>
		public int[] Indices
		{
			// A null _indices means the node has not been initialised yet. Callers receive the
			// shared empty index array instead of null.
			get { return (_indices == null) ? RepeatIndices.Empty : _indices; }
		}

		/// <summary>
		/// Gets a list of answered items.
		/// </summary>
		public DialogItemNodeList ItemNodes
		{
			get { return _itemNodes; }
		}

		/// <summary>
		/// Gets an enumerator of children forming the logical "outline list" for this node. By default, this includes all non-OnParent 
		/// children, and all children of OnParent children.
		/// </summary>
		public override IEnumerable<InterviewNode> OutlineChildren
		{
			get
			{
				for (int i = 0; i < _children.Count; i++)
				{
					InterviewNode node = _children[i];
					// Children shown on the parent's page are flattened into this node's outline,
					// and this applies recursively through nested OnParent children.
					if (node.IsOnParent)
					{
						foreach (InterviewNode node2 in node.OutlineChildren)
						{
							yield return node2;
						}
					}
					else
					{
						yield return node;
					}
				}
			}
		}

		/// <summary>
		/// Gets an enumerator of children forming the logical "outline list" for this node. By default, this includes all non-OnParent 
		/// children, and all children of OnParent children.
		/// </summary>
		public override IEnumerable<InterviewNode> OutlineChildrenReverse
		{
			get
			{
				for (int i = _children.Count - 1; i >= 0; i--)
				{
					InterviewNode node = _children[i];
					if (node.IsOnParent)
					{
						foreach (InterviewNode node2 in node.OutlineChildrenReverse)
						{
							yield return node2;
						}
					}
					else
					{
						yield return node;
					}
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether the node was created implicitly.
		/// </summary>
		public bool AskedImplicitly
		{
			get { return _owner != null; }
		}

		/// <summary>
		/// Gets Info owner node. In other words, this node was implicitly created by
		/// its Owner node.
		/// </summary>
		public InterviewNode Owner
		{
			get { return _owner; }
		}

		/// <summary>
		/// Gets a value indicating whether the node is a part of an iteration that's rendered in a spreadsheet.
		/// </summary>
		public bool IsSpreadsheetRow
		{
			get { return Type == InterviewNodeType.Iteration && Dialog.RepeatType == RepeatType.Spreadsheet; }
		}

		/// <summary>
		/// Gets a value indicating whether the node is a part of an iteration that's rendered in a spreadsheet, 
		/// and the node is an InterviewNode that borrows the visual elements of the other nodes and temporarily replaces them.
		/// </summary>
		public bool IsSpreadsheetRowInEditMode
		{
			get { return IsSpreadsheetRow && (Parent as RepeatNode).EditRowMode; }
		}

		/// <summary>
		/// Gets a value indicating whether the node is a part of an iteration that's rendered in a spreadsheet, 
		/// and the node itself is rendered in the spreadsheet.
		/// </summary>
		public bool IsSpreadsheetRowInSpreadsheet
		{
			get { return IsSpreadsheetRow && !(Parent as RepeatNode).EditRowMode; }
		}

		/// <summary>
		/// Gets a value indicating whether the node is displayed on the parent's page.
		/// </summary>
		public bool IsOnParent
		{
			get
			{
				if (!Dialog.IsOnParent)
					return false;

				if (_parent.Type == InterviewNodeType.Root)
					return false;

				// A child of a spreadsheet row that is shown in the grid does not join the
				// parent's page; it keeps its own outline entry.
				if (_parent.Type == InterviewNodeType.Iteration && (_parent as IterationNode).IsSpreadsheetRowInSpreadsheet)
					return false;

				return true;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether node is displayed on its own page, instead of part of a multipage interview.
		/// </summary>
		public override bool OnSinglePage
		{
			get
			{
				if (IsOnParent)
					return _parent.OnSinglePage;

				return base.OnSinglePage;
			}
		}

		/// <summary>
		/// Clears any recorded state and recursively clears the state of the tree's children.
		/// </summary>
		/// <param name="flagsToClear"></param>
		internal override void ClearUpdateFlags(DialogUpdateFlags flagsToClear)
		{
			if ((flagsToClear & DialogUpdateFlags.DialogContentRelated) != 0)
				_itemNodes.ClearUpdateFlags();
			base.ClearUpdateFlags(flagsToClear);
		}

		protected void SetIndex(int[] newIndex)
		{
			// Nothing happens when the new base indices are related to the current ones. Otherwise
			// the base portion is replaced, and the change is pushed down to every descendant.
			if (!RepeatIndices.AreRelated(newIndex, _indices))
			{
				// Titles change with the indices only where the index is visible: on iteration
				// pages, and on cells of rows shown in a spreadsheet.
				if ((_type == InterviewNodeType.Iteration && !IsSpreadsheetRowInSpreadsheet)
					|| (_parent.Type == InterviewNodeType.Iteration && (_parent as IterationNode).IsSpreadsheetRowInSpreadsheet))
					SetUpdateFlags(DialogUpdateFlags.Title | DialogUpdateFlags.NodeTitle);
				_indices = RepeatIndices.SetBaseIndices(_indices, newIndex);
				foreach (InterviewNode child in _children)
					child.SetIndex(newIndex);
			}
		}

		internal void OffsetIndex(int offsetAmount, int repeatLevel)
		{
			// This indexes _indices directly, so it assumes the node already has indices that are
			// at least repeatLevel+1 deep.
			_indices[repeatLevel] += offsetAmount;
			if ((_type == InterviewNodeType.Iteration && !IsSpreadsheetRowInSpreadsheet)
				|| (_parent.Type == InterviewNodeType.Iteration && (_parent as IterationNode).IsSpreadsheetRowInSpreadsheet))
				SetUpdateFlags(DialogUpdateFlags.Title | DialogUpdateFlags.NodeTitle);
			// Must make sure to offset the node in the index dictionary...
			_interview.OffsetIndicesForId(_id, offsetAmount, repeatLevel);
			foreach (InterviewNode child in _children)
				child.OffsetIndex(offsetAmount, repeatLevel);
		}

		protected virtual string GetCaption(FormattingContext context, DotCode.ProcessorDelegate processDotCodes, out InterviewNodeOutlineFontFlags outlineFontFlags)
		{
			outlineFontFlags = InterviewNodeOutlineFontFlags.None;
			// A cell in a spreadsheet row is captioned with either the "new" label or the
			// row-index prefix. Without a title, the dialog name is used instead of the title.
			if (_parent.Type == InterviewNodeType.Iteration && (_parent as IterationNode).IsSpreadsheetRowInSpreadsheet)
			{
				if (_parent.New)
				{
					return (Locale.GetStr("ui_new") + ": " + (string.IsNullOrEmpty(_title) ? _dialog.Name : processDotCodes(FixAmpersands(_title, false), context, out outlineFontFlags)));
				}
				else
				{
					return (RepeatIndices.ToPrefixString(_indices) + (string.IsNullOrEmpty(_title) ? _dialog.Name : processDotCodes(FixAmpersands(_title, false), context, out outlineFontFlags)));
				}
			}
			else
			{
				if (!string.IsNullOrEmpty(_title))
				{
					return (processDotCodes(FixAmpersands(_title, false), context, out outlineFontFlags));
				}
				else
				{
					return (Variable.Name);
				}
			}
		}

		public override bool New
		{
			get
			{
				if (_parent.Type == InterviewNodeType.Iteration && (_parent as IterationNode).IsSpreadsheetRowInSpreadsheet)
					return _parent.New;
				return base.New;
			}
		}

		public override bool IsHiddenNew
		{
			get
			{
				if (_parent.Type == InterviewNodeType.Iteration && (_parent as IterationNode).IsSpreadsheetRowInSpreadsheet)
					return _parent.IsHiddenNew;
				return base.IsHiddenNew;
			}
		}

		/// <summary>
		/// Use the * for required fields?
		/// </summary>
		public bool RequiredAsterisk
		{
			get
			{
				return _interview.Engine.RequiredAsterisk;
			}
		}

		/// <summary>
		/// Gets whether this node is truly required,
		/// given the status of new-ness, hiddenness, and part-ofness.
		/// This does not look inside for child nodes.
		/// </summary>
		public bool RequiredIsEnforcable
		{
			get
			{
				// By definition, if the node is not active, it should not be checked for requirements.
				if (!Active)
					return false;

				if (_type == InterviewNodeType.Iteration)
				{
					// The explicit upcast is needed because C# does not allow a direct "as"
					// conversion from this type to the derived IterationNode.
					IterationNode itNode = this as IterationNode;
					// A new iteration with a nonzero IterationNumber should not be checked for requirements.
					if (itNode.New && itNode.IterationNumber > 0)
						return false;
				}

				// If the AllNew bit is set, that means everything is new for the parent iteration, so
				// only the first of them is required to be answered.
				if (AllNew && !RepeatIndices.IsFirst(_indices))
					return false;

				// Check also whether the node or any of its ancestors is no longer part
				// of its parent's list of children. This means that they are to be ignored for
				// requirement checking. The only time this happens is for V8 spreadsheet conditionals.
				// V8 spreadsheet conditionals cause the node to be re-created when their conditions change,
				// so the old nodes (usually hidden) are never removed. In a case where a variable is displaying
				// an empty prompt in a spreadsheet, and the node is removed because of a conditional change,
				// the old node with an empty prompt will remain hidden in the spreadsheet; but we don't want to make
				// it required.
				if (!GetIsPartOfInterview())
					return false;

				return true;
			}
		}

		/// <summary>
		/// Gets whether this node is part of the _interview.
		/// </summary>
		/// <returns></returns>
		private bool GetIsPartOfInterview()
		{
			// This walks up to the root. The node counts as part of the interview only if every
			// link from it to the root is still in its parent's Children list.
			bool foundOut = true;
			if (_parent.Type != InterviewNodeType.Root)
				foundOut = ((InterviewNode)_parent).GetIsPartOfInterview();

			if (foundOut)
				foundOut = _parent.Children.Contains(this);

			return foundOut;
		}

		/// <summary>
		/// Gets the outline text for this node.
		/// </summary>
		public string Caption
		{
			get
			{
				InterviewNodeOutlineFontFlags outlineFontFlags;
				return GetCaption(FormattingContext.PlainText, DotCode.DefaultProcessor, out outlineFontFlags);
			}
		}

		/// <summary>
		/// Gets the title text for this node.
		/// </summary>
		/// <param name="outlineFontFlags">Font modifications which should be applied by the outline list.</param>
		public string GetOutlineCaption(out InterviewNodeOutlineFontFlags outlineFontFlags)
		{
			return GetCaption(FormattingContext.OutlineText, DotCode.DefaultProcessor, out outlineFontFlags);
		}

		/// <summary>
		/// Provides a title for the node.
		/// </summary>
		public string Title
		{
			get { return _title; }
			set
			{
				// Note: The title is displayed in various places. Just set all of them because
				// it's usually cheaper than figuring out which ones are actually showing.
				if (value != _title)
					SetUpdateFlags(DialogUpdateFlags.Title | DialogUpdateFlags.NodeTitle);
				_title = value;
			}
		}

		/// <summary>
		/// Message to display in the error panel while navigating to this node.
		/// </summary>
		public string ErrorText { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether the node is auto-hidden (part of an iteration base block)
		/// </summary>
		public virtual bool AutoHidden
		{
			get { return _autoHidden; }
			set
			{
				if (_autoHidden != value)
				{
					_autoHidden = value;
					// Auto-hiding deactivates the node, and un-hiding reactivates it. Active is
					// changed only when the hidden state actually changes.
					Active = !value;
				}
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether node is active (isn't in a hidden iteration) and not explicitly autoHidden.
		/// </summary>
		public override bool Active
		{
			get { return _active; }
			internal set
			{
				if (_active != value)
				{
					_active = value;
					// The parent's child count is marked dirty because the number of visible
					// children has changed.
					_parent.SetUpdateFlags(DialogUpdateFlags.ChildCount | DialogUpdateFlags.NodeChildCount);

					// Deactivation cascades to every descendant. Reactivation does not, so each
					// child must be turned back on separately.
					if (!_active)
					{
						foreach (InterviewNode child in Children)
						{
							child.Active = false;
						}
					}
				}
			}
		}


		/// <summary>
		/// Determines whether this node is implicitly owned
		/// (or is owned transitively) by another node.
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		private bool IsOwnedBy(InterviewNode node)
		{
			// Only implicitly created nodes can be owned, so the recursion below follows owner
			// links and stops when it reaches an explicitly asked owner.
			if (!AskedImplicitly)
				return false;

			// If our owner is that node, then yes.
			if (_owner == node)
				return true;

			// If our owner was implied, ask it.
			if (_owner.AskedImplicitly)
				return _owner.IsOwnedBy(node);

			// If our owner lies beneath that node, then yes.
			if (_owner.IsDescendantOf(node))
				return true;

			// Otherwise ask the nearest implicitly asked ancestor of our owner.
			InterviewNode ancestor = _owner.Parent as InterviewNode;
			// When the owner was asked explicitly, ownership passes up through its nearest
			// implicitly asked ancestor. If there is no such ancestor, the answer is no.
			while (ancestor != null && !ancestor.AskedImplicitly)
				ancestor = ancestor.Parent as InterviewNode;

			return ancestor != null && ancestor.IsOwnedBy(node);
		}

		/// <summary>
		/// Gets the endpoints of a range of sibling nodes implicitly asked by this node.
		/// </summary>
		/// <param name="startIndex">The start index of the implicit sibling nodes.</param>
		/// <param name="endIndex">One past the end of the implicit sibling nodes.</param>
		internal void FindNodesAskedImplicitly(out int startIndex, out int endIndex)
		{
			// Figure out who our sibling ancestor is.
			InterviewNode ancestorNode = this;
			while (ancestorNode.Parent.Type != InterviewNodeType.Root)
				ancestorNode = ancestorNode.Parent as InterviewNode;
			RootNode parent = ancestorNode.Parent as RootNode;

			// The endIndex is our ending node.
			endIndex = parent.Children.IndexOf(ancestorNode);

			// The startIndex starts there and goes back to the beginning, so long as those are all owned by this node.
			startIndex = endIndex;
			// This walks back over the run of implicitly asked root children just before our
			// root-level ancestor. The result is a half-open range [startIndex, endIndex) that
			// ends at that ancestor and excludes it.
			while (startIndex > 0 && parent.Children[startIndex - 1].AskedImplicitly)
				startIndex--;

			// The range is narrowed from both ends to nodes owned by this node. Unowned nodes in
			// the middle of the range are not removed.
			while (startIndex < endIndex && !parent.Children[startIndex].IsOwnedBy(this))
				startIndex++;
			// Only trailing implicit nodes are trimmed here. If the range collapses, startIndex
			// equals endIndex and the range is empty.
			while (endIndex > startIndex && parent.Children[endIndex - 1].AskedImplicitly && !parent.Children[endIndex - 1].IsOwnedBy(this))
				endIndex--;
		}

		public IEnumerable<InterviewNode> GetNodesAskedImplicitly()
		{
			int startIndex, endIndex;
			FindNodesAskedImplicitly(out startIndex, out endIndex);
			for (int i = startIndex; i < endIndex; i++)
				yield return _interview.Root.Children[i];
		}

		#region Dialog title handling

		private string GenerateDefaultTitle()
		{
			Dialog dialog = Dialog;
			IDialogItem dlgItem = null;
			string genTitle = null;
			bool endsWithEtc = false;

			for (int i = 0; i < dialog.VariableList.Count; i++)
			{
				dlgItem = dialog.VariableList[i];
				if (dlgItem is Variable)
				{
					// If any later item is also a variable, the generated title gets ", etc."
					// appended to show that it names only the first one.
					for (int j = i + 1; j < dialog.VariableList.Count; j++)
					{
						if (dialog.VariableList[j] is Variable)
						{
							endsWithEtc = true;
							break;
						}
					}
					Variable variable = (Variable)dlgItem;

					// The first variable decides the title whether or not it has text. The order
					// is its title, then its trimmed prompt, then its name.
					genTitle = variable.EvaluateTitle();
					if (!string.IsNullOrEmpty(genTitle))
						break;
					genTitle = TrimForUseAsTitle(variable.EvaluatePrompt());
					if (!string.IsNullOrEmpty(genTitle))
						break;
					genTitle = variable.Name;
					break;
				}
				else if (dlgItem.Type == DialogItemType.TextDialogElement)
				{
					TextDialogElement textDlgEl = dlgItem as TextDialogElement;
					genTitle = TrimForUseAsTitle(textDlgEl.EvaluateText());
					if (string.IsNullOrEmpty(genTitle))
						continue;
					break;
				}
				else if (dlgItem.Type == DialogItemType.HorizontalDividerDialogElement)
				{
					HorizontalDividerDialogElement divDlgEl = dlgItem as HorizontalDividerDialogElement;
					genTitle = divDlgEl.EvaluateCaption().Trim();
					if (!string.IsNullOrEmpty(genTitle))
						break;
				}
			}
			// The literal "NONE" suppresses the title entirely and also drops the ", etc." suffix.
			// A dialog with nothing usable is titled "Empty Dialog".
			if (string.IsNullOrEmpty(genTitle))
				genTitle = "Empty Dialog";
			else if (string.CompareOrdinal(genTitle, "NONE") == 0)
			{
				genTitle = String.Empty;
				endsWithEtc = false;
			}

			if (endsWithEtc)
				genTitle += ", etc.";

			return genTitle;
		}

		protected virtual string EvaluateTitle()
		{
			string evaluatedTitle = _dialog.EvaluateTitle();

			// A generated title is used only when the dialog's own title is empty and the
			// preference for generating titles is on.
			if (string.IsNullOrEmpty(evaluatedTitle) && _interview.PreferenceCache.GenerateDialogTitles)
			{
				evaluatedTitle = GenerateDefaultTitle();
			}

			return evaluatedTitle;
		}

		public void EvaluateText()
		{
			Title = EvaluateTitle();
			// Flags from the item updates are OR-ed in so that earlier pending updates are not
			// lost.
			_updateFlags |= _itemNodes.Update();
		}

		/// <summary>
		/// Gets a value indicating whether this node appears in the outline list.
		/// </summary>
		public virtual bool ShowInOutline
		{
			get
			{
				if (AutoHidden)
					return false;
				return Active && !IsHiddenNew;
			}
		}

		public override bool AvailableForNavigation
		{
			get
			{
				return ShowInOutline;
			}
		}

		/// <summary>
		/// Performs implicit answer processing on the engine. Called after node answer syncing
		/// and resyncing cause conditionals to be hooked up appropriately on the engine.
		/// </summary>
		public virtual void DoImplicitAnswerProcessing()
		{
			// NOOP
		}

		#endregion

		internal void ClearGroupedItems(int beginIndex, int endIndex, DialogItemNode exceptThisOne)
		{
			if (_type != InterviewNodeType.Dialog && _type != InterviewNodeType.Iteration)
				throw new InvalidOperationException("Cannot perform grouped true false operations on this type of node");

			// Spreadsheet rows are allowed through even when the dialog's true/false items are
			// ungrouped.
			if (_dialog.GroupType == TrueFalseGroupType.None && !IsSpreadsheetRow)
				throw new InvalidOperationException("Cannot perform grouped true false operations on a dialog with ungrouped true false variables");

			_interview.BeginBulkAnswerChange();  // We're going to need to sync quite a few answers, so setup bulk updates

			bool anyAskedImplicitly = false;

			// endIndex is inclusive. Every true/false item in the range except the chosen one is
			// set to false.
			for (int i = beginIndex; i <= endIndex; i++)
			{
				DialogItemNode node = _itemNodes[i];

				if (node != exceptThisOne)
				{
					IDialogItem item = node.DialogItem;
					if (item.Type == DialogItemType.TrueFalseVariable || item.Type == DialogItemType.HiddenBoolean)
					{
						_interview.Engine.LoadAnswerValue<TrueFalseValue>(item.Name, new TrueFalseValue(false), ((Variable)item).SaveAnswer, _indices);
						node.SetUpdateFlags(DialogUpdateFlags.ScriptAnswer);
						anyAskedImplicitly = true;
					}
				}
			}

			// Special option
			if (_dialog.NoneOfTheAbove) { 
				// The None of the Above item must sit directly after the group's last item. A
				// single-item group still refreshes it even when nothing was cleared.
				if (anyAskedImplicitly || (beginIndex == endIndex)) {
					if (!_itemNodes[endIndex + 1].NoneOfTheAbove) {
						throw new InvalidOperationException("Failed to find None of the Above item in the expected position.");
					}
					_itemNodes[endIndex + 1].SetUpdateFlags(DialogUpdateFlags.ScriptAnswer);
				}
			}

			// Passing false skips recalculating dependent navigation, since setting grouped flags
			// to false does not change which pages exist.
			_interview.EndBulkAnswerChange(false);  // If false, there are no changes to be made dependent navigation points, so don't recalc.
		}

		/// <summary>
		/// Clears the node's answers.
		/// </summary>
		public void ClearAnswers()
		{
			ClearAnswers(true);
		}

		/// <summary>
		/// Clears the node's answers, optionally saving the current answer to engine first.
		/// </summary>
		/// <param name="saveCurrentAnswerFirst"></param>
		internal void ClearAnswers(bool saveCurrentAnswerFirst)
		{
			_interview.BeginBulkAnswerChange(); // We're going to need to sync quite a few answers, so setup bulk updates

			// Pending UI edits are synced first so that a later sync cannot write them back over
			// the cleared answers.
			if (saveCurrentAnswerFirst)
			{	// Sync any pending answers (in UI)
				DoAnswerSync();
			}

			foreach (DialogItemNode itemNode in _itemNodes)
			{
				itemNode.ClearAnswer(false);
			}
			// Implicit processing runs after clearing so that derived answers reflect the empty
			// values. This happens inside the bulk change.
			DoImplicitAnswerProcessing();

			_interview.EndBulkAnswerChange(true); // The dependent navigation points could have changed
		}

		/// <summary>
		/// Determines whether an answer to a particular variable exists within the context
		/// of this InterviewNode.
		/// </summary>
		/// <param name="variable">The variable to examine for an answer.</param>
		/// <returns>true, if an answer exists; false otherwise.</returns>
		internal bool VariableHasAnswer(Variable variable)
		{
			if (variable != null)
			{
				Answer answer = _interview.Engine.GetAnswer(variable.Name, variable.ValueType);
				if (answer != null)
				{
					return answer.GetAnswered(_indices);
				}
			}

			return false;
		}

		/// <summary>
		/// Determines whether an answer to a particular variable exists, and
		/// if so, whether a user has modified that answer.
		/// </summary>
		/// <param name="variable">The variable to examine.</param>
		/// <returns>true, if the variable has a modified answer; false otherwise.</returns>
		/// <remarks>
		/// Variables that have been answered and locked are never modifiable.
		/// Variables that have been answered without locking are initially modifiable, but
		/// become unmodifiable if the user explicitly changes the answer (i.e., provides
		/// a value for the variable). Variables that have been answered are never
		/// modifiable on iteration nodes that are new and not user extendible.
		/// </remarks>
		internal bool VariableIsUserModifiable(Variable variable)
		{
			bool modifiable = false;
			if (variable != null)
			{
				modifiable = true;
				Answer answer = _interview.Engine.GetAnswer(variable.Name, variable.ValueType);
				if (answer != null)
				{
					modifiable = answer.GetUserModifiable(_indices);
					// Answers in a new iteration cannot be edited unless the repeat is user
					// extendible.
					if (modifiable && this.Type == InterviewNodeType.Iteration && (this as IterationNode).New && !UserExtendible)
					{
						modifiable = false;
					}
				}
			}
			return modifiable;
		}

		/// <summary>
		/// Gets the answer held by the Interview Engine.
		/// </summary>
		internal bool GetVariableAnswerDouble(NumberVariable variable, out double answer)
		{
			Answer baseAnswer = _interview.Engine.GetAnswer(variable.Name, variable.ValueType);
			if (baseAnswer != null)
			{
				NumberValue value = baseAnswer.GetValue<NumberValue>(_indices);
				if (value.IsAnswered)
				{
					answer = value.Value;
					return true;
				}
			}
			// When there is no answer, the out values are NaN, MinValue or null, and the method
			// returns false.
			answer = double.NaN;
			return false;
		}

		internal bool GetVariableAnswerDate(DateVariable variable, out DateTime answer)
		{
			Answer baseAnswer = _interview.Engine.GetAnswer(variable.Name, variable.ValueType);
			if (baseAnswer != null)
			{
				DateValue value = baseAnswer.GetValue<DateValue>(_indices);
				if (value.IsAnswered)
				{
					answer = value.Value;
					return true;
				}
			}
			answer = DateTime.MinValue;
			return false;
		}

		internal bool GetVariableAnswerList(MultipleChoiceVariable variable, out string[] answer)
		{
			Answer baseAnswer = _interview.Engine.GetAnswer(variable.Name, variable.ValueType);
			// If the variable has a default, an answer object is created even when none exists, so
			// the default can be stored below.
			if (baseAnswer == null && variable.DefaultValue != null)
			{
				baseAnswer = _interview.Engine.Answers.CreateAnswer<MultipleChoiceValue>(variable.Name);
			}
			if (baseAnswer != null)
			{
				MultipleChoiceValue value = baseAnswer.GetValue<MultipleChoiceValue>(_indices);
				if (value.Choices == null && variable.DefaultValue != null)
				{
					// In a spreadsheet the default is seeded only into the row whose last index is
					// 0; other rows stay unanswered. Outside a spreadsheet every node is seeded.
					if (IsSpreadsheetRowInSpreadsheet == false || ((_indices[_indices.Length - 1] == 0)))
					{
					baseAnswer.SetValue<MultipleChoiceValue>(new MultipleChoiceValue(variable.DefaultValue), _indices);
					value = baseAnswer.GetValue<MultipleChoiceValue>(_indices);
				}
				}
				// Runtime options are reconciled on every read, so the returned choices reflect
				// the options currently available.
				variable.ReconcileOptions(ref value, _interview.GetRuntimeOptionsForVariable(variable, _template.Name));
				if (value.IsAnswered)
				{
					answer = value.Choices;
					return true;
				}
			}
			answer = null;
			return false;
		}


		internal bool GetVariableAnswerOther(MultipleChoiceVariable variable, out string answer)
		{
			if (variable.OtherAllowed && !variable.MultipleSelect)
			{
				Answer baseAnswer = _interview.Engine.GetAnswer(variable.Name, variable.ValueType);
				if (baseAnswer != null)
				{
					MultipleChoiceValue value = baseAnswer.GetValue<MultipleChoiceValue>(_indices);
					if (value.IsAnswered)
					{
						RuntimeOptionList runtimeOptions = _interview.GetRuntimeOptionsForVariable(variable, _template.Name);
						// A single-select answer that is not one of the runtime options is
						// reported as the "other" free text.
						if (!runtimeOptions.Contains(value.Choices[0]))
						{
							answer = value.Choices[0];
							return true;
						}
					}
				}
			}
			answer = null;
			return false;
		}

		internal bool SetVariableAnswerDouble(NumberVariable variable, double? value, out string errorMessage)
		{
			errorMessage = "";
			// The value is rounded to the variable's decimal places before the range check. For
			// example, 2.345 with 2 places becomes 2.35 under away-from-zero rounding, but the
			// default banker's rounding may give 2.34. A null value passes through as an
			// unanswered number.
			NumberValue answerValue = new NumberValue((value == null) ? value : Math.Round((double)value, variable.DecimalPlaces));
			// The answer is stored only when the check passes. Failures leave the stored answer
			// unchanged and return a localized message.
			NumberValidationResult result = variable.CheckMinMax(answerValue);
			switch (result)
			{
				case NumberValidationResult.Valid:
					_interview.Engine.LoadAnswerValue<NumberValue>(variable.Name, answerValue, variable.SaveAnswer, _indices);
					return true;
				case NumberValidationResult.ErrorNotANumber:
					errorMessage = Locale.GetStr("val_invnum");
					break;
				case NumberValidationResult.ErrorOutOfRange:
					errorMessage = Locale.GetStr("val_numrng", new string[] { Locale.FormatNumberDef(variable.Min, variable.DecimalPlaces),
																	Locale.FormatNumberDef(variable.Max, variable.DecimalPlaces) });
					break;
				case NumberValidationResult.ErrorTooSmall:
					errorMessage = Locale.GetStr("val_numgt", new string[] { Locale.FormatNumberDef(variable.Min, variable.DecimalPlaces) });
					break;
				case NumberValidationResult.ErrorTooBig:
					errorMessage = Locale.GetStr("val_numlt", new string[] { Locale.FormatNumberDef(variable.Max, variable.DecimalPlaces) });
					break;
			}
			return false;
		}

		internal void SetVariableAnswerDate(DateVariable variable, DateTime? value)
		{
			DateValue answerValue = new DateValue(value);
			_interview.Engine.LoadAnswerValue<DateValue>(variable.Name, answerValue, variable.SaveAnswer, _indices);
		}

		internal void SetVariableAnswerList(MultipleChoiceVariable variable, string[] value)
		{
			MultipleChoiceValue answerValue = new MultipleChoiceValue(value);
			SetVariableAnswerList(variable, answerValue);
		}

		internal void SetVariableAnswerList(MultipleChoiceVariable variable, string value)
		{

			if (value == string.Empty)
			{
				// Empty text means "no selection" for spreadsheet cells, combo boxes and drop-down
				// lists. Other styles store the empty string as a choice.
				if (this.IsSpreadsheetRowInSpreadsheet
					 || variable.Style == MultipleChoiceStyle.Combobox
					 || variable.Style == MultipleChoiceStyle.SingleSelList)
				{
					// consider empty string to mean null
					// necessary for answer source grids
					// ComboBoxes and dropdowns should be cleared using null instead of empty string.
					value = null;
				}
			}

			MultipleChoiceValue answerValue = new MultipleChoiceValue(value);
			SetVariableAnswerList(variable, answerValue);
		}

		private void SetVariableAnswerList(MultipleChoiceVariable variable, MultipleChoiceValue value)
		{
			_interview.Engine.LoadAnswerValue<MultipleChoiceValue>(variable.Name, value, variable.SaveAnswer, _indices);
		}


		internal int GetItemWidth(int varListIndex)
		{
			const int FULL_WIDTH = 100;
			const int HALF_WIDTH = 50;
			const int TWOTHIRDS = 67;  // Actually 66.6666....
			const int THIRD = 33;      // Actually 33.333....

			int oldItemsOnLine = 0;
			int varsOnLine = 1;
			int i = varListIndex;
			// This steps back to the first item on the visual line, which is the one without
			// OnPreviousLine. It then counts how many items the line holds and how many of them are
			// marked Wide.
			while (i > 0 && ((_dialog.Placement[i] & VariablePlacement.OnPreviousLine) != 0))
				i--;
			if ((_dialog.Placement[i] & VariablePlacement.Wide) != 0)
				oldItemsOnLine++;

			for (i = i + 1; (i < _dialog.Placement.Length) && ((_dialog.Placement[i] & VariablePlacement.OnPreviousLine) != 0); i++)
			{
				varsOnLine++;
				if ((_dialog.Placement[i] & VariablePlacement.Wide) != 0)
					oldItemsOnLine++;
			}
			switch (varsOnLine)
			{
				case 1: return FULL_WIDTH;
				case 2:
					{
						// With two items on a line, a Wide item gets two thirds of the width and
						// its partner gets one third. Two items without Wide split the width 50/50.
						if ((_dialog.Placement[varListIndex] & VariablePlacement.Wide) == 0)
							return (oldItemsOnLine <= 0) ? HALF_WIDTH : THIRD;
						else
							return TWOTHIRDS;
					}
				case 3:
					return THIRD;
				// The layout supports at most three items per line. Any more is treated as invalid
				// dialog data.
				default: throw new InvalidOperationException("Found more than 3 variables on a single line in the dialog");
			}
		}

		internal bool IsItemOnPrevLine(int varListIndex)
		{
			return ((_dialog.Placement[varListIndex] & VariablePlacement.OnPreviousLine) != 0);
		}

		/// <summary>
		/// This method answers the question: given an item on this dialog node, what is it called in the map file?
		/// Items out of the map file don't have names so they are either answered with a Variable node or a
		/// DialogElementItemNode (for fields not answered by a variable such as text and dividers).
		/// </summary>
		/// <param name="varListIndex"></param>
		/// <returns></returns>
		internal string GetItemMapName(int varListIndex)
		{
			// A mapping's source name takes precedence. Hidden true/false items and non-variable
			// items have no map name.
			VariableMap varMap = _dialog.Mappings[varListIndex];
			if (varMap != null)
				return varMap.FromName;
			Variable variable = _itemNodes[varListIndex].DialogItem as Variable;
			if (variable != null && variable.Type != DialogItemType.HiddenBoolean)
				return variable.Name;
			return null;
		}

		/// <summary>
		/// If an item does not have a mapping but has a ValueType, this method returns the type of the variable.
		/// If the type of the node is undefined a ValueType of Unknown is returned.
		/// </summary>
		/// <param name="varListIndex"></param>
		/// <returns></returns>
		internal ValueType GetItemMapType(int varListIndex)
		{
			VariableMap varMap = _dialog.Mappings[varListIndex];
			if (varMap != null && varMap.ExpectedType != ValueType.Unknown)
				return varMap.ExpectedType;
			Variable variable = _itemNodes[varListIndex].DialogItem as Variable;
			if (variable != null && variable.Type != DialogItemType.HiddenBoolean)
				return variable.ValueType;
			return ValueType.Unknown;

		}

		internal bool IsItemInProtectedGroup(int varListIndex)
		{
			if (this.Dialog.GroupType == TrueFalseGroupType.None)
				return false;

			Variable dlgElement = _itemNodes[varListIndex].DialogItem as Variable;
			if (dlgElement == null || dlgElement.Type != DialogItemType.TrueFalseVariable && dlgElement.Type != DialogItemType.HiddenBoolean)
				return false;

			int startIndex, endIndex;
			// Under the grouping rules above, a group counts as protected as soon as any true
			// member was answered as non-modifiable.
			this.Dialog.GetTrueFalseGroupBounds(varListIndex, out startIndex, out endIndex);
			// startIndex is -1 if the variable we are checking for is not a part of any true/false group.
			if (startIndex < 0)
				return false;

			for (int i = startIndex; i <= endIndex; i++)
			{
				Answer answer = _interview.Engine.GetAnswer(this.Dialog.VariableList[i].Name, ValueType.TrueFalse);
				if (answer != null)
				{
					TrueFalseValue value = answer.GetValue<TrueFalseValue>(this.Indices);
					if (value.IsAnswered && value.Value && !answer.GetUserModifiable(this.Indices))
						return true;
				}
			}

			return false;
		}

		protected bool IsAnyVariableProtected()
		{
			foreach (IDialogItem item in this.Dialog.VariableList)
			{
				if (item is Variable)
				{
					Answer answer = _interview.Engine.GetAnswer(item.Name, ((Variable)item).ValueType);
					if (answer != null && !answer.GetUserModifiable(this.Indices))
						return true;
				}
			}
			return false;
		}

		#region ClearFocus / SetFocus / AdvanceFocus

		/// <summary>
		/// Navigates to a specified InterviewNode.
		/// </summary>
		/// <param name="moveFocus">Whether we should move the focus.</param>
		/// <param name="errMessage">The error message to show while navigating.</param>
		/// <param name="callbackFunction">A function which will be called after the attempt to navigate has been made.</param>
		public void NavigateTo(bool moveFocus, string errMessage, Engine.NavigationDelegateContinuationDel callbackFunction)
		{
			_interview.GotoDialog(this, errMessage, moveFocus, callbackFunction);
		}

		/// <summary>
		/// Returns a value which is true if the node has an answer source defined.
		/// Applies only to InterviewNodeType.Dialog and InterviewNodeType.Iteration.
		/// </summary>
		public bool HasAnswerSource
		{
			get
			{
				if (Type == InterviewNodeType.Dialog || Type == InterviewNodeType.Iteration)
				{
					if (_dialog.DataSource != null)
					{
						// Only answer-file and custom sources count as answer sources. Any other
						// source type returns false.
						return _dialog.DataSource.Type == DataSourceType.CurrentAnswerFile 
							|| _dialog.DataSource.Type == DataSourceType.AnswerFile || _dialog.DataSource.Type == DataSourceType.Custom;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// The answer-source-capable columns that should be exposed to the user.
		/// </summary>
		public IEnumerable<DialogItemNode> AnswerSourceColumns
		{
			get
			{
				foreach (DialogItemNode node in this.AllAnswerSourceColumns)
				{
					if (!node.ConcealedOnAnswerSource)
					{
						yield return node;
					}
				}
			}
		}

		/// <summary>
		/// Returns the answer-source-capable columns on the node - these may or may not be exposed on the UI.
		/// </summary>
		private IEnumerable<DialogItemNode> AllAnswerSourceColumns
		{
			get
			{
				foreach (DialogItemNode node in _itemNodes)
				{
					if (node.DialogItem is Variable && node.DialogItem.Type != DialogItemType.HiddenBoolean && !node.OmittedFromAnswerSource)
					{
						yield return node;
					}
				}
			}
		}

		/// <summary>
		/// Returns whether the two answer types are compatible in an answer-source-appropriate way.
		/// </summary>
		/// <remarks>
		/// Functionally, a double answer and a string answer are interchangeable, in the sense that
		/// the I/O primitives know how to derive the one from the other.
		/// </remarks>
		private bool AnswerSourceTypeIsCompatible(ValueType availableType, ValueType expectedType)
		{
			if (availableType == expectedType)
			{
				return true;
			}
			else
			{
				// Numbers and text are accepted in either direction, since values of one type can
				// be derived from the other.
				if (availableType == ValueType.Number && expectedType == ValueType.Text)
				{
					return true;
				}
				if (availableType == ValueType.Text && expectedType == ValueType.Number)
				{
					return true;
				}
			}
			return false;
		}

		private void ValidateDataSourceProperties(Type entityType)
		{
			// The entity type is expected to provide a public static GetPropertyType(string). If
			// it does not, method is null and Invoke throws.
			MethodInfo method = entityType.GetMethod("GetPropertyType", BindingFlags.Public | BindingFlags.Static);
			object[] args = new object[1];
			foreach (DialogItemNode node in this.AllAnswerSourceColumns)
			{
				args[0] = this.GetDataSourcePropertyName(node);
				ValueType actualType = (ValueType)method.Invoke(null, args);
				if (!AnswerSourceTypeIsCompatible(actualType, node.MapType))
				{
					// A type mismatch is reported before any rows are loaded.
					throw new Exception(string.Format("The type of property '{0}' on the entity '{1}' is '{2}'. This does not match the expected type of '{3}'.", node.MapName, entityType.FullName, actualType.ToString(), node.MapType.ToString()));
				}
			}
		}

		/// <summary>
		/// Returns the name that the given node and other relevant metadata should use to retrieve
		/// a property from an answer-source row.
		/// </summary>
		public string GetDataSourcePropertyName(DialogItemNode node)
		{
			if (_dialog.DataSource == null)
			{
				throw new NullReferenceException("Cannot get a property name when there is no data source defined.");
			}

			switch (_dialog.DataSource.Type)
			{
				case DataSourceType.CurrentAnswerFile:
					// CurrentAnswerFile sources key rows by the trimmed map name itself. AnswerFile ones
					// use the identifier form with a "Prop" prefix, and Custom ones use the identifier
					// form without a prefix.
					return node.MapName.Trim();
				case DataSourceType.AnswerFile:
					return "Prop" + Util.MakeValidIdent(node.MapName).Trim();
				case DataSourceType.Custom:
					return Util.MakeValidIdent(node.MapName).Trim();
				default:
					throw new Exception(string.Format("The data source type '{0}' is not supported.", _dialog.DataSource.Type.ToString()));
			}
		}

		/// <summary>
		/// Loads the node's answer source.
		/// </summary>
		/// <param name="dataSourceRowsLoaded">
		/// A callback function to execute after the answer-source load attempt has been made.
		/// </param>
		public void LoadDataSourceRows(Action<DataSourceLoadResult> dataSourceRowsLoaded)
		{
			if (_dialog.DataSource == null)
			{
				throw new NullReferenceException("Cannot load data source rows when there is no data source defined.");
			}

			DataSource dataSource = _dialog.DataSource;

			switch (dataSource.Type)
			{
				case DataSourceType.CurrentAnswerFile:
					{	// The entire answer source file is embedded in the dialog.

						// Get the answer source rows directly from the current answers
						List<CurrentAnswerFileRow> answerSourceRows = new List<CurrentAnswerFileRow>();
						foreach (DialogItemNode node in this.AllAnswerSourceColumns)
						{
							// Each column answer is treated as a repeat. Row i takes the value at
							// index [i], so columns of different lengths give rows that are
							// missing some keys.
							Answer answer = _interview.Engine.GetAnswer(node.MapName, _interview.GetValueType(node.MapName));
							if (answer != null && AnswerSourceTypeIsCompatible(answer.ValueType, node.MapType))
							{
								int rowCount = (answer == null) ? 0 : answer.GetChildCount();
								for (int i = 0; i < rowCount; i++)
								{
									if (i >= answerSourceRows.Count)
									{
										answerSourceRows.Add(new CurrentAnswerFileRow());
									}
									IValue currentValue = answer.GetValue(new int[] { i });
									answerSourceRows[i][node.MapName] = currentValue;
								}
							}
						}

						// Notify the caller that the load attempt has been attempted
						dataSourceRowsLoaded.Invoke(new DataSourceLoadResult(this.AllAnswerSourceColumns, answerSourceRows.ToList<IDataSourceRow>(), null));
						break;
					}
				
				case DataSourceType.AnswerFile:
					{	// The answer source is in an external answer file.

						// Make sure we have a cache of answer source data
						// Get the entity type
						DataSourceCollection cachedAnswerSourceData = DataSourceLoader.GetDataSourceCollection(dataSource.Id);
						// Type lookup, validation and the load itself happen only on a cache miss.
						// A cached collection is passed to the callback synchronously, including
						// any stored error.
						if (cachedAnswerSourceData == null)
						{
							// External answer-file entity types are named DataSource plus the
							// identifier form of the source id. Custom source types are named
							// after the source name.
							string entityTypeName = string.Format("{0}.DataSources.DataSource{1}", TemplateManager.GetTemplateNamespace(_template.Name), Util.MakeValidIdent(dataSource.Id));
							Type entityType = _template.TemplateType.Assembly.GetType(entityTypeName);
							if (entityType == null)
							{
								throw new Exception(string.Format("The interview emitted for the template '{0}' does not contain the expected entity type '{1}'.", _template.Name, entityTypeName));
							}

							// Validate
							ValidateDataSourceProperties(entityType);

							// Get the data
							DataSourceLoader.LoadAnswerFileDataSource(Engine.DataSourceAddressDict[dataSource.Name].Address, Engine.TemplateLocator, _template.Name, dataSource.Id, entityType, (DataSourceCollection dsc) =>
							{
								// Notify the caller that the load attempt has been attempted
								dataSourceRowsLoaded.Invoke(new DataSourceLoadResult(this.AllAnswerSourceColumns, dsc.Rows, dsc.Error));
							});
						}
						else
						{
							// Notify the caller that the load attempt has been attempted
							dataSourceRowsLoaded.Invoke(new DataSourceLoadResult(this.AllAnswerSourceColumns, cachedAnswerSourceData.Rows, cachedAnswerSourceData.Error));
						}
						break;
					}

				case DataSourceType.Custom:
					{	// The answer source is a custom, external data source.

						// Make sure we have a cache of external data
						DataSourceCollection cachedExternalData = DataSourceLoader.GetDataSourceCollection(dataSource.Id);
						if (cachedExternalData == null)
						{
							// Get the entity type.
							string entityTypeName = string.Format("{0}.DataSources.{1}", TemplateManager.GetTemplateNamespace(_template.Name), dataSource.Name);
							Type entityType = _template.TemplateType.Assembly.GetType(entityTypeName);
							if (entityType == null)
							{
								throw new Exception(string.Format("The interview emitted for the template '{0}' does not contain the expected entity type '{1}'.", _template.Name, entityTypeName));
							}

							// Validate
							ValidateDataSourceProperties(entityType);

							// Look up the data source address
							DataSourceAddress dsa = Engine.DataSourceAddressDict[dataSource.Name];

							// Get the data
							DataSourceLoader.LoadCustomDataSource(dsa.Address, dsa.Name, dataSource.Id, entityType, (DataSourceCollection dsc) =>
							{
								// Notify the caller that the load attempt has been attempted
								dataSourceRowsLoaded.Invoke(new DataSourceLoadResult(this.AllAnswerSourceColumns, dsc.Rows, dsc.Error));
							});
						}
						else
						{
							// Notify the caller that the load attempt has been attempted
							dataSourceRowsLoaded.Invoke(new DataSourceLoadResult(this.AllAnswerSourceColumns, cachedExternalData.Rows, cachedExternalData.Error));
						}
						break;
					}

				default:
					throw new Exception(string.Format("Data sources of type {0} are not supported.", _dialog.DataSource.Type.ToString()));
			}
		}

		/// <summary>
		/// Sets answers based on selected data source row.
		/// </summary>
		/// <param name="mappedNodes"></param>
		/// <param name="answerSourceRow"></param>
		public void SetAnswersFromAnswerSourceRow(IEnumerable<DialogItemNode> mappedNodes, IDataSourceRow answerSourceRow)
		{
			// Set all of the answers at once.
			_interview.BeginBulkAnswerChange();

			foreach (DialogItemNode node in mappedNodes)
			{
				// Values are cast directly to the type the item expects. A row value of a
				// different answered type throws an exception.
				IValue rowValue = answerSourceRow[this.GetDataSourcePropertyName(node)];

				switch (node.DialogItem.Type)
				{
					case DialogItemType.TextVariable:
						if (rowValue != null && rowValue.IsAnswered)
						{
							if (rowValue is TextValue)
							{
								node.StringAnswer = ((TextValue)rowValue).Value;
							}
							else if (rowValue is MultipleChoiceValue)
							{
								node.StringAnswer = ((MultipleChoiceValue)rowValue).Value;
							}
						}
						else
						{
							node.StringAnswer = null;
						}
						break;

					case DialogItemType.NumberVariable:
						if (rowValue != null && rowValue.IsAnswered)
						{
							node.DoubleAnswer = ((NumberValue)rowValue).Value;
						}
						else
						{
							node.DoubleAnswer = null;
						}
						break;

					case DialogItemType.DateVariable:
						if (rowValue != null && rowValue.IsAnswered)
						{
							node.DateAnswer = ((DateValue)rowValue).Value;
						}
						else
						{
							node.DateAnswer = null;
						}
						break;

					case DialogItemType.TrueFalseVariable:
						if (rowValue != null && rowValue.IsAnswered)
						{
							node.BoolAnswer = ((TrueFalseValue)rowValue).Value;
						}
						else
						{
							node.BoolAnswer = null;
						}
						break;

					case DialogItemType.MultipleChoiceVariable:
						if (rowValue != null && rowValue.IsAnswered)
						{
							if (rowValue is MultipleChoiceValue)
							{
								node.ListAnswer = ((MultipleChoiceValue)rowValue).Choices;
							}
							else if (rowValue is TextValue)
							{
								// A text value for a list item is set through StringAnswer rather
								// than ListAnswer.
								node.StringAnswer = ((TextValue)rowValue).Value;
							}
						}
						else
						{
							node.ListAnswer = null;
						}
						break;
				}
			}

			// Force a complete update of the current node. This causes its properties
			// (such as IsAnswerable) to be reevaluated based on the new answers.
			_interview.CurrentNode.SetUpdateFlags(DialogUpdateFlags.All);

			_interview.EndBulkAnswerChange(true);
		}

		public DialogItemNode GetFocusedItemNode()
		{
			DialogItemNode node = null;
			// A spreadsheet repeat shown on its parent's page forwards focus handling to the page
			// that hosts the grid.
			if (Type == InterviewNodeType.Repeat && (this as RepeatNode).IsSpreadsheet && IsOnParent && !(this as RepeatNode).EditRowMode)
				node = (this as RepeatNode).SpreadsheetItemNode.Parent.GetFocusedItemNode();
			else if (_focusedItem >= 0)
			{
				node = _itemNodes[_focusedItem];
				// When the focused item is a grid, the focus goes down into the iteration for the
				// focused row. Out-of-range rows keep the grid item itself.
				if (node.IsSpreadsheet)
				{
					RepeatNode repeat = node.SpreadsheetNode;
					int row = node.GetRowFocus();
					if (row >= 0 && row < repeat.Children.Count)
						node = repeat.Children[row].GetFocusedItemNode();
				}
			}
			return node;
		}

		internal void ClearFocusedItemNode()
		{
			if (Type == InterviewNodeType.Repeat && (this as RepeatNode).IsSpreadsheet && IsOnParent && !(this as RepeatNode).EditRowMode)
				(this as RepeatNode).SpreadsheetItemNode.Parent.ClearFocusedItemNode();
			else if (_focusedItem >= 0)
				_itemNodes[_focusedItem].ClearFocus();

			// Clearing focus in a grid row also clears the grid's highlighted row, using -1 to
			// mean none.
			if (IsSpreadsheetRowInSpreadsheet)
				(this as IterationNode).SpreadsheetItemNode.SetRowFocus(-1);
			
			_focusedItem = -1;
		}

		internal void SetFocus(int itemIndex)
		{
			if (Type == InterviewNodeType.Repeat && (this as RepeatNode).IsSpreadsheet && IsOnParent && !(this as RepeatNode).EditRowMode)
			{
				(this as RepeatNode).SpreadsheetItemNode.Parent.SetFocus(itemIndex);
			}
			else
			{
				_focusedItem = itemIndex;
				if (IsSpreadsheetRowInSpreadsheet)
				{
					DialogItemNode spreadsheetItemNode = (this as IterationNode).SpreadsheetItemNode;
					int rowIndex = RepeatIndices.GetTopIndex(_indices);
					// The row is clamped to the last existing child, so the grid never receives a
					// focus row past its end.
					if (rowIndex >= Parent.Children.Count)
						rowIndex = Parent.Children.Count - 1;
					spreadsheetItemNode.SetRowFocus(rowIndex);
				}
			}
		}

		public void AdvanceFocus(bool needToAdvance, FocusDirection direction)
		{
			this.AdvanceFocus(needToAdvance, direction, (bool proceed, string message) => { return; });
		}

		public void AdvanceFocus(bool needToAdvance, FocusDirection direction, Engine.NavigationDelegateContinuationDel callbackFunction)
		{
			if (Type == InterviewNodeType.Repeat && (this as RepeatNode).IsSpreadsheet && IsOnParent && !(this as RepeatNode).EditRowMode)
			{
				(this as RepeatNode).SpreadsheetItemNode.Parent.AdvanceFocus(needToAdvance, direction, callbackFunction);
				return;
			}
			if (_focusedItem == -1)
			{
				// With no current focus, focus starts at the first or last item and does not
				// advance past it.
				_focusedItem = (direction == FocusDirection.Forward) ? 0 : _itemNodes.Count - 1;
				needToAdvance = false;
			}

			// Sync the answer of the focused item before moving on.
			if (needToAdvance && !IsSpreadsheetRowInSpreadsheet)
			{
				DialogItemNode focusedItemNode = GetFocusedItemNode();
				bool focusAlreadyInHandler = false;
				if (focusedItemNode != null)
					focusAlreadyInHandler = focusedItemNode.OnAnswerSync();
				if (focusAlreadyInHandler)
				{
					callbackFunction(false, "");
					return;
				}
			}

			this.AdvanceFocusLoop(needToAdvance, direction, callbackFunction);
		}

		private void AdvanceFocusLoop(bool needToAdvance, FocusDirection direction, Engine.NavigationDelegateContinuationDel callbackFunction)
		{
			Engine.NavigationDelegateContinuationDel continuation = null;
			if (_focusedItem >= 0 && _focusedItem < _itemNodes.Count)
			{
				DialogItemNode node = _itemNodes[_focusedItem];

				FocusOperation operation = (needToAdvance) ? FocusOperation.Advance : FocusOperation.ReassertOnly;
				FocusDirection focusDirection = direction;

                continuation = new Engine.NavigationDelegateContinuationDel((bool focusWasSet, string message) =>
                {
                    if (focusWasSet)
                    {
						callbackFunction(focusWasSet, message);
                    }
                    else
                    {
                        // An item that declined focus is skipped. The loop moves one step at a
                        // time through the callbacks until an item accepts or the index leaves the
                        // range.
                        _focusedItem += (direction == FocusDirection.Forward) ? 1 : -1;
                        needToAdvance = false;

                        AdvanceFocusLoop(needToAdvance, direction, callbackFunction);
                    }
                });

				node.AssertFocus(operation, focusDirection, continuation);
			}
			else
			{
				// Running off either end resets focus to none and reports failure, so the caller
				// can move to another node.
				_focusedItem = -1;
				callbackFunction(false, "");
			}
		}

		/// <summary>
		/// Forces focus to be re-asserted without moving forward or back. Used to bring focus back when the user tabs
		/// away from the dialog panel.
		/// </summary>
		/// <param name="direction"></param>
		public void ReassertFocus(FocusDirection direction)
		{
			if (Type == InterviewNodeType.Repeat && (this as RepeatNode).IsSpreadsheet && IsOnParent && !(this as RepeatNode).EditRowMode)
				(this as RepeatNode).SpreadsheetItemNode.Parent.ReassertFocus(direction);
			else if (_focusedItem >= 0 && _focusedItem < _itemNodes.Count)
				_itemNodes[_focusedItem].AssertFocus(FocusOperation.ReassertOnly, direction);
		}

		/// <summary>
		/// This gets the next node that the next dialog panel would want to focus on in a "single Interview" mode when using a newPanel.
		/// </summary>
		/// <returns>Returns null if there is no node.</returns>
		public InterviewNode GetNextFocusNode(FocusDirection direction)
		{
			if (!_interview.IsSinglePage || !this.OnSinglePage)
				return null;

			int myIndex = _parent.Children.IndexOf(this);
			InterviewNode siblingNodeInCurrentPanel = null;

			if (direction == FocusDirection.Reverse)
			{
				if (myIndex > 0)
					siblingNodeInCurrentPanel = _parent.Children[myIndex - 1];
				else if (_parent.Type != InterviewNodeType.Root)  // This node is the first child of its parent, so the previous node for focus is the previous sibling of the parent.
				{
					myIndex = _parent.Parent.Children.IndexOf(_parent as InterviewNode);
					if (myIndex > 0)
						siblingNodeInCurrentPanel = _parent.Parent.Children[myIndex - 1];
				}
			}
			else
			{
				// Inside a repeat, a trailing hidden new iteration is never a target for focus.
				if (myIndex < _parent.Children.Count - 1 && (_parent.Type != InterviewNodeType.Repeat || !_parent.Children[myIndex + 1].IsHiddenNew))
				{
					siblingNodeInCurrentPanel = _parent.Children[myIndex + 1];
				}
				else if (_parent.Type != InterviewNodeType.Root) // There is no next sibling to focus, so the next node for focus is the next sibling of the parent.
				{
					myIndex = _parent.Parent.Children.IndexOf(_parent as InterviewNode);
					if (myIndex < _parent.Parent.Children.Count - 1)
					{
						if (_parent.Parent.Type != InterviewNodeType.Repeat || !_parent.Parent.Children[myIndex + 1].IsHiddenNew)
							siblingNodeInCurrentPanel = _parent.Parent.Children[myIndex + 1];
					}
				}
			}


			// A non-spreadsheet repeat is entered at its first iteration, or at its last visible
			// one when moving in reverse. Children[0] assumes the repeat has at least one
			// iteration.
			if (siblingNodeInCurrentPanel != null && siblingNodeInCurrentPanel.Type == InterviewNodeType.Repeat && siblingNodeInCurrentPanel.Dialog.RepeatType != RepeatType.Spreadsheet)
			{
				if (direction == FocusDirection.Forward)
					siblingNodeInCurrentPanel = siblingNodeInCurrentPanel.Children[0];
				else
				{
					if (siblingNodeInCurrentPanel.Children.Count > 1 && siblingNodeInCurrentPanel.Children[siblingNodeInCurrentPanel.Children.Count - 1].IsHiddenNew)
						siblingNodeInCurrentPanel = siblingNodeInCurrentPanel.Children[siblingNodeInCurrentPanel.Children.Count - 2];
					else
						siblingNodeInCurrentPanel = siblingNodeInCurrentPanel.Children[siblingNodeInCurrentPanel.Children.Count - 1];
				}
			}

			return siblingNodeInCurrentPanel;
		}

		#endregion

		/// <summary>
		/// Produce a bookmark for this repeat node.
		/// </summary>
		/// <returns>The generated bookmark.</returns>
		internal string GenerateBookmark()
		{
			StringBuilder bookmark = new StringBuilder();
			// The format is name|itemIndex|index... . The default dialog writes only its name. A
			// repeat stores the item's position within its first iteration, and -1 means no
			// focused item.
			bookmark.Append(this.Variable.Name);

			if (this._type != InterviewNodeType.DefaultDialog)
			{	// Do the item index and indices
				bookmark.Append('|');
				if (this._focusedItem >= 0)
				{	// Use the variable name if this is a repeating dialog (or we can call it an iteration node)   
					if (this._type == InterviewNodeType.Repeat)
					{
						// Get the index of focused iteration dialog from the very first iteration node.
						bookmark.Append(((RepeatNode)this).Children[0].ItemNodes.IndexOfName(this._itemNodes[this._focusedItem].DialogItem.Name));
					}
					else
					{	// Otherwise just the index.
						bookmark.Append(this._focusedItem);
					}
				}
				else
				{	// No item index
					bookmark.Append(-1);
				}

				for (int i = 0; i < _indices.Length; i++)
				{
					bookmark.Append('|');
					bookmark.Append(_indices[i]);
				}
			}

			return bookmark.ToString();
		}

		public static string HDEscQuots(string str, bool escape, bool includeLtGt)
		{
			if (escape)
			{
				// The ampersand is escaped first so that the entities added below are not escaped
				// a second time.
				str = str.Replace("&", "&amp;");
				if (includeLtGt)
				{
					str = str.Replace("<", "&lt;");
					str = str.Replace(">", "&gt;");
				}
				str = str.Replace("'", "&#39;");
				str = str.Replace("\"", "&quot;");
			}
			else
			{
				// Unescaping runs in the reverse order of escaping and does "&amp;" last. This
				// keeps "&amp;quot;" as the literal text "&quot;" instead of turning it into a
				// quote character.
				str = str.Replace("&#39;", "'");
				str = str.Replace("&quot;", "\"");
				if (includeLtGt)
				{
					str = str.Replace("&lt;", "<");
					str = str.Replace("&gt;", ">");
				}
				str = str.Replace("&amp;", "&");
			}
			return str;
		}

		public static string FixAmpersands(string str, bool escaped)
		{
			string amp = escaped ? "&amp;" : "&";
			// Literal ampersands are parked under a placeholder first: a doubled ampersand, or one
			// followed by whitespace, must survive the step that strips single ampersands. For
			// example, with escaped false, "Save && Exit" becomes "Save & Exit" and "&File"
			// becomes "File".
			str = str.Replace(amp + amp, "※⁂");
			str = Regex.Replace(str, amp + @"(\s)", "※⁂$1");
			// The non-breaking space entity has to be converted before the single-ampersand strip,
			// or it would come out as the plain text "nbsp;".
			str = str.Replace(amp + "nbsp;", "\u00A0");
			str = str.Replace(amp, "");
			// Placeholders become one ampersand each, so a doubled ampersand collapses to a single
			// literal one.
			str = str.Replace("※⁂", amp);
			return str;
		}



		public static string TrimForUseAsTitle(string prompt)
		{
			if (string.IsNullOrEmpty(prompt))
				return String.Empty;

			// Leading punctuation and whitespace are skipped. If the prompt holds only such
			// characters, nothing matches and the prompt is kept as it is.
			Match beginMatch = Regex.Match(prompt, @"[^-:;,.?! \r\n\t]");
			if (beginMatch.Success)
				prompt = prompt.Substring(beginMatch.Index);
			// Only the first line is kept: everything from the first CR, LF or tab onward is cut.
			beginMatch = Regex.Match(prompt, @"[\r\n\t]");
			if (beginMatch.Success)
				prompt = prompt.Substring(0, beginMatch.Index);
			// Trailing punctuation and spaces are removed. For example, "Client name: " becomes
			// "Client name".
			beginMatch = Regex.Match(prompt, @"[-:;.,?! ]+$");
			if (beginMatch.Success)
				prompt = prompt.Substring(0, beginMatch.Index);
			return prompt;
		}

		#endregion

		#region Serialization / deserialization

		/// <summary>
		/// Serializes the InterviewNode's properties to an XML node.
		/// </summary>
		/// <param name="writer"></param>
		protected override void SerializeAttributes(XmlWriter writer)
		{
			if (_type != InterviewNodeType.DefaultDialog)
				writer.WriteAttributeString("Name", Variable.Name);

			// An empty _indices means the node hasn't been initialize yet.
			// A repeating node with no repeat values should still have a non-null _indices.
			if (_indices != null && _indices.Length > 0)
				writer.WriteAttributeString("Indices", RepeatIndices.ToString(_indices));
			if (_owner != null)
				writer.WriteAttributeString("Owner", _owner.Variable.Name);
			// Only values that differ from the defaults are written: Active defaults to true and
			// AutoHidden to false.
			if (!_active)
				writer.WriteAttributeString("Active", XmlConvert.ToString(_active));
			if (_autoHidden)
				writer.WriteAttributeString("AutoHidden", XmlConvert.ToString(_autoHidden));
			string caption = Caption;
			// The caption is omitted when it equals the variable name, because that is also the
			// caption's fallback value.
			if (!string.IsNullOrEmpty(caption) && caption != Variable.Name)
				writer.WriteAttributeString("Caption", caption);

			base.SerializeAttributes(writer);
		}

		#endregion

	} // InterviewNode
} // namespace EvmeDex.Server.Engine
