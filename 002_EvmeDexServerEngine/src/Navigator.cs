namespace EvmeDex.Server.Engine
{
    using System;

    /// <summary>
    /// Represents the intelligent "next", "previous", etc. dialogs in the interview.
    /// </summary>
    public class Navigator
    {
        /// <summary>
        /// Holds the interview whose tree is walked; every Find method reads its Root,
        /// CurrentOutlineNode and NextFollowsOutline.
        /// </summary>
        Interview _interview;
        /// <summary>
        /// The six targets below are only refreshed by Update, so they reflect the current dialog
        /// as of the last call.
        /// </summary>
        InterviewNode _first;
        InterviewNode _previousUnanswered;
        InterviewNode _previous;
        InterviewNode _next;
        InterviewNode _nextUnanswered;
        InterviewNode _last;

        public InterviewNode First
        {
            get { return _first; }
        }

        public InterviewNode PreviousUnanswered
        {
            get { return _previousUnanswered; }
        }

        public InterviewNode Previous
        {
            get { return _previous; }
        }

        public InterviewNode Next
        {
            get { return _next; }
        }

        public InterviewNode NextUnanswered
        {
            get { return _nextUnanswered; }
        }

        public InterviewNode Last
        {
            get { return _last; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Navigator"/> class for a
        /// particular interview.
        /// </summary>
        /// <param name="interview">The interview object for which to create a navigator.</param>
        public Navigator(Interview interview)
        {
            // No navigation state is computed here; all targets stay null until Update runs.
            _interview = interview;
        }

        /// <summary>
        /// Updates the state of the target objects, based on the interview's current dialog.
        /// </summary>
        public void Update()
        {
            // If there are no dialogs (outside root), set the navigator state accordingly.
            if (_interview.Root.Children.Count == 0 || _interview.FirstRootChild == null)
            {
                // With no dialogs every target is cleared together, so callers never see a stale
                // target from an earlier tree.
                _first = null;
                _last = null;
                _previousUnanswered = null;
                _nextUnanswered = null;
                _previous = null;
                _next = null;
                return;
            }

            // Once dialogs exist, every Find method starts from the current dialog, so a missing
            // one is an error rather than an empty result.
            if (_interview.CurrentOutlineNode == null)
                throw new System.InvalidOperationException("Cannot update navigation state without a current dialog.");

            // First and Last do not depend on the other targets; the unanswered and plain
            // neighbours each walk from the current dialog independently.
            _first = FindFirst();
            _last = FindLast();
            _previousUnanswered = FindPreviousUnanswered();
            _nextUnanswered = FindNextUnanswered();
            _previous = FindPrevious();
            _next = FindNext();
        }

        /// <summary>
        /// Next, NextUnanswered and Last all share one check, so validation rules stay identical
        /// across the three buttons.
        /// </summary>
        public bool CanProceedToNext(out string message)
        {
            return CanProceedToNode(_next, out message);
        }

        public bool CanProceedToNextUnanswered(out string message)
        {
            return CanProceedToNode(_nextUnanswered, out message);
        }

        public bool CanProceedToLast(out string message)
        {
            return CanProceedToNode(_last, out message);
        }

        public bool CanProceedToNode(InterviewNode node, out string message)
        {
            // Check for validation errors first.
            if (_interview.HasValidationErrors())
            {
                message = Locale.GetStr("val_err");
                return false;
            }

            if (node != null)
            {
                // The two flags tell the interview whether the target lies past the node holding
                // an error and past the first required node, so a move that stays before them can
                // still pass.
                message = _interview.GetErrorText("d", node.ComesAfter(_interview.ErrorNode),
                    node.ComesAfter(_interview.RequiredNode));

                // Any non-empty text from the interview blocks the move and is returned as the
                // reason.
                if (!String.IsNullOrEmpty(message))
                    return false;
            }

            // A null node with no validation errors counts as allowed, with an empty message.
            message = String.Empty;
            return true;
        }

        // The First node is the first root child, or the first row of a spreadsheet being edited.
        internal InterviewNode FindFirst()
        {
            InterviewNode first = null;

            // Don't even bother if there are no root children.
            // The caller should use FirstRootChild then.
            if (_interview.Root.Children.Count > 0)
            {
                // Starts from the current dialog only to test for spreadsheet edit mode; otherwise
                // the root's first child is used.
                first = _interview.CurrentOutlineNode;
                // If the answer node is in edit row mode then set first to the first hidden row in the spreadsheet.
                if (first != null && first.Type == InterviewNodeType.Iteration && ((IterationNode)first).IsSpreadsheetRowInEditMode)
                {
                    // In edit mode the first row of the spreadsheet being edited is the target,
                    // not the start of the interview.
                    first = first.Parent.Children[0];
                // If first root child is spreadsheet, skip over the hidden initial row and go to the first hidden row in the spreadsheet.
                } else {
                    first = _interview.FirstRootChild;
                    if (first != null && (first.Type == InterviewNodeType.Repeat && ((RepeatNode)first).Dialog.RepeatType == RepeatType.Spreadsheet)) {
                        // A spreadsheet at the top lands on its first row rather than on the
                        // repeat container.
                        first = first.Children[0];
                    }
                }
            }

            return first;
        }

        // A node is eligible to be the PreviousUnanswered if it is a dialog (not an
        // iteration) that preceedes the current dialog and can be answered/set by
        // the user.  Because this method is called after the interview is asked for
        // its current dialog, we know that the interview will set an unanswered PREV
        // if we start at the current dialog and work backwards until we find one.
        // The semantics in the interview allow PREV to land on answered dialogs if
        // there are no unanswered dialogs between the current dialog and the beginning
        // of the interview.
        private InterviewNode FindPreviousUnanswered()
        {
            InterviewNode prevUnanswered = null;

            if (_interview.Root.Children.Count > 0)
            {
                // Walks in tree order regardless of NextFollowsOutline, so the result can differ
                // from Previous.
                prevUnanswered = GetPreviousNodeInTreeOrder(_interview.CurrentOutlineNode);
                // Stops at the first node not fully answered; if every earlier node is answered
                // the result is null.
                while (prevUnanswered != null && prevUnanswered.AnsStatus.IsAllWantedAnswered(prevUnanswered))
                    prevUnanswered = GetPreviousNodeInTreeOrder(prevUnanswered);
            }

            return prevUnanswered;
        }

        private InterviewNode FindPrevious()
        {
            InterviewNode previous = null;

            if (_interview.Root.Children.Count > 0)
            {
                previous = _interview.CurrentOutlineNode;

                // Note that we don't make any attempt to determine whether this node can
                // or cannot be answered, as we do with GetFirst and GetPreviousUnanswered.
                // This is because semantically, the interview is allowed to jump to and
                // display DEPENDENT dialogs.  Also, to get here, there must have been somewhere
                // from which to proceed in either direction.
                previous = GetPreviousNode(previous, _interview.NextFollowsOutline);
            }

            return previous;
        }

        private InterviewNode FindNext()
        {
            InterviewNode next = null;

            if (_interview.Root.Children.Count > 0)
            {
                next = _interview.CurrentOutlineNode;

                // Note that we don't make any attempt to determine whether this node can
                // or cannot be answered, as we do with GetFirst and GetNextUnanswered.
                // This is because semantically, the interview is allowed to jump to and
                // display DEPENDENT dialogs.  Also, to get here, there must have been somewhere
                // from which to proceed in either direction.
                next = GetNextNode(next, _interview.NextFollowsOutline);
            }

            return next;
        }

        private InterviewNode FindNextUnanswered()
        {
            InterviewNode nextUnanswered = null;

            if (_interview.Root.Children.Count > 0)
            {
                // Mirrors FindPreviousUnanswered forward; null when every later node is answered.
                nextUnanswered = GetNextNodeInTreeOrder(_interview.CurrentOutlineNode);
                while (nextUnanswered != null && nextUnanswered.AnsStatus.IsAllWantedAnswered(nextUnanswered))
                    nextUnanswered = GetNextNodeInTreeOrder(nextUnanswered);
            }

            return nextUnanswered;
        }

        // This check must be identical to the check in the engine.
        // A 'Last' node is eligible if it is an *iteration* that needs answering.
        // Note that iterations of spreadsheets do NOT need answering UNLESS
        // they are currently being edited.  The reason for this is that the
        // hidden (initial) row of a spreadsheet always needs answering (regardless
        // of the status of the spreadsheet-as-a-whole).  This is the last thing
        // that we want to tell the user to proceed to, if at all possible.
        private InterviewNode FindLast()
        {
            InterviewNode last = null;

            if (_interview.Root.Children.Count > 0)
            {
                // The node that we are currently looking at should never have an unanswered
                // iteration child (of course, existing iterations may not be *completely*
                // answered at this point, depending on what kind of repeat we're in).
                // Therefore, we can take it as initially eligible.
                last = _interview.CurrentOutlineNode;

                // While a spreadsheet row is being edited, Last stays within that spreadsheet.
                if (last != null && last.Type == InterviewNodeType.Iteration && ((IterationNode)last).IsSpreadsheetRowInEditMode)
                {
                    // Example: a spreadsheet with rows 0..3 where row 3 is the hidden new row
                    // gives index 2; a lone row at index 0 is kept even if hidden.
                    int iLastNode = last.Parent.Children.Count - 1;
                    // Skip over the blank row on the bottom of spreadsheets
                    if (iLastNode > 0 && last.Parent.Children[iLastNode].IsHiddenNew)
                        iLastNode--;
                    // Indexing assumes the spreadsheet has at least one row, which holds since the
                    // current node is one of them.
                    last = last.Parent.Children[iLastNode];
                }
                else
                {
                    // Find the last child (going backwards), remembering that the child
                    // iterations that preceed the last one do NOT need answering.  Also,
                    // ignore the hidden initial row of a spreadsheet, and any child dialogs
                    // and iterations that were generated by an ASK SAME for a variable!
                    last = GetLastChild(_interview.Root);
                }
            }

            return last;
        }

        // This assumes that node is not null and ShowInOutline is true.
        private InterviewNode GetLastChild(BaseInterviewNode node)
        {
            // Walk backwards through the children to find the last one.
            System.Collections.Generic.IEnumerator<InterviewNode> enumerator = node.OutlineChildrenReverse.GetEnumerator();
            InterviewNode last = null;
            // Walks the outline children in reverse and keeps the first one shown in the outline;
            // null if none is shown.
            while (enumerator.MoveNext()) {
                if (enumerator.Current.ShowInOutline) {
                    last = enumerator.Current;
                    break;
                }

            }

            // If the child is a repeat that is not a spreadsheet, use its last iteration.
            if (last != null && last.Type == InterviewNodeType.Repeat && !((RepeatNode)last).IsSpreadsheet)
            {
                // the last child is the last iteration of the repeat
                int iLastChild = last.Children.Count - 1;
                // Skip over a trailing iteration that is not available for navigation
                if (iLastChild > 0 && !last.Children[iLastChild].AvailableForNavigation)
                    iLastChild--;
                // Assumes a non-spreadsheet repeat has at least one iteration; an empty Children
                // list would throw here.
                last = last.Children[iLastChild];
            }


            // If NextFollowsOutline, recursively call GetLastChild on this last child (if one exists)
            if (_interview.NextFollowsOutline && last != null)
            {
                // Recursion follows the deepest last descendant only in outline order; traditional
                // order stops one level down.
                InterviewNode lastChildChild = GetLastChild(last); // recurse
                if (lastChildChild != null)
                    return lastChildChild;
                // if we get here, there's no last child's child, so use the last child just to be safe
            }
            return last;
        }

        // No check required for NextUnanswered, because it can *always* jump to a
        // dependent dialog.  Unfortunately, this possibility isn't covered in the spec.
        public InterviewNode GetNextNode(InterviewNode node, bool followOutline)
        {
            if (node == null)
            {
                // The current dialog is required; null is rejected instead of being treated as no
                // next node.
                throw new ArgumentNullException("node");
            }

            if (followOutline)
                return GetNextNodeInTreeOrder(node);
            else
                return GetNextNodeInTraditionalOrder(node);
        }

        private InterviewNode GetNextNodeInTraditionalOrder(InterviewNode origNode)
        {
            InterviewNode currentNode;
            int iCurrentNode;
            bool bLookAtRootKids = false;
            currentNode = origNode;

            if (currentNode.Type == InterviewNodeType.Iteration)
            {
                // IndexOf + 1 is the next sibling iteration; it is used only if that iteration can
                // be navigated to.
                iCurrentNode = currentNode.Parent.Children.IndexOf(currentNode) + 1;
                if ((iCurrentNode >= 0) && (iCurrentNode < currentNode.Parent.Children.Count) &&
                    currentNode.Parent.Children[iCurrentNode].AvailableForNavigation)
                {
                    currentNode = currentNode.Parent.Children[iCurrentNode];
                }
                else
                {
                    // If the currentNode is the hidden edit node, must use the parent of the spreadsheet instead of the spreadsheet as currentNode.
                    // If spreadsheet isn't available for navigation or is the root, go to its parent as the currentNode and examine it.  
                    if (((IterationNode)currentNode).IsSpreadsheetRowInEditMode)
                    {
                        if (currentNode.Parent.AvailableForNavigation)
                            currentNode = currentNode.Parent as InterviewNode;
                        else
                            currentNode = currentNode.Parent.Parent as InterviewNode;
                    } else {
                        // Climbs toward the root; a non-navigable ancestor below the root is
                        // stepped over once and the climb stops there.
                        while (currentNode.Parent.Type != InterviewNodeType.Root)
                        {
                            currentNode = currentNode.Parent as InterviewNode;
                            if (!currentNode.AvailableForNavigation && currentNode.Parent.Type != InterviewNodeType.Root)
                            {
                                currentNode = currentNode.Parent as InterviewNode;
                                break;
                            }
                        }

                        // If currentNode is a spreadsheet, we'll use its parent and go to the next node of that at the top of the loop.
                        // Since we're looking at the parent of the node we started at, we know it already has followed the outline, if desired
                        if (currentNode.Type == InterviewNodeType.Repeat && ((RepeatNode)currentNode).Dialog.RepeatType == RepeatType.Spreadsheet)
                            bLookAtRootKids = true;
                    }
                }
            }
            else // currentNode is a dialog, not an iteration
            {
                // Traditional order goes from a nested dialog back up to its nearest navigable
                // ancestor instead of into its children.
                if (currentNode.Parent.Type != InterviewNodeType.Root)
                {
                    // Go to the parent and examine it
                    currentNode = currentNode.Parent as InterviewNode;
                    // Stops at the root at the latest, since each step moves one level up.
                    while (currentNode.Type != InterviewNodeType.Root && currentNode.AvailableForNavigation == false)
                        currentNode = currentNode.Parent as InterviewNode;
                }
                else
                    bLookAtRootKids = true;
            }

            if (currentNode != null) // Should never be null at this point, but just in case
            {
                if (bLookAtRootKids) // We're not in an iteration, so we must find our current position in the root
                {
                    // Root children not shown in the outline are skipped; if all remaining ones
                    // are hidden, the last one is returned anyway.
                    iCurrentNode = currentNode.Parent.Children.IndexOf(currentNode) + 1;
                    if (iCurrentNode >= 0 && iCurrentNode < _interview.Root.Children.Count)
                    {
                        currentNode = _interview.Root.Children[iCurrentNode];
                        while (!currentNode.ShowInOutline && ++iCurrentNode < _interview.Root.Children.Count)
                            currentNode = _interview.Root.Children[iCurrentNode];
                    }
                    else // GetNext went past the end of the top-level children
                        currentNode = null; // We're done
                }
            }

            return currentNode;
        }

        private InterviewNode GetNextNodeInTreeOrder(InterviewNode origNode)
        {
            InterviewNode currentNode;
            // -1 means the sibling index has not been looked up yet; after a step into the
            // children it tracks the position directly so IndexOf is not repeated.
            int iCurrentNode = -1;

            currentNode = origNode;

            // Keep looking at nodes until we find the next one that we can really navigate to
            do
            {
                // Step 2: Determine if it has children (accounting for the new hidden iterations)
                if (currentNode.HasVisibleChildren)
                {
                    // Step 3: If there are children, go there.
                    currentNode = currentNode.Children[0];
                    iCurrentNode = 0;
                }
                else // No visible children
                {
                    // See if there is a sibling
                    if (iCurrentNode == -1)
                    {
                        iCurrentNode = currentNode.Parent.Children.IndexOf(currentNode) + 1;
                    }
                    else
                    {
                        iCurrentNode++;
                    }

                    // The lower bound also catches IndexOf returning -1, which yields 0 after the
                    // +1.
                    if ((iCurrentNode >= 0) && (iCurrentNode < currentNode.Parent.Children.Count))
                    {
                        // Go there
                        currentNode = currentNode.Parent.Children[iCurrentNode];
                    }
                    else
                    {
                        // If the currentNode is the hidden edit node (which is atypical since its parent is a spreadsheet and it's parent is a repeat),
                        // then move to the spreadsheet parent
                        if (currentNode.Type == InterviewNodeType.Iteration && ((RepeatNode)currentNode.Parent).EditRowMode)
                        {
                            if (currentNode.Parent.AvailableForNavigation)
                            {
                                currentNode = currentNode.Parent as InterviewNode;
                                continue;
                            }
                            else
                            {
                                currentNode = currentNode.Parent.Parent as InterviewNode;
                                continue;
                            }
                        }

                        // Keep look at next parent
                        while (currentNode.Parent.Type != InterviewNodeType.Root)
                        {
                            currentNode = currentNode.Parent as InterviewNode;
                            iCurrentNode = currentNode.Parent.Children.IndexOf(currentNode) + 1;
                            if (iCurrentNode < currentNode.Parent.Children.Count)
                            {
                                InterviewNode child = currentNode.Parent.Children[iCurrentNode];
                                if (child.Type != InterviewNodeType.Iteration || !child.IsHiddenNew)
                                {
                                    // Handle this node...
                                    currentNode = child;
                                    break;
                                }
                            }
                        }
                        // Reaching the root with no later sibling ends the walk with null.
                        if (iCurrentNode >= currentNode.Parent.Children.Count)
                            currentNode = null;
                    }
                }
            } while (currentNode != null && !currentNode.AvailableForNavigation); // Repeat until there's no current node (we're done) or until we're on an actual dialog.

            return currentNode;
        }

        public InterviewNode GetPreviousNode(InterviewNode node, bool followOutline)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node");
            }

            if (followOutline)
                return GetPreviousNodeInTreeOrder(node);
            else
                return GetPreviousNodeInTraditionalOrder(node);
        }

        private InterviewNode GetPreviousNodeInTraditionalOrder(InterviewNode origNode)
        {
            InterviewNode currentNode;
            int iCurrentNode;
            bool bLookAtRootKids = false;

            currentNode = origNode;

            if (currentNode.Type == InterviewNodeType.Iteration)
            {
                // The previous iteration is taken without an availability check, unlike the
                // forward traditional walk.
                iCurrentNode = currentNode.Parent.Children.IndexOf(currentNode) - 1;
                if (iCurrentNode >= 0)
                {
                    currentNode = currentNode.Parent.Children[iCurrentNode];
                }
                else
                {
                    // If the currentNode is the hidden edit node, must use the parent of the spreadsheet instead of the spreadsheet as currentNode.
                    // Then, we can assert that we will go to its parent if the spreadsheet is not available for navigation
                    // (since there will definitely be an iteration now), or if the spreadsheet is the root (with no children). 
                    if (((IterationNode)currentNode).IsSpreadsheetRowInEditMode)
                    {
                        if (currentNode.Parent.AvailableForNavigation)
                            currentNode = currentNode.Parent as InterviewNode;
                        else
                            currentNode = currentNode.Parent.Parent as InterviewNode;
                    }
                    else
                    {
                        // Go up one level and examine the parent.
                        while (currentNode.Parent.Type != InterviewNodeType.Root)
                        {
                            currentNode = currentNode.Parent as InterviewNode;
                            // Climbing out of a spreadsheet that is not a root child moves on to
                            // the spreadsheet's parent.
                            if (currentNode.Type == InterviewNodeType.Repeat && ((RepeatNode)currentNode).Dialog.RepeatType == RepeatType.Spreadsheet && currentNode.Parent.Type != InterviewNodeType.Root)
                            {
                                currentNode = currentNode.Parent as InterviewNode; // a spreadsheet is left through its parent
                                break;
                            }
                        }

                        // A spreadsheet is left through the root's list, as in the forward walk.
                        if (currentNode.Type == InterviewNodeType.Repeat && ((RepeatNode)currentNode).Dialog.RepeatType == RepeatType.Spreadsheet)
                            bLookAtRootKids = true;
                    }
                }
            }
            else // currentNode is a dialog, not an iteration
            {
                if (currentNode.Parent.Type != InterviewNodeType.Root)
                    currentNode = currentNode.Parent as InterviewNode; // Go to the parent and examine it
                else
                    bLookAtRootKids = true;
            }

            if (currentNode != null) // Should never be null at this point, but just in case
            {
                if (bLookAtRootKids) // We're not in an iteration, so we must find our current position in the root
                {
                    iCurrentNode = currentNode.Parent.Children.IndexOf(currentNode) - 1;
                    if (iCurrentNode >= 0)
                    {
                        // Skips root children not in the outline; if all earlier ones are hidden,
                        // index 0 is returned anyway.
                        currentNode = _interview.Root.Children[iCurrentNode];
                        while (!currentNode.ShowInOutline && --iCurrentNode >= 0)
                            currentNode = _interview.Root.Children[iCurrentNode];
                        // We want the last child of the repeat, not the repeat itself
                        if (currentNode.Type == InterviewNodeType.Repeat)
                        {
                            // Lands on the repeat's last real iteration, stepping back over one
                            // trailing hidden new row.
                            iCurrentNode = currentNode.Children.Count - 1;
                            if (iCurrentNode > 0 && currentNode.Children[iCurrentNode].IsHiddenNew)
                                iCurrentNode--;
                            currentNode = currentNode.Children[iCurrentNode];
                        }
                    }
                    else // GetPrevious went past the beginning of the top-level children (?)
                        currentNode = null; // We're done
                }
            }

            return currentNode;
        }

        private InterviewNode GetPreviousNodeInTreeOrder(InterviewNode origNode)
        {
            InterviewNode currentNode;
            int iCurrentNode = -1;

            currentNode = origNode;

            // Keep looking at nodes until we find the next one that we can really navigate to
            do
            {
                // Step 2: Determine if it has a previous sibling.
                if (iCurrentNode == -1)
                {
                    // The first pass looks up the real sibling index; later passes step back from
                    // the known position.
                    iCurrentNode = currentNode.Parent.Children.IndexOf(currentNode) - 1;
                }
                else
                {
                    iCurrentNode--;
                }

                if (iCurrentNode >= 0)
                {
                    // Get the prev sib
                    currentNode = currentNode.Parent.Children[iCurrentNode];

                    // Check if the prevSib has any children, and if so, find the deepest place.  Also, skip repeats already asked dups
                    while (currentNode.HasVisibleChildren)
                    {
                        iCurrentNode = currentNode.Children.Count - 1;
                        // We know our sibling node has a child, so there has to be at least one in the list, or the Count would be -1
                        // we can't have a repeat as the last dup is always a repeatnode, and unless this is a spreadsheet, we're doing the trick
                        // of asking same to indicate a new (blank) position is alreayd in the repeat list.  So, we don't want to match it
                        // when we're navigating.  It's not visually displayed, but is handled otherwise.
                        if (currentNode.Children[iCurrentNode].Type == InterviewNodeType.Iteration)
                        {
                            // Hidden new trailing iterations are skipped, but index 0 is always
                            // kept.
                            while (iCurrentNode > 0 && currentNode.Children[iCurrentNode].IsHiddenNew)
                                iCurrentNode--;
                        }

                        currentNode = currentNode.Children[iCurrentNode];
                        // continue to check this node's child (at the new current position)
                    }
                }
                else if (currentNode.Parent.Type != InterviewNodeType.Root) // We're at the beginning of this node's kids, go up
                {
                    // If the currentNode is the hidden edit node, must use the parent of the spreadsheet instead of the spreadsheet as currentNode.
                    // Then, we can assert that we will go to its parent if the spreadsheet is not available for navigation
                    // (since there will definitely be an iteration now), or if the spreadsheet is the root (with no children). 
                    if (currentNode.Type == InterviewNodeType.Iteration && ((IterationNode)currentNode).IsSpreadsheetRowInEditMode)
                    {
                        if (currentNode.Parent.AvailableForNavigation)
                            currentNode = currentNode.Parent as InterviewNode;
                        else
                            currentNode = currentNode.Parent.Parent as InterviewNode;
                    }
                    else
                        currentNode = currentNode.Parent as InterviewNode;

                    // Go to the parent and examine it
                    iCurrentNode = currentNode.Parent.Children.IndexOf(currentNode);
                }
                else
                {
                    // We're done, there are no more children we can check
                    currentNode = null;
                }
            } while (currentNode != null && !currentNode.AvailableForNavigation); // Repeat until there's no current node (we're done) or until we're on an actual dialog.

            return currentNode;
        }
    }
}
