using System;
using System.Linq;

namespace EvmeDex.Server.Engine
{
	public class DialogNode : InterviewNode
	{
		/// <summary>
		/// Attempts to locate an existing DialogNode based on the current calculation position. A new node object
		/// is created if no suitable node is found.
		/// </summary>
		/// <returns>The existing or new DialogNode object.</returns>
		internal static DialogNode CreateOrLocate(Interview interview, BaseInterviewNode parent, Dialog dialog, out bool newNodeCreated)
		{
			if (interview == null)
				throw new ArgumentNullException("interview");
			if (parent == null)
				throw new ArgumentNullException("parent");
			if (dialog == null)
				throw new ArgumentNullException("dialog");

			// When the parent is itself the current build node, the search starts with no current
			// position; otherwise it searches relative to the current build node.
			InterviewNode current = (parent == interview.CurrentBuildNode) ? null : interview.CurrentBuildNode as InterviewNode;
			DialogNode result = parent.Children.FindExisting(dialog.Name, InterviewNodeType.Dialog, current, interview.CurrentTemplate) as DialogNode;
			if (result == null) {
				result = new DialogNode(interview, parent, dialog);
				newNodeCreated = true;
			}
			else {
				newNodeCreated = false;
			}

			// Both found and new nodes go through InitUpdate before being returned.
			result.InitUpdate();
			return result;
		}

		/// <summary>
		/// Constructor for a new node as a child of another dialog.
		/// </summary>
		private DialogNode(Interview interview, BaseInterviewNode parent, Dialog dialog)
			: base(interview, InterviewNodeType.Dialog, parent, dialog, (parent.Type == InterviewNodeType.Root) ? RepeatIndices.Empty : interview.GetCurrentIndices())
		{
			SharedInit();
			InitializeId();
		}

		/// <summary>
		/// Constructor for a new iteration node as a child of a repeat node.
		/// </summary>
		protected DialogNode(Interview interview, RepeatNode parent)
			: base(interview, InterviewNodeType.Iteration, parent, parent.Dialog, interview.GetCurrentIndices())
		{
			SharedInit();
		}


		/// <summary>
		/// Common initialization
		/// </summary>
		private void SharedInit()
		{
			// Items capacity counts one extra none-of-the-above slot per true/false group when
			// NoneOfTheAbove is set.
			int coreVarCount = this.Dialog.VariableList.Count;
            int toftVarCount = this.Dialog.NoneOfTheAbove ? this.Dialog.TrueFalseGroupCount : 0;
			_itemNodes = new DialogItemNodeList(coreVarCount + toftVarCount);
            int groupNo = -1, groupFirst = -1, groupLast = -1;
            // The group boundaries are tracked whenever none-of-the-above proxies are needed, or
            // when SingleSelect grouping has groups.
            bool tftGroupsExist = toftVarCount > 0 || this.Dialog.GroupType == TrueFalseGroupType.SingleSelect && this.Dialog.TrueFalseGroupCount > 0;
			for (int i = 0; i < coreVarCount; i++) {
				// On passing a group's last index, the group's NOTA proxy is inserted before the
				// next item, then tracking resets. Otherwise the group that starts at i is looked
				// up, and groupNo counts groups from 0.
				if (tftGroupsExist && i > groupLast) {
					if (groupLast >= 0) {
						if (this.Dialog.NoneOfTheAbove) {
                            TrueFalseVariable variable = _interview.GetNOTAProxyForDialog(this.Dialog, groupNo);
							// Index -1 marks a proxy item that has no entry in VariableList.
							_itemNodes.Add(variable.Name, this, -1);
						}
						groupFirst = groupLast = -1;
					} else {
						this.Dialog.GetTrueFalseGroupBounds(i, out groupFirst, out groupLast);
						if (groupFirst >= 0)
							groupNo++;
					}
				}
				IDialogItem dialogItem = this.Dialog.VariableList[i];
				_itemNodes.Add(dialogItem.Name, this, i);
			}
			// We may not yet have found the none-of-the-above for a group at the end of the dialog
			if (groupLast >= 0 && this.Dialog.NoneOfTheAbove) {
				TrueFalseVariable variable = _interview.GetNOTAProxyForDialog(this.Dialog, groupNo);
				_itemNodes.Add(variable.Name, this, -1);
			}
			
            // Registered only after every item node exists.
            _interview.RegisterNode(this);
		}

		/// <summary>
		/// Auto-hidden state of a dialog node affects its visibility as a component in its parent and should trigger
		/// a parent update when this value is changed.
		/// </summary>
		public override bool AutoHidden
		{
			get
			{
				return base.AutoHidden;
			}
			set
			{
				// Only an actual change propagates; the parent (unless it is a repeat) marks this
				// dialog's button item Hidden so it is redrawn.
				if (_autoHidden != value) {
					base.AutoHidden = value;
					InterviewNode parent = _parent as InterviewNode;
					if (parent != null && parent.Type != InterviewNodeType.Repeat) {
						parent.ItemNodes[Variable.Name].SetUpdateFlags(DialogUpdateFlags.Hidden);
					}
				}
			}
		}

#region Operations
		protected override void DoAnsweredStatusTabulation()
		{
			_answeredStatus.Reset();
			for (int i=0; i < _itemNodes.Count; i++) {
				DialogItemNode itemNode = _itemNodes[i];
				if (!itemNode.NoneOfTheAbove) {
					IDialogItem dialogItem = itemNode.DialogItem;
					// Non-answerable dialog items
					if (dialogItem is DialogElement) {
						continue;
					}
					// Child dialog buttons contribute the status of their child node
					else if (dialogItem.Type == DialogItemType.Dialog) {
						// Child-dialog buttons contribute their child's status only when the item
						// still needs processing and the child node exists for this template.
						if (itemNode.NeedsProcessing()) {
							BaseInterviewNode childNode = _children[dialogItem.Name, TemplateOfOrigin];
							if (childNode != null)
								AnsweredStatusTabulator.Aggregate(ref _answeredStatus, childNode.AnsStatus);
						}
					}
					// Auto-hidden and gray items completelyt ignored; explicitly hidden and explicitly-answered items can be caught below
					else if (!itemNode.Gray && !itemNode.Hidden && !itemNode.SetByDialogScript) {
						Variable variable = (Variable)dialogItem;
						bool groupItemUnanswered = false;

						if (variable.Type == DialogItemType.TrueFalseVariable) {
							// In grouped true/false dialogs or spreadsheet rows, any stored answer
							// counts as answered, and a false answer is passed as the third
							// argument. An item with no stored answer counts as unanswered even
							// when IsAnswered reports otherwise.
							if (_dialog.GroupType != TrueFalseGroupType.None || _type == InterviewNodeType.Iteration && ((IterationNode)this).IsSpreadsheetRowInSpreadsheet) {
								bool answer;
								if (itemNode.GetAnswerBool(out answer)) {
									_answeredStatus.IncAnswered(variable.WarnIfUnanswered, itemNode.Required, !answer);
									continue;
								}
								groupItemUnanswered = true;
							}
						}

						if (!groupItemUnanswered && itemNode.IsAnswered)
							_answeredStatus.IncAnswered(variable.WarnIfUnanswered, itemNode.Required, false);
						else
							_answeredStatus.IncUnanswered(variable.WarnIfUnanswered, itemNode.Required);					
					}
				}
			}

			// Clear Required if Unmet & dialog not Answered. Let child nodes determine their Required status.
			if (_answeredStatus.IsThisUnansweredRequired && !_answeredStatus.IsAnswered && !RequiredIsEnforcable)
				_answeredStatus.ClearRequired();

			// Clear has hasErrorText if not Answered. Let child nodes determine their hasErrorText status.
			if (String.IsNullOrEmpty(ErrorText))
				_answeredStatus.ClearError();
			else
				_answeredStatus.SetError();
			// The error flag follows ErrorText, but it is dropped for an unanswered dialog whose
			// requirement cannot be enforced.
			if (_answeredStatus.IsThisHasErrorText && !_answeredStatus.IsAnswered && !RequiredIsEnforcable)
				_answeredStatus.ClearError();
		}

#endregion
		#region XML
		public override void DoImplicitAnswerProcessing()
		{
			// Only grouped true/false dialogs and spreadsheet rows have implicit answers;
			// everything else returns early.
			if (_dialog.GroupType == TrueFalseGroupType.None && !IsSpreadsheetRowInSpreadsheet)
				return;
			if (_type != InterviewNodeType.Dialog && _type != InterviewNodeType.Iteration)
				throw new InvalidOperationException("Cannot perform grouped true false operations on this type of node");

			// The bulk change brackets all implicit loads so they are applied as one batch.
			_interview.BeginBulkAnswerChange();
			foreach (IDialogItem item in this.Dialog.VariableList){
				if (item.Type == DialogItemType.TrueFalseVariable
					|| item.Type == DialogItemType.Dialog && _dialog.GroupType != TrueFalseGroupType.None && ItemNodes[item.Name].IsChildDialogButton) {
					// Unanswered true/false items, and grouped child buttons, get an implicit
					// false. Existing answers are never overwritten.
					if (!VariableHasAnswer(item as Variable))
                        _interview.Engine.LoadAnswerValue<TrueFalseValue>(item.Name, new TrueFalseValue(false), (item as Variable).SaveAnswer, _indices);
				}
				else if (item.Type == DialogItemType.Dialog) {
					// Dialogs shown on the parent receive the same processing recursively.
					if (ItemNodes[item.Name].IsDialogOnParent) {
						Children[item.Name, TemplateOfOrigin].DoImplicitAnswerProcessing();
					}
				}
			}
			_interview.EndBulkAnswerChange(false);
		}

		protected override void SerializeElements(System.Xml.XmlWriter writer)
		{
			writer.WriteStartElement("DialogItems");
			foreach (DialogItemNode itemNode in _itemNodes) 
				itemNode.Serialize(writer);
			writer.WriteEndElement();
			// The item nodes are written before the base elements.
			base.SerializeElements(writer);
		}
		#endregion
	}
}
