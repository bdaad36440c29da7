using System;
using System.Collections;
using System.Collections.Generic;

namespace EvmeDex.Server.Engine
{
	#region InterviewNodeList class

	/// <summary>
	/// Used to keep track of each node's children.
	/// </summary>
	public class InterviewNodeList : IList<InterviewNode>
	{
		#region Instance variables

		/// <summary>Stores the information.</summary>
		protected List<InterviewNode> _list;

		/// <summary>The node these nodes belong to.</summary>
		protected BaseInterviewNode _parent;

		/// <summary>Index of next node to be updated.</summary>
		protected int _updatedCount;

		#endregion

		#region Constructor

		/// <summary>
		/// Constructs a new list.
		/// </summary>
		/// <param name="parent">Node this list belongs to.</param>
		public InterviewNodeList(BaseInterviewNode parent)
		{
			_list = new List<InterviewNode>();
			_parent = parent;
		}

		/// <summary>
		/// Constructs a new list with the specified starting capacity.
		/// </summary>
		/// <param name="parent">Node this list belongs to.</param>
		/// <param name="capacity">Capacity of the list when first constructed.</param>
		public InterviewNodeList(BaseInterviewNode parent, int capacity)
		{
			_list = new List<InterviewNode>(capacity);
			_parent = parent;
		}

		#endregion

		/// <summary>
		/// Used when updating to match an existing node to the current dialog.
		/// </summary>
		/// <param name="varName">Name of the dialog/question to match.</param>
		/// <param name="type">Type of node to look for.</param>
		/// <param name="owner">Owner to match exactly.</param>
		/// <param name="template">Continuation template to match exactly.</param>
		/// <returns>The node that matches.</returns>
		public InterviewNode FindExisting(string varName, InterviewNodeType type, InterviewNode owner, Template template)
		{
			InterviewNode node = null;
			int count = this._updatedCount;

			while (count < _list.Count)
			{
				InterviewNode tmpNode = _list[count];

				if (tmpNode.Variable.Name == varName && tmpNode.Owner == owner && tmpNode.TemplateOfOrigin == template)
				{
					break;
				}

				++count;
			}

			if (count < _list.Count)
			{
				node = _list[count];
			}

			return node;
		}


		/// <summary>
		/// Sets the stage to match the specified node to the current dialog.
		/// </summary>
		/// <remarks>
		/// The specified node will be the next one updated against the current dialog.
		/// Any remaining nodes with no matching dialog will be deleted.
		/// </remarks>
		/// <param name="node">Node to update next.</param>
		public void PrepareToUpdate(InterviewNode node)
		{
			// If node is not in the list this sets -1, which later index use will not accept.
			this._updatedCount = _list.IndexOf(node);
		}

		public void PrepareToUpdate(int index)
		{
			_updatedCount = index;
		}

		public void FinishUpdating()
		{
			this._updatedCount = _list.Count;
		}


		#region IList<InterviewNode> Members

		/// <summary>
		/// Returns the index of the first found occurrence of the specified node in the list.
		/// </summary>
		/// <param name="item">Node to search for.</param>
		/// <returns>The zero-based index of the first occurrence of item within the entire list. If item is not found, -1.</returns>
		public int IndexOf(InterviewNode item)
		{
			return _list.IndexOf(item);
		}

		/// <summary>
		/// Returns the index of the first found occurrence of the specified node in the specified range in the list.
		/// </summary>
		/// <param name="item">Node to search for.</param>
		/// <param name="index">The zero-based starting index of the search.</param>
		/// <param name="count">The number of elements in the section to search.</param>
		/// <returns>
		/// The zero-based index of the first occurrence of item within the range of 
		/// elements in the list that extends from index to index + count - 1, if
		/// found; otherwise, -1.
		/// </returns>
		public int IndexOf(InterviewNode item, int index, int count)
		{
			return _list.IndexOf(item, index, count);
		}

		/// <summary>
		/// Searches the list for the specified node.
		/// </summary>
		/// <param name="itemName">Engine name of the Item to search for.</param>
		/// <param name="templateName">Engine name of the template to match.</param>
		/// <returns>The zero-based index of the node if found. -1 if not found.</returns>
		public int IndexOf(string itemName, string templateName)
		{
			int count = this.Count;
			for (int i = 0; i < count; ++i)
			{
				InterviewNode tmpNode = this[i];
				if (tmpNode.Variable.Name == itemName)
				{
					if (string.IsNullOrEmpty(templateName) || tmpNode.TemplateOfOrigin.Name == templateName)
					{
						return i;
					}
				}
			}

			return -1;
		}

		/// <summary>
		/// Searches the list for a node with the specified ID.
		/// </summary>
		/// <param name="NodeID">The node ID to search for.</param>
		/// <returns>The zero-based index of the node with the specified ID if found. -1 if not found.</returns>
		public int IndexOfID(int NodeID)
		{
			int count = this.Count;
			for (int i = 0; i < count; ++i)
			{
				if (this[i].ID == NodeID)
					return i;
			}
			return -1;
		}

		/// <summary>
		/// Retrieves or stores the node at the specified index.
		/// </summary>
		/// <param name="index">Index to the node you want to get/set.</param>
		/// <returns>The node.</returns>
		public InterviewNode this[int index]
		{
			get
			{
				return _list[index];
			}
			set
			{
				_list[index] = value;
			}
		}

		public InterviewNode this[string itemName, Template template]
		{
			get
			{
				int index = this.IndexOf(itemName, template.Name);
				if (index >= 0)
					return this[index];
				return null;
			}
		}

		/// <summary>
		/// Inserts a node immediately prior to the node being updated.
		/// </summary>
		/// <param name="item">Node to insert.</param>
		public void Add(InterviewNode item)
		{
			// A node that is already next in line is not reinserted; it is only re-flagged and
			// passed over.
			if (this._updatedCount == this.Count || this[this._updatedCount] != item)
			{
			// Add the new node to the list.
				_list.Insert(_updatedCount, item);

				// Update new node & parent.
				item.SetUpdateFlags(DialogUpdateFlags.ScriptAnswer | DialogUpdateFlags.NewlyAdded); // So it gets hidden or disabled if needed
				item.NotifyParentOfChildCountChange(false);
			}

			// Disable node if appropriate.
			if (_parent.Type == InterviewNodeType.Repeat)
			{
				if (this._updatedCount > 0 && !this._list[this._updatedCount - 1].Enabled)
				{
					item.Enabled = false;
				}
			}
			else
			{
				if (!_parent.Enabled)
					item.Enabled = false;
			}

			// Adjust book keeping.
			++this._updatedCount;
			item.SendUpdateFlagsUpstream(DialogUpdateFlags.All, false);
		}

		public void Insert(int index, InterviewNode item)
		{
			_list.Insert(index, item);
			if (_parent.Type == InterviewNodeType.Repeat)
			{
                // Every later sibling's row index is shifted up by one at the last index level so
                // node indices match list positions.
                for (int i = index + 1; i < _list.Count; ++i)
					_list[i].OffsetIndex(1, item.Indices.Length - 1);
			}
			item.SetUpdateFlags(DialogUpdateFlags.NewlyAdded); // So it gets hidden or disabled if needed
			item.NotifyParentOfChildCountChange(false);
			++this._updatedCount;
			item.SendUpdateFlagsUpstream(DialogUpdateFlags.All, false);
		}

		public void Move(int index, int toIndex)
		{
			InterviewNode node = _list[index];
			_list.RemoveAt(index);
			_list.Insert(toIndex, node);

			node.NotifyParentOfChildCountChange(false);

			// Lots of translation needed for indices
			if (_parent.Type == InterviewNodeType.Repeat)
			{
				// The moved node shifts by the full distance and each node it passed shifts one
				// step the other way; moving 1 to 3 gives the moved node +2 and nodes now at 1 and
				// 2 each -1.
				_list[toIndex].OffsetIndex(toIndex - index, node.Indices.Length - 1);
				int indexDir = toIndex > index ? -1 : 1;
				for (int i = toIndex + indexDir; i != index + indexDir; i += indexDir)
					_list[i].OffsetIndex(indexDir, node.Indices.Length - 1);
			}
		}

		/// <summary>
		/// Deletes the specified node from this list.
		/// </summary>
		/// <remarks>The engine won't ask the node any questions after this becomes final.</remarks>
		/// <param name="item">Node to remove.</param>
		/// <returns>Whether the specified node was found in this list.</returns>
		public bool Remove(InterviewNode item)
		{
			if (item == null)
			{
				return false;
			}

			int index = this.IndexOf(item);
			if (index == -1)
			{
				return false;
			}

			this.RemoveAt(index);
			return true;
		}

		/// <summary>
		/// Deletes the node at the specified index from this list and any node that may have been generated by the node being removed
		/// </summary>
		/// <remarks>The engine won't ask the node any questions after this becomes final.</remarks>
		/// <param name="index">Zero-based index of node to remove.</param>
		public void RemoveAt(int index)
		{
			InterviewNode node = this._list[index];
			int nodeIndicesCount = node.Indices.Length - 1;
			// Children are cleared first so their own removals and unregistering run before the
			// parent goes.
			node.Children.Clear();
		// Remove the nodes this node asked implicitly.
			int answerStart, answerLim;
			node.FindNodesAskedImplicitly(out answerStart, out answerLim);
			// Implicitly asked nodes are contiguous in the root list; each removal moves the next
			// one into answerStart, so only the limit shrinks.
			while (answerStart < answerLim)
			{
				this._parent._interview.Root.Children.RemoveAt(answerStart);
				--answerLim;
			}

		// Notify parent.
			node.NotifyParentOfChildCountChange(false);

		// Unregister with engine.
			if (node.Type != InterviewNodeType.Repeat)
				this._parent._interview.UnregisterNode(node);

		// Remove the node.
			_list.RemoveAt(index);

			if (_parent.Type == InterviewNodeType.Repeat)
			{
				for (int i = index; i < _list.Count; ++i)
					_list[i].OffsetIndex(-1, nodeIndicesCount);
			}

			// Keeps the update cursor on the same pending node after an earlier entry is removed.
			if (index < _updatedCount)
				--_updatedCount;
		}

		public void RemoveUntil(InterviewNode item)
		{
			// Assumes item exists at or after the cursor; otherwise removal runs until the index
			// goes out of range.
			while (this._list[this._updatedCount] != item)
			{
				this.RemoveAt(this._updatedCount);
			}
		}

		/// <summary>
		/// Remove all child nodes following the node currently being updated.
		/// </summary>
		public void Trim()
		{
			while (_updatedCount < _list.Count)
			{
				// Removes from the end so the cursor index stays valid while trimming.
				RemoveAt(this._list.Count - 1);
			}
		}

		public void TrimUnanswered()
		{
			// Moves the cursor back over trailing unanswered entries and pops one repeat-stack
			// level per entry.
			while (_updatedCount > 0 && !_list[_updatedCount - 1].AnsStatus.IsAnswered)
			{
				_updatedCount--;
				_parent._interview.DecRpt();
			}
		}


		/// <summary>
		/// Removes all nodes from this list.
		/// </summary>
		/// <remarks>The engine won't ask the nodes any questions after this becomes final.</remarks>
		public void Clear()
		{
			while (Count > 0)
			{
				RemoveAt(this.Count - 1);
			}

			ClearUpdated();
		}

		public void ClearUpdated()
		{
			_updatedCount = 0;
		}


		/// <summary>
		/// Determines whether the specified node is in this list.
		/// </summary>
		/// <remarks>This search uses the default equality comparer.</remarks>
		/// <param name="item">Node to locate in this list.</param>
		/// <returns>
		/// True if the find operation was successful or false if not.
		/// </returns>
		public bool Contains(InterviewNode item)
		{
			return _list.Contains(item);
		}

		/// <summary>
		/// Copies all the nodes to a compatible one-dimensional array.
		/// </summary>
		/// <param name="array">The element type of the array must be InterviewNode.</param>
		/// <param name="arrayIndex">The zero-based starting index where copying begins.</param>
		public void CopyTo(InterviewNode[] array, int arrayIndex)
		{
			_list.CopyTo(array, arrayIndex);
		}

		/// <summary>
		/// Returns the number of nodes actually contained in this list.
		/// </summary>
		public int Count
		{
			get { return _list.Count; }
		}

		/// <summary>
		/// Returns the number of nodes updated thus far.
		/// </summary>
		public int UpdatedCount
		{
			get { return _updatedCount; }
		}

		/// <summary>
		/// Returns false.
		/// </summary>
		public bool IsReadOnly
		{
			get { return false; }
		}

		#endregion

		#region IEnumerable<InterviewNode> Members

		/// <summary>
		/// Returns an enumerator that iterates through all the nodes.
		/// </summary>
		/// <returns>An enumerator to use.</returns>
		public IEnumerator<InterviewNode> GetEnumerator()
		{
			return _list.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		/// <summary>
		/// Returns an enumerator that iterates through all the nodes.
		/// </summary>
		/// <returns>An enumerator to use.</returns>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return _list.GetEnumerator();
		}

		#endregion
	}

	#endregion
}
