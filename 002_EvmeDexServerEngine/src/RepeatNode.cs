/*
 * Represents one repeated dialog in the interview tree, whose children are IterationNode objects,
 * one per iteration. CreateOrLocate either reuses a matching node still waiting in the parent's
 * child list or builds a new one, and both paths then run InitUpdate. The insert, delete and move
 * actions follow the same order: sync the focused answer, change the Children list (which shifts
 * the indices of later iterations because its parent is a Repeat), rewrite every variable's
 * answers inside a bulk answer change, then navigate or set the spreadsheet row focus. Spreadsheet
 * repeats also keep grid item nodes and an edit-row mode tracked by _editingRow.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace EvmeDex.Server.Engine
{
	public class RepeatNode : InterviewNode
	{
		/// <summary>
		/// Raised by InsertIteration and lowered by DeleteIteration, never below zero;
		/// AddingIterationsIsEnabled compares it with _limit, and it is serialized as Count.
		/// </summary>
		private int _answeredIterationCount;
		/// <summary>
		/// Zero means no limit, both in AddingIterationsIsEnabled and in serialization, where only
		/// a positive value is written.
		/// </summary>
		private int _limit;
		/// <summary>
		/// Index of the iteration being edited as a row; -1 means none, and any index at or past
		/// the child count also reads as not in edit-row mode.
		/// </summary>
		private int _editingRow;
		/// <summary>
		/// Starts at 0, so the first NextIterationId read returns 1.
		/// </summary>
		private int _iterationTally;
		/// <summary>
		/// Computed once in the constructor from the current answers; it is not recomputed later.
		/// </summary>
		private bool _userExtendible;

		#region Initialization

		/// <summary>
		/// The search starts at the parent list's updated position and matches on name, owner and
		/// template; if the node found there is not a RepeatNode, the cast gives null and a new
		/// node is created.
		/// </summary>
		internal static RepeatNode CreateOrLocate(Interview interview, BaseInterviewNode parent, Dialog dialog, out bool newNodeCreated)
		{
			if (interview == null) { throw new System.ArgumentNullException("interview"); }
			if (parent == null) { throw new ArgumentNullException("parent"); }
			if (dialog == null) { throw new ArgumentNullException("dialog"); }

			// When the node being built is the parent itself, the owner is null, so only nodes
			// with no owner can match.
			InterviewNode owner = interview.CurrentBuildNode != parent ? interview.CurrentBuildNode as InterviewNode : null;

			RepeatNode repeatNode = parent.Children.FindExisting(dialog.Name, InterviewNodeType.Repeat, owner, interview.CurrentTemplate) as RepeatNode;

			// Create a new node if there's no matching node waiting to be updated.
			if (repeatNode == null)
			{
				repeatNode = new RepeatNode(interview, parent, dialog);
				newNodeCreated = true;
			}
			else
			{
				newNodeCreated = false;
			}

			// Runs for both new and reused nodes, so every repeat starts an update pass from the
			// same state.
			repeatNode.InitUpdate();

			return repeatNode;
		}

		/// <summary>
		/// The indices come from the interview's current repeat position, and InitializeId runs
		/// only after every field has been set.
		/// </summary>
		private RepeatNode(Interview interview, BaseInterviewNode parent, Dialog dialog) : base(interview, InterviewNodeType.Repeat, parent, dialog, interview.GetCurrentIndices())
		{
			_answeredIterationCount = 0;
			_limit = 0;
			_editingRow = -1;
			_iterationTally = 0;
			_userExtendible = GetUserExtendible();

			InitializeId();

			if (IsSpreadsheet)
			{
				BuildItemNodes();
			}
		}

		// Establish item nodes for spreadsheet repeats
		private void BuildItemNodes()
		{
			// pgbcount counts visible elements before the first non-element item and plcount those
			// after it; text with DisplayTextIn EditRow is left out of both. When the repeat is on
			// its parent both stay 0 and only the grid node is added.
			int pgbcount = 0, plcount = 0;
			if (!this.IsOnParent)
			{
				bool stillInVariableGroup = true;
				foreach (IDialogItem item in Dialog.VariableList)
				{
					if (item is DialogElement)
					{
						if (!(item is TextDialogElement) || ((TextDialogElement) item).DisplayTextIn != DisplayTextIn.EditRow)
						{
							if (stillInVariableGroup) ++pgbcount;
							else ++plcount;
						}
					}
					else
					{
						stillInVariableGroup = false;
					}
				}
			}
			// Example: visible elements a and b, then a non-element X, then visible c give
			// pgbcount 2 and plcount 1, which is a capacity of 4: a(0), b(1), the grid node, then
			// c(3), since the second loop starts just past X at index 2.
			_itemNodes = new DialogItemNodeList(pgbcount + plcount + 1);
			for (int i = 0; i < pgbcount; ++i)
				_itemNodes.Add(this.Dialog.VariableList[i].Name, this, i);
			// The grid node is keyed by the dialog's name, which is how SpreadsheetItemNode finds
			// it again, and it takes -2 in place of a list position.
			_itemNodes.Add(this.Dialog.Name, this, -2);
			for (int i = pgbcount + 1; i < this.Dialog.VariableList.Count; ++i)
			{
				IDialogItem item = this.Dialog.VariableList[i];
				if ((item is DialogElement) && !(item is TextDialogElement && ((TextDialogElement) item).DisplayTextIn == DisplayTextIn.EditRow))
					_itemNodes.Add(item.Name, this, i);
			}
		}

		/// <summary>
		/// Returns false as soon as any variable has an answer whose UserExtendible is false;
		/// variables with no answer yet do not count, and an empty list gives true.
		/// </summary>
		private bool GetUserExtendible()
		{
			bool isUserExtendible = true;
			foreach (IDialogItem item in Dialog.VariableList)
			{
				if (item is Variable)
				{
					Answer iItem = _interview.Engine.GetAnswer(item.Name, ((Variable) item).ValueType);
					if (iItem != null && !iItem.UserExtendible)
					{
						isUserExtendible = false;
						break;
					}
				}
			}

			return isUserExtendible;
		}

		#endregion

		public int AnsweredIterationCount
		{
			get
			{
				return _answeredIterationCount;
			}
			set
			{
				_answeredIterationCount = value;
			}
		}

		public int Limit
		{
			get
			{
				return _limit;
			}
			set
			{
				_limit = value;
			}
		}

		/// <summary>
		/// Example: with limit 3, two answered iterations allow adding and three do not; with limit
		/// 0, adding depends only on _userExtendible.
		/// </summary>
		public bool AddingIterationsIsEnabled
		{
			get
			{
				return _userExtendible && (this._limit == 0 || this.AnsweredIterationCount < this._limit);
			}
		}

		public bool IsSpreadsheet
		{
			get
			{
				return Dialog.RepeatType == RepeatType.Spreadsheet;
			}
		}

		public DialogItemNode SpreadsheetItemNode
		{
			get
			{
				// When the repeat is shown on its parent, the grid node is stored in the parent's
				// item nodes and not in this node's own.
				if (IsSpreadsheet && !EditRowMode)
				{
					if (this.IsOnParent)
						return ((InterviewNode) Parent).ItemNodes[this.Dialog.Name];
					return this.ItemNodes[this.Dialog.Name];
				}
				return null;
			}
		}

		public bool EditRowMode
		{
			get
			{
				return _editingRow >= 0 && _editingRow < _children.Count;
			}
		}

		public IterationNode EditingRow
		{
			get
			{
				if (!EditRowMode)
					return null;
				return _children[_editingRow] as IterationNode;
			}
		}

		public IterationNode NewIteration
		{
			get
			{
				// Requires at least one child, because the last child is read without a count
				// check.
				IterationNode result = this.Children[this.Children.Count - 1] as IterationNode;
				if (result.New)
					return result;
				else
					return null;
			}
		}

		/// <summary>
		/// For spreadsheets, the cells of every iteration are flattened into the outline; other
		/// repeats list the iterations themselves.
		/// </summary>
		public override IEnumerable<InterviewNode> OutlineChildren
		{
			get
			{
				int iter = 0;

				while (iter < _children.Count)
				{
					IterationNode iteration = _children[iter] as IterationNode;
					if (IsSpreadsheet)
					{
						for (int i = 0; i < iteration.Children.Count; i++)
						   yield return iteration.Children[i];
					}
					else
					{
						yield return iteration;
					}
					++iter;
				}
			}
		}

		/// <summary>
		/// Mirrors OutlineChildren: it goes from the last iteration to the first, and within a
		/// spreadsheet row from the last cell to the first.
		/// </summary>
		public override IEnumerable<InterviewNode> OutlineChildrenReverse
		{
			get
			{
				int iter = _children.Count - 1;

				while (iter >= 0)
				{
					IterationNode iteration = _children[iter] as IterationNode;
					if (IsSpreadsheet)
					{
						for (int i = iteration.Children.Count - 1; i >= 0; i--)
							yield return iteration.Children[i];
					}
					else
					{
						yield return iteration;
					}
					--iter;
				}
			}
		}
		public override bool UserExtendible
		{
			get
			{
				return _userExtendible;
			}
		}

		/// <summary>
		/// Also true when there are no iterations at all.
		/// </summary>
		private bool AllIterationsAreHidden
		{
			get
			{
				bool result = true;
				foreach (InterviewNode iteration in this.Children)
				{
					if (iteration.ShowInOutline)
					{
						result = false;
						break;
					}
				}
				return result;
			}
		}

		public override bool ShowInOutline
		{
			get
			{
				if (IsSpreadsheet && IsOnParent) return false;
				// A non-spreadsheet repeat drops out of the outline once every iteration is
				// hidden, while a spreadsheet is shown whatever its rows' visibility.
				return base.ShowInOutline && (IsSpreadsheet || !AllIterationsAreHidden);
			}
		}

		public override bool AvailableForNavigation
		{
			get
			{
				// Dynamic-dialog repeats can never be reached by navigation, whatever the base
				// class decides.
				if (this.Dialog.RepeatType == RepeatType.DynamicDialog) return false;
				return base.AvailableForNavigation;
			}
		}

		public int NextIterationId
		{
			get
			{
				// Each read of the getter increments the tally, so successive reads give 1, 2, 3
				// and so on.
				return _iterationTally = _iterationTally + 1;
			}
		}

		#region Actions
		internal void SetEditRow(int index)
		{
			// Nothing changes while validation errors are pending, and non-spreadsheet repeats
			// ignore the call entirely.
			if (_interview.HasValidationErrors())
				return;
			if (IsSpreadsheet)
			{
				_editingRow = index;
				_interview.ForgetLocation();
			}
		}

		internal void ClearEditRowMode()
		{
			if (_interview.HasValidationErrors())
				return;
			ClearFocusedItemNode();
			SetEditRow(-1);
		}

		protected override string EvaluateTitle()
		{
			// Falls back to the dialog title when the repeat title is null or empty.
			string title = _dialog.EvaluateRepeatTitle();
			if (string.IsNullOrEmpty(title))
			{
				title = _dialog.EvaluateTitle();
			}
			return title;
		}

		protected override void DoAnsweredStatusTabulation()
		{
			// Tabulate answered status.
			// Iteration statuses are already correct (iterations update the repeat's AnsStatus upon exiting).
			// Here we're simply trying to determine the exact aggregate AnsStatus for num answered > 0, but < total.
			_answeredStatus.Reset();
			for (int i = 0; i < _children.Count; ++i)
			{
				IterationNode iteration = (IterationNode) _children[i];
				// The first iteration counts even when it is the new blank one, so a repeat
				// holding only that blank one still takes its status from it; any later new
				// iteration is skipped.
				if (!iteration.New || i == 0)
					AnsweredStatusTabulator.Aggregate(ref _answeredStatus, iteration.AnsStatus);
			}
		}

		public override void DoImplicitAnswerProcessing()
		{
			// Spreadsheets
			if (IsSpreadsheet)
			{
				// Only spreadsheet rows that have been started get implicit answer processing;
				// blank new rows are skipped.
				for (int i = 0; i < _children.Count; ++i)
				{
					IterationNode iteration = (IterationNode) _children[i];
					if (!iteration.New)
						iteration.DoImplicitAnswerProcessing();
				}
			}
		}

		public bool IterationIsAnswered(int index)
		{
			return _children[index].AnsStatus.IsAnswered;
		}

		public InterviewNode GetFirstFocusableNode()
		{
			// A spreadsheet repeat that is not on its parent takes focus itself, on its grid;
			// otherwise the first iteration does, which requires at least one child.
			if (IsSpreadsheet && !IsOnParent)
				return this;
			return _children[0];
		}

		/// <summary>
		/// Returns false only when the interview already stands on the new iteration; a refusal
		/// from the navigator is shown as an alert and still returns true.
		/// </summary>
		public bool AddIteration()
		{
			this.DoAnswerSync();

			string msg;
			if (_interview.Navigator.CanProceedToNode(NewIteration, out msg))
			{
				DialogItemNode currFocusItem = _interview.GetFocusItem();
				if (currFocusItem != null)
					currFocusItem.OnAnswerSync();

				if (_interview.CurrentOutlineNode == this.NewIteration) return false; // If we're already there, do nothing.

				_interview.ClearFocusItem();
				if (_interview.IsSinglePage) _interview.IgnoreNextFocus();
				GotoNewIteration(true);
			}
			else
			{
				Engine.Alert(msg);
			}
			return true;
		}

		public void EditIteration(int atIndex, string errMessage, Engine.NavigationDelegateContinuationDel callbackFunction)
		{
			DialogItemNode focusItem = GetFocusedItemNode();
			if (focusItem != null)
			{
				focusItem.OnAnswerSync();
				focusItem = null;
			}

			SetEditRow(atIndex);

			// If navigation fails, edit-row mode is cleared again before the callback runs, so a
			// failed edit does not leave a row stuck open.
			_interview.GotoDialog(Children[atIndex], errMessage, true, true, delegate (bool proceed, string message)
			{
				if (proceed)
				{
					callbackFunction(true, "");
				}
				else
				{
					SetEditRow(-1);
					callbackFunction(false, message);
				}
			});
		}

		public void InsertIteration(int atIndex)
		{
			if (atIndex < 0)
				throw new System.ArgumentException("Index must be greater than or equal to 0.", "atIndex");
			// atIndex may equal AnsweredIterationCount, which inserts just after the last answered
			// iteration.
			if (atIndex > AnsweredIterationCount)
				throw new System.ArgumentException("Index exceeds answered count.", "atIndex");

			DialogItemNode focusItem = GetFocusedItemNode();
			if (focusItem != null)
			{
				focusItem.OnAnswerSync();
				focusItem = null;
			}

			// Inserting at the new blank iteration only moves focus into it and adds nothing.
			if (_children[atIndex].New)
			{
				_children[atIndex].AdvanceFocus(false, FocusDirection.Forward);
				return;
			}

			if (AddingIterationsIsEnabled)
			{
				ClearFocusedItemNode();

				// The repeat stack is rebuilt and CurrentIndex set before the IterationNode is
				// built, since the node takes its indices from the interview's current position.
				_interview.ClearRpt();
				_interview.SyncRepeatStackWithNode(this);
				_interview.PushRpt(this.Dialog.Name);
				_interview.CurrentIndex = atIndex;

				// Children.Insert moves every later iteration's index up by one at this repeat's
				// level.
				Children.Insert(atIndex, new IterationNode(_interview, this, false));
				AnsweredIterationCount += 1;

				if (!IsSpreadsheet || EditRowMode)
				{
					_interview.ForgetLocation();
				}

				// The same index array, built from this repeat's indices and atIndex, is passed to
				// every answer so that they all shift at one position.
				int[] newIndices = RepeatIndices.PushIndex(_indices, atIndex);

				_interview.BeginBulkAnswerChange();
				InsertOrDeleteIterationAnswers(this.Dialog, false, newIndices);
				_interview.EndBulkAnswerChange(false);

				if (IsSpreadsheet && !EditRowMode)
				{
					DialogItemNode spreadsheet = this.SpreadsheetItemNode;
					spreadsheet.SetRowFocus(atIndex);

					_interview.TriggerFocusEnter(spreadsheet, null, FocusDirection.Forward);
					// The interview updates after the grid reasserts focus unless a bulk answer
					// change is still under way.
					spreadsheet.AssertFocus(FocusOperation.ReassertOnly, FocusDirection.Forward, delegate(bool proceed, string message)
					{
						if (!_interview.InBulkAnswerChange)
							_interview.Update();
					});
				}
				else
				{
					_interview.GotoDialog(Children[atIndex], string.Empty, true, delegate(bool proceed, string message)
					{
						if (!proceed) Engine.Alert(message);
						if (!_interview.Engine.InBulkAnswerChange) _interview.Update();
					});
				}
			}
		}

		public void DeleteIteration(int atIndex)
		{
			if (atIndex < 0)
				throw new System.ArgumentException("Index must be greater than or equal to 0.", "atIndex");
			// The new blank iteration is never deleted; focus just advances past it.
			if (_children[atIndex].New)
			{
				_children[atIndex].AdvanceFocus(false, FocusDirection.Forward);
				return;
			}

			// Example: with children [A, B, New], deleting index 1 gives Count 3, atIndex equal to
			// Count - 2 and the next child New, so moveBackToNext is true and focus goes back to
			// A.
			bool moveBackToNext = false;
			if (atIndex > 0 && !IsSpreadsheet)
			{
				moveBackToNext = (atIndex == this._children.Count - 1);
				if (!moveBackToNext)
					moveBackToNext = (atIndex == this._children.Count - 2) && this._children[atIndex + 1].New;
			}

			if (IsSpreadsheet)
			{
				this.ClearFocusedItemNode();
			}

			 // Checked before removal, while the node is still in the tree; true if the required
			 // node is anywhere under this repeat or is the iteration being removed.
			 bool focusWasDeleted = this.ContainsDescendant(_interview.RequiredNode) || this.Children[atIndex] == _interview.RequiredNode;
			// RemoveAt also clears the iteration's children, removes the nodes it asked implicitly
			// from the root, and moves later iterations' indices down by one.
			this.Children.RemoveAt(atIndex);
			if (AnsweredIterationCount > 0)
				AnsweredIterationCount -= 1;

			if (!IsSpreadsheet || EditRowMode)
			{
				_interview.ForgetLocation();
			}

			int[] newIndices = RepeatIndices.PushIndex(_indices, atIndex);

			_interview.BeginBulkAnswerChange();
			InsertOrDeleteIterationAnswers(this.Dialog, true, newIndices);
			// The argument is false only when focus moves back and the required node survived.
			_interview.EndBulkAnswerChange(!moveBackToNext || focusWasDeleted);

			if (moveBackToNext)
			{
				int backIndex = atIndex - 1;
				// Steps back over unanswered iterations but stops at index 0 even if that one is
				// unanswered too.
				while (backIndex > 0 && !_children[backIndex].AnsStatus.IsAnswered)
					backIndex--;
				_children[backIndex].SetUpdateFlags(DialogUpdateFlags.AddButtonRefresh);
				_interview.GotoDialog(_children[backIndex], string.Empty, true, delegate(bool result, string message)
				{
					if (!result)
						Engine.Alert(message);
				});
			}
			else if (IsSpreadsheet && !EditRowMode)
			{
				// Keeps the focused row at the same position, clamped to the last row: deleting
				// row 2 of 3 focuses row 1, and with no rows left the value becomes -1.
				int rowIndex;
				if (atIndex < Children.Count)
					rowIndex = atIndex;
				else
					rowIndex = Children.Count - 1;
				SpreadsheetItemNode.SetRowFocus(rowIndex);
			}
		}

		private void InsertOrDeleteIterationAnswers(Dialog dlg, bool delete, int[] indices)
		{
			// Answers for nested dialogs are handled by recursion only when an item is both a
			// Variable and a Dialog, and items with no answer are skipped.
			SetUpdateFlags(DialogUpdateFlags.RepeatAnswer);
			foreach (IDialogItem item in dlg.VariableList)
			{
				if (item is Variable)
				{
					Answer answer = _interview.Engine.GetAnswer(item.Name, ((Variable) item).ValueType);
					if (answer != null)
					{
						if (delete)
							answer.DeleteIteration(indices);
						else
							answer.InsertIteration(indices);
					}

					if (item is Dialog)
					{
						InsertOrDeleteIterationAnswers(item as Dialog, delete, indices);
					}
				}
			}
		}

		public void MoveIteration(int atIndex, int toIndex)
		{
			if (atIndex < 0 || toIndex < 0)
				throw new ArgumentException("Index must be greater than or equal to 0.", atIndex < 0 ? "atIndex" : "toIndex");

			if (atIndex == toIndex)
				return;

			DialogItemNode focusItem = GetFocusedItemNode();
			if (focusItem != null)
			{
				focusItem.OnAnswerSync();
				focusItem = null;
			}

			bool isSpreadsheet = this.IsSpreadsheet && !this.EditRowMode;

			// The focused field's name is taken before the move so that focus can return to the
			// same field at the row's new position.
			string fname = isSpreadsheet ? this.Children[atIndex].GetFocusedItemNode().DialogItem.Name : null;

			// Example: moving 0 to 2 in [A, B, C] gives [B, C, A]; A's index is offset by +2, and
			// the loop then offsets C at 1 and B at 0 by -1 each.
			this.Children.Move(atIndex, toIndex);

			if (isSpreadsheet)
			{
				this.SpreadsheetItemNode.SetRowFocus(toIndex);
			}

			SetUpdateFlags(DialogUpdateFlags.RepeatAnswer | DialogUpdateFlags.ChildCount | DialogUpdateFlags.NodeChildCount);

			if (!isSpreadsheet)
			{
				_interview.ForgetLocation();
			}


			// move the answers
			int[] newIndices = RepeatIndices.PushIndex(_indices, atIndex);
			_interview.BeginBulkAnswerChange();
			foreach (IDialogItem item in Dialog.VariableList)
			{
				if (item is Variable)
				{
					Answer answer = _interview.Engine.GetAnswer(item.Name, ((Variable) item).ValueType);
					if (answer != null)
						answer.MoveIteration(newIndices, toIndex);
				}
			}
			_interview.EndBulkAnswerChange(true);

			if (isSpreadsheet)
			{
				this.Children[toIndex].ItemNodes[fname].SetFocus(null);
			}
			else
			{
				_interview.GotoDialog(Children[toIndex], string.Empty, true, true, delegate(bool result, string message)
				{
					if (!result)
						Engine.Alert(message);
				});
			}
		}

		public void GotoNewIteration(bool setFocus)
		{
			// Does nothing when the last child is not a new iteration; focus advances only if
			// navigation succeeds and setFocus is true.
			IterationNode target = this.NewIteration;
			if (target != null)
			{
				_interview.GotoDialog(target, "", true, true, delegate (bool result, string message)
				{
					if (result)
					{
						if (setFocus)
						{
							target.AdvanceFocus(false, FocusDirection.Forward);
						}
					}
					else
					{
						Engine.Alert(message);
					}
				});
			}
		}

		#endregion

		protected override void SerializeAttributes(XmlWriter writer)
		{
			// The type is written before the base attributes, and Limit and EditingRow are written
			// only when they hold values other than their defaults.
			writer.WriteAttributeString("Type", Dialog.RepeatType.ToString());

			base.SerializeAttributes(writer);

			writer.WriteAttributeString("Count", XmlConvert.ToString(this._answeredIterationCount));

			if (this._limit > 0)
				writer.WriteAttributeString("Limit", XmlConvert.ToString(this._limit));

			if (this._editingRow >= 0)
				writer.WriteAttributeString("EditingRow", XmlConvert.ToString(this._editingRow));
		}
	}
}
