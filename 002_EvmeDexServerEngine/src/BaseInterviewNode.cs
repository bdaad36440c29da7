/*
 * Base class for the nodes of an interview tree. Each node keeps parent and child links and two
 * sets of update flags: its own changes, and changes reported from below. SetUpdateFlags records a
 * change and pushes a chosen subset up to the root, while ClearUpdateFlags resets a whole subtree.
 * UpdateAnsweredStatus works bottom-up: it visits children first, then re-tabulates this node.
 * After that it claims or releases the interview-wide required and error nodes and enables or
 * disables itself to match. Serialize writes the node and its subtree as nested XML elements.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace EvmeDex.Server.Engine
{
	public abstract class BaseInterviewNode
	{
		internal Interview _interview;
		protected BaseInterviewNode _parent;
		protected InterviewNodeType _type;
		protected InterviewNodeList _children;

		protected DialogUpdateFlags _updateFlags; // flags for only this dialog
		protected DialogUpdateFlags _descendantUpdateFlags; // flags for any descendants
		/// <summary>
		/// Read without null checks by UpdateAnsweredStatus, TabulateAnsweredStatus and
		/// SerializeAttributes, so it must be assigned before any of them runs.
		/// </summary>
		protected AnsweredStatusTabulator _answeredStatus;

		/// <summary>
		/// Stays 0 until InitializeId asks the interview for an ID.
		/// </summary>
		protected int _id = 0;

		protected bool _enabled = true;

		protected BaseInterviewNode( Interview interview, InterviewNodeType type, BaseInterviewNode parent )
		{
			_interview = interview;
			_type = type;
			_parent = parent;
			// DefaultDialog nodes share DefaultDialogNode's static empty list instead of owning
			// one, and Repeat nodes build their list with an extra argument of 8.
			switch ( type )
			{
				case InterviewNodeType.DefaultDialog:
					_children = DefaultDialogNode._emptyChildren;
					break;
				case InterviewNodeType.Repeat:
					_children = new InterviewNodeList( this, 8 );
					break;
				default:
					_children = new InterviewNodeList( this );
					break;
			}
		}

		public int ID
		{
			get { return _id; }
		}

		internal void DoAnswerSync()
		{
			_interview.DoAnswerSync();
		}

		protected void InitializeId()
		{
			_id = _interview.GetIdForNode( this );
		}

		public bool Enabled
		{
			get { return _enabled; }
			internal set
			{
				// Only a real change raises NodeEnabled, so assigning the same value again marks
				// nothing dirty.
				if ( _enabled != value )
				{
					_enabled = value;
					SetUpdateFlags( DialogUpdateFlags.NodeEnabled );
				}
			}
		}

		internal void InitUpdate()
		{
			_children.ClearUpdated();
		}

		public string GetResourceString( string key )
		{
			return Locale.GetStr( key );
		}

		public string GetResourceButtonCaption()
		{
			// A non-empty preference text wins over the localized "rs_bcap" string.
			string s = _interview.PreferenceCache.ResourceButtonText;
			if ( String.IsNullOrEmpty( s ) )
				s = Locale.GetStr( "rs_bcap" );
			return s;
		}

		public string InterviewImageUrl
		{
			get { return _interview.Engine.InterviewImageUrl; }
		}

		public bool SinglePageMode
		{
			get { return _interview.IsSinglePage; }
		}

		#region Update flags

		public DialogUpdateFlags UpdateFlags
		{
			get { return _updateFlags; }
		}

		public DialogUpdateFlags DescendantUpdateflags
		{
			get { return _descendantUpdateFlags; }
		}

		/// <summary>
		/// ORs the flags into this node's own set. A Repeat node also copies its repeat-answer and
		/// count flags into its descendant set, without bubbling. Then the flags that fall in
		/// bubbleFlags are pushed into every ancestor's descendant set up to the root.
		/// </summary>
		internal void SetUpdateFlags( DialogUpdateFlags flags )
		{
			_updateFlags |= flags;
			if ( _type == InterviewNodeType.Repeat && (flags & (DialogUpdateFlags.RepeatAnswer | DialogUpdateFlags.ChildCount | DialogUpdateFlags.NodeChildCount)) != 0 )
			{
				SetDescendantUpdateFlags( flags & (DialogUpdateFlags.RepeatAnswer | DialogUpdateFlags.ChildCount | DialogUpdateFlags.NodeChildCount), false );
			}
			DialogUpdateFlags bubbleFlags = DialogUpdateFlags.AnswerRelated;
			// During a rebuild only AnswerRelated flags bubble, so a ChildCount change stays
			// local. Outside a rebuild the count flags bubble too, and so does AddButtonRefresh in
			// single-page mode.
			if ( !_interview.InRebuild )
			{
				bubbleFlags |= DialogUpdateFlags.ChildCount | DialogUpdateFlags.NodeChildCount;
				if ( SinglePageMode )
					bubbleFlags |= DialogUpdateFlags.AddButtonRefresh;
			}
			if ( (flags & bubbleFlags) != 0 && _parent != null )
				_parent.SetDescendantUpdateFlags( (flags & bubbleFlags), true );
		}

		/// <summary>
		/// Marks the subtree depth-first, children before this node. When flags holds both
		/// ChildCount and NodeChildCount, a child that has no children of its own gets the flags
		/// with that pair removed.
		/// </summary>
		internal void SetUpdateFlagsCascading( DialogUpdateFlags flags )
		{
			foreach ( InterviewNode child in _children )
			{
				if ( (flags & (DialogUpdateFlags.ChildCount | DialogUpdateFlags.NodeChildCount)) != 0 )
				{
					if ( child.Children.Count > 0 )
						child.SetUpdateFlagsCascading( flags );
					else
						child.SetUpdateFlagsCascading( flags ^ (DialogUpdateFlags.ChildCount | DialogUpdateFlags.NodeChildCount) );
				}
				else
					child.SetUpdateFlagsCascading( flags );
			}
			SetUpdateFlags( flags );
		}

		/// <summary>
		/// A Repeat parent marks RepeatAnswer on itself. The count flags always reach the parent's
		/// descendant set, but go further up only when forceBubble is true.
		/// </summary>
		internal void NotifyParentOfChildCountChange( bool forceBubble )
		{
			if ( _parent != null )
			{
				if ( _parent.Type == InterviewNodeType.Repeat )
					_parent.SetUpdateFlags( DialogUpdateFlags.RepeatAnswer );
				_parent.SetDescendantUpdateFlags( DialogUpdateFlags.ChildCount | DialogUpdateFlags.NodeChildCount, forceBubble );
			}
		}

		internal void SendUpdateFlagsUpstream( DialogUpdateFlags mask, bool forceBubble )
		{
			// Own and descendant flags are merged and masked, and NodeEnabled, AnsweredStatus and
			// HasError are never passed to the parent.
			DialogUpdateFlags flags = (_updateFlags | _descendantUpdateFlags) & mask & ~(DialogUpdateFlags.NodeEnabled | DialogUpdateFlags.AnsweredStatus | DialogUpdateFlags.HasError);
			if ( flags != 0 && _parent != null )
				_parent.SetDescendantUpdateFlags( flags, forceBubble );
		}

		private void SetDescendantUpdateFlags( DialogUpdateFlags flags, bool forceBubble )
		{
			_descendantUpdateFlags |= flags;
			// With forceBubble the flags are added at every level up to the root; without it they
			// stop at the parent.
			if ( forceBubble && _parent != null )
				_parent.SetDescendantUpdateFlags( flags, true );
		}

		internal virtual void ClearUpdateFlags( DialogUpdateFlags flagsToClear )
		{
			// XOR with All gives the complement of flagsToClear, so exactly those flags are
			// removed from both sets, here and in every descendant.
			DialogUpdateFlags mask = flagsToClear ^ DialogUpdateFlags.All;
			_updateFlags &= mask;
			_descendantUpdateFlags &= mask;
			foreach ( BaseInterviewNode child in Children )
				child.ClearUpdateFlags( flagsToClear );
		}

		#endregion

		#region Answered status

		public AnsweredStatusTabulator AnsStatus
		{
			get { return _answeredStatus; }
		}

		/// <summary>
		/// Own and descendant flags are tested against different sets; only the descendant test
		/// includes NodeAnsStatus, NodeRequired, NodeEnabled and Progress.
		/// </summary>
		private bool NeedsAnsweredStatusUpdate
		{
			get	{
				return (_updateFlags & (DialogUpdateFlags.UserAnswer | DialogUpdateFlags.ScriptAnswer | DialogUpdateFlags.RequiredAnswer | DialogUpdateFlags.RepeatAnswer | DialogUpdateFlags.Required | DialogUpdateFlags.NodeError | DialogUpdateFlags.HasError)) != 0
					|| (_descendantUpdateFlags & (DialogUpdateFlags.UserAnswer | DialogUpdateFlags.ScriptAnswer | DialogUpdateFlags.RequiredAnswer | DialogUpdateFlags.RepeatAnswer | DialogUpdateFlags.NodeAnsStatus | DialogUpdateFlags.NodeRequired | DialogUpdateFlags.NodeEnabled | DialogUpdateFlags.Progress | DialogUpdateFlags.NodeError | DialogUpdateFlags.HasError)) != 0;
			}
		}

		public void UpdateAnsweredStatus( bool forceRecursion )
		{
			// Children are visited only when something below or here could have changed, or when a
			// required node exists and this node's Enabled state might let it switch.
			if ( forceRecursion
				|| (_descendantUpdateFlags & (DialogUpdateFlags.UserAnswer | DialogUpdateFlags.ScriptAnswer | DialogUpdateFlags.RequiredAnswer | DialogUpdateFlags.RepeatAnswer | DialogUpdateFlags.Required | DialogUpdateFlags.NodeError | DialogUpdateFlags.HasError)) != 0
				|| ((_updateFlags | _descendantUpdateFlags) & (DialogUpdateFlags.NodeAnsStatus | DialogUpdateFlags.Progress)) != 0
				|| (!Enabled && _interview.RequiredNode == null) // only disabled dialogs can switch off the required status of other dialogs
				|| (Enabled && _interview.RequiredNode != null) // enabled dialogs could break us out of the required status of another dialog
				|| ((_updateFlags & DialogUpdateFlags.AnswerRelated) != 0 && _type == InterviewNodeType.Iteration) )
			{
				foreach ( InterviewNode child in Children )
					child.UpdateAnsweredStatus( forceRecursion || (_interview.OldRequiredNode != null && _interview.RequiredNode == null && _interview.OldRequiredNode.IsDescendantOf( child )) );
			}
			if ( NeedsAnsweredStatusUpdate )
				TabulateAnsweredStatus();
			// Because children run first, the first unanswered-required node reached in this
			// post-order pass claims the interview's required node.
			if ( _answeredStatus.IsThisUnansweredRequired && _interview.RequiredNode == null )
			{
				_interview.SetRequiredNode( this as InterviewNode );
				Enabled = true;
			}
			else if ( _interview.RequiredNode != null || _interview.OldRequiredNode != null )
			{
				// With a required node set, this node stays enabled only if the required node lies
				// below it. With none set, it is enabled.
				Enabled = (_interview.RequiredNode == null) || ContainsDescendant( _interview.RequiredNode );
				// The required node is cleared only when the current one is null or inactive.
				if ( !Active || (Object.ReferenceEquals( this, _interview.OldRequiredNode ) && _interview.RequiredNode == null) )
				{
					if ( _interview.RequiredNode == null || !_interview.RequiredNode.Active )
						_interview.SetRequiredNode( null );
				}
			}
			// Same scheme for the error node, except that it is cleared without checking whether
			// the current error node is active.
			if ( _answeredStatus.IsThisHasErrorText && _interview.ErrorNode == null )
			{
				_interview.SetErrorNode( this as InterviewNode );
				Enabled = true;
			}
			else if ( _interview.ErrorNode != null || _interview.OldErrorNode != null )
			{
				Enabled = (_interview.ErrorNode == null) || ContainsDescendant( _interview.ErrorNode );
				if ( !Active || (Object.ReferenceEquals( this, _interview.OldErrorNode ) && _interview.ErrorNode == null) )
				{
					_interview.SetErrorNode( null );
				}
			}
			// Status flags move up one level only; the parent forwards them from its own
			// UpdateAnsweredStatus call, which finishes after this one.
			if ( _parent != null
				&& ((uint)(_updateFlags | _descendantUpdateFlags) & (uint)DialogUpdateFlags.StatusRelated) != 0 )
			{
				SendUpdateFlagsUpstream( DialogUpdateFlags.StatusRelated, false );
			}
		}

		protected virtual void DoAnsweredStatusTabulation()
		{
		}

		/// <summary>
		/// Takes a snapshot, lets the subclass recompute in DoAnsweredStatusTabulation, and raises
		/// flags only for what changed. For example, going from 2 of 5 answered to 3 of 5 raises
		/// Progress alone, and only if the interview wants progress notifications.
		/// </summary>
		public void TabulateAnsweredStatus()
		{
			AnsweredStatus oldAnsweredStatus = _answeredStatus.Status;
			bool wasUnansweredRequired = _answeredStatus.IsUnansweredRequired;
			int oldTotal = _answeredStatus.TotalCount;
			int oldAnswered = _answeredStatus.AnsweredCount;

			DoAnsweredStatusTabulation();

			DialogUpdateFlags flags = DialogUpdateFlags.None;
			if ( oldAnsweredStatus != _answeredStatus.Status || wasUnansweredRequired != _answeredStatus.IsUnansweredRequired )
				flags = DialogUpdateFlags.AnsweredStatus | DialogUpdateFlags.NodeAnsStatus;
			if ( _interview.WantProgressNotifications )
			{
				if ( oldAnswered != _answeredStatus.AnsweredCount || oldTotal != _answeredStatus.TotalCount )
					flags |= DialogUpdateFlags.Progress;
			}
			if ( flags != 0 )
				SetUpdateFlags( flags );
		}

		protected bool IsDescendantOf( BaseInterviewNode ancestor )
		{
			if ( ancestor == null )
				throw new ArgumentNullException( "ancestor" );

			// The root has no ancestors.
			if ( Type == InterviewNodeType.Root )
				return false;
			// Walks the parent chain, so a node is never its own descendant.
			BaseInterviewNode parent = Parent;
			while ( parent != null )
			{
				if ( Object.ReferenceEquals( parent, ancestor ) )
					return true;
				parent = parent.Parent;
			}
			return false;
		}

		protected bool ContainsDescendant( BaseInterviewNode descendant )
		{
			return descendant != null && descendant.IsDescendantOf( this );
		}

		#endregion

		public BaseInterviewNode Parent
		{
			get { return _parent; }
		}

		public virtual InterviewNode OutlineParent
		{
			get { return _parent as InterviewNode; }
		}

		public InterviewNodeType Type
		{
			get { return _type; }
		}

		public InterviewNodeList Children
		{
			get { return _children; }
		}

		public virtual IEnumerable<InterviewNode> OutlineChildren
		{
			get	{
				return _children;
			}
		}

		public virtual IEnumerable<InterviewNode> OutlineChildrenReverse
		{
			get
			{
				for ( int i = _children.Count - 1; i >= 0; --i )
					yield return _children[i];
			}
		}

		public virtual bool New
		{
			get { return false; }
		}

		public virtual bool IsHiddenNew
		{
			get { return false; }
		}

		public virtual bool UserExtendible
		{
			get { return true; }
		}

		/// <summary>
		/// Climbs from this node up to, but not including, the root, overwriting newNode at each
		/// match, so the outermost new Iteration wins.
		/// </summary>
		public IterationNode NewIterationNode
		{
			get
			{
				BaseInterviewNode node = this;
				IterationNode newNode = null;
				do
				{
					if ( node.Type == InterviewNodeType.Iteration && node.New )
						newNode = node as IterationNode;
					node = node.Parent;
				}
				while ( node.Type != InterviewNodeType.Root );
				return newNode;
			}
		}

		public bool AllNew
		{
			get
			{
				bool allNew = false;
				BaseInterviewNode node = this;
				// True only if at least one Iteration node is on the way up and every one of them
				// is New; with no Iteration at all the result is false.
				while ( node.Type != InterviewNodeType.Root )
				{
					if ( node.Type == InterviewNodeType.Iteration )
					{
						if ( node.New )
							allNew = true;
						else
						{
							allNew = false; // early exit!
							break;
						}
					}
					node = node.Parent;
				}
				return allNew;
			}
		}

		public virtual bool Active
		{
			get { return true; }
			internal set {}
		}

		public virtual bool AvailableForNavigation
		{
			get { return false; }
		}

		public bool HasVisibleChildren
		{
			get
			{
				foreach ( InterviewNode node in OutlineChildren )
				{
					if ( node.ShowInOutline )
						return true;
				}
				return false;
			}
		}

		public virtual bool OnSinglePage
		{
			get
			{
				// Only direct children of the root count as on the single page; the root itself has
				// no parent and would throw here.
				if ( _parent._type == InterviewNodeType.Root )
					return true;
				return false;
			}
		}

		// This method provides the node's ancestor that is on the single page, if it is not on the
		// single page already.  If the node is on the single page, the method returns false and
		// spAncestor is unchanged.  Otherwise, true is returned and spAncestor is set to the ID of
		// the single page ancestor.

		public bool HasAncestorOnSinglePage( ref int spAncestor )
		{
			bool flag = false;
			if ( !OnSinglePage )
			{
				flag = true; // if dlg isn't on sp, then at least one of its ancestors is
				BaseInterviewNode node = this;
				// Climbs until it finds an ancestor that reports OnSinglePage; if none is an
				// InterviewNode, spAncestor is left unchanged.
				do
				{
					node = node.Parent;
				}
				while ( node != null && !node.OnSinglePage );
				InterviewNode spAncestorNode = node as InterviewNode;
				if ( spAncestorNode != null )
					spAncestor = spAncestorNode.ID;
			}
			return flag;
		}

		protected void DirtySinglePage()
		{
			// Each child repeats this check, so marking stops at the first node that is not on the
			// single page.
			if ( OnSinglePage )
			{
				SetUpdateFlags( DialogUpdateFlags.All );
				foreach ( InterviewNode node in _children )
					node.DirtySinglePage();
			}
		}

		public bool ComesAfter( BaseInterviewNode that )
		{
			if ( that == null )
				return false;
			if ( Object.ReferenceEquals( this, that ) )
				return false;

			// Both paths start at the root, so index 0 is skipped and i stops at the first level
			// where the paths differ.
			List<BaseInterviewNode> theirPath = this.BuildPath();
			List<BaseInterviewNode> thatPath = that.BuildPath();
			int i = 1; // 1 so we can access little i - 1 without getting exceptions
			int n = Math.Min( theirPath.Count, thatPath.Count );
			while ( i < n && Object.ReferenceEquals( theirPath[i], thatPath[i] ) )
				++i;
			// If one path is a prefix of the other (ancestor and descendant), neither comes after.
			if ( i == n )
				return false;
			// The two nodes at level i are siblings under a shared parent, so their child indexes
			// decide the order. For example, with paths [R,A,B] and [R,C], A's index under R is
			// compared with C's.
			int theirIdx = theirPath[i - 1].Children.IndexOf( theirPath[i] as InterviewNode );
			int thatIdx = thatPath[i - 1].Children.IndexOf( thatPath[i] as InterviewNode );
			return theirIdx > thatIdx;
		}

		private List<BaseInterviewNode> BuildPath()
		{
			List<BaseInterviewNode> list;
			// Recursion reaches the root first, so the list is ordered from the root down to this
			// node.
			if ( Type == InterviewNodeType.Root )
				list = new List<BaseInterviewNode>( 8 );
			else
				list = Parent.BuildPath();
			list.Add( this );
			return list;
		}

		public void Serialize( XmlWriter writer )
		{
			// Attributes must be written before SerializeElements opens any child element, so this
			// order is required.
			BeginSerialize( writer );
			SerializeAttributes( writer );
			SerializeElements( writer );
			EndSerialize( writer );
		}

		private void BeginSerialize( XmlWriter writer )
		{
			// The element name is the InterviewNodeType member name.
			writer.WriteStartElement( Enum.GetName( typeof( InterviewNodeType ), _type ) );
		}

		private void EndSerialize( XmlWriter writer )
		{
			writer.WriteEndElement();
		}

		protected virtual void SerializeAttributes( XmlWriter writer )
		{
			// Enabled is written only when it is false. Required and ErrorText read "true" for
			// this node itself and "child" when it is only a descendant, and Status is always
			// written.
			if ( !_enabled )
				writer.WriteAttributeString( "Enabled", XmlConvert.ToString( _enabled ) );
			if ( _answeredStatus.IsThisUnansweredRequired )
				writer.WriteAttributeString( "Required", XmlConvert.ToString( true ) );
			else if ( _answeredStatus.IsUnansweredRequired )
				writer.WriteAttributeString( "Required", "child" );
			if ( _answeredStatus.IsThisHasErrorText )
				writer.WriteAttributeString( "ErrorText", "true" );
			else if ( _answeredStatus.IsHasErrorText )
				writer.WriteAttributeString( "ErrorText", "child" );
			writer.WriteAttributeString( "Status", _answeredStatus.Status.ToString() );
		}

		protected virtual void SerializeElements( XmlWriter writer )
		{
			// The Children wrapper is written only when there is at least one child.
			if ( _children != null && _children.Count > 0 )
			{
				writer.WriteStartElement( "Children" );
				foreach ( InterviewNode child in _children )
				{
					child.Serialize( writer );
				}
				writer.WriteEndElement();
			}
		}
	}
}
