/*
 * Represents one iteration of a repeat as a dialog node whose parent is always a RepeatNode.
 * CreateOrLocate reuses the repeat's next not-yet-updated child when there is one, and builds a
 * new node otherwise; either way it calls InitUpdate before returning. Each iteration keeps a
 * small bit field recording whether it is new and whether it is hidden, and changing either one
 * asks the node or its parent to refresh. The remaining members decide captions, outline placement
 * and the add/delete buttons, with separate rules for single-page interviews and spreadsheet rows.
 */
using System;
using System.Windows;

namespace EvmeDex.Server.Engine
{
	public class IterationNode : DialogNode
	{
        [Flags]
        private enum IterationFlags { None = 0, NewIteration = 1, Hidden = 2 }

#region Fields
		/// <summary>
		/// Bit set of IterationFlags; read and written only through GetFlag and SetFlag.
		/// </summary>
		private IterationFlags _flags;
		private int _iterationId = -1;
		/// <summary>
		/// Filled by EvaluateTitle and read by AddButtonText.
		/// </summary>
		private string _addButtonCaption;
#endregion
#region Creation and Destruction

		/// <summary>
		/// Attempts to locate an existing IterationNode based on the current calculation position. A new node object
		/// is created if no suitable node is found.
		/// </summary>
		/// <returns>The existing or new IterationNode object.</returns>
		internal static IterationNode CreateOrLocate(Interview interview, RepeatNode parent, bool newIteration, out bool newNodeCreated)
		{
			if (interview == null)
				throw new ArgumentNullException("interview");
			if (parent == null)
				throw new ArgumentNullException("parent");

			IterationNode result = null;
			// Children past UpdatedCount are left over from an earlier pass and can be reused in
			// order; for example, with Count 3 and UpdatedCount 1, the child at position 1 is
			// taken.
			if (parent.Children.Count > parent.Children.UpdatedCount) {
				result = parent.Children[parent.Children.UpdatedCount] as IterationNode;
				// A reused node may now stand at different repeat indices, so they are reset to
				// the current calculation position.
				result.SetIndex(interview.GetCurrentIndices());

                // The caption depends on New (see GetCaption), so a change in that state marks the
                // title, outline title and answered status for refresh; the child rows of a
                // spreadsheet row need their titles refreshed too.
                if (result.New != newIteration) {
					result.SetUpdateFlags(DialogUpdateFlags.Title | DialogUpdateFlags.NodeTitle | DialogUpdateFlags.NodeAnsStatus);
					if (result.IsSpreadsheetRowInSpreadsheet && result._children.Count > 0) {
						foreach (InterviewNode node in result._children)
							node.SetUpdateFlags(DialogUpdateFlags.Title | DialogUpdateFlags.NodeTitle);
					}
                    result.SetFlag(IterationFlags.NewIteration, newIteration);
                }

				newNodeCreated = false;
			}
			else {
                result = new IterationNode(interview, parent, newIteration);
				newNodeCreated = true;
			}
            result.InitUpdate();
            return result;
		}

		/// <summary>
		/// Constructor for a new iteration node as a child of a repeat node.
		/// </summary>
		internal IterationNode(Interview interview, RepeatNode parent, bool newIteration)
			: base(interview, parent)
		{
			// The id comes from the parent repeat when the node is built and is not changed by
			// reuse in CreateOrLocate.
			_iterationId = parent.NextIterationId;
            _flags = IterationFlags.None;
            SetFlag(IterationFlags.NewIteration, newIteration);
			InitializeId();
		}
#endregion
#region Operations

		public void EndRowEdit()
		{
			((RepeatNode)_parent).SetEditRow(-1);
		}

		/// <summary>
		/// The add-button caption is evaluated together with the title, so AddButtonText stays in
		/// step with each title refresh.
		/// </summary>
		protected override string EvaluateTitle()
		{
			_addButtonCaption = Dialog.EvaluateAddIterationButtonText();
			return base.EvaluateTitle();
		}

		/// <summary>
		/// A new iteration gets the localized "ui_new" text and ": " as its prefix, and any other
		/// iteration gets the prefix built from its indices. An empty title falls back to the
		/// dialog name without dot-code processing, and in that case outlineFontFlags stays None.
		/// </summary>
		protected override string GetCaption(FormattingContext context, DotCode.ProcessorDelegate processDotCodes, out InterviewNodeOutlineFontFlags outlineFontFlags)
		{
			outlineFontFlags = InterviewNodeOutlineFontFlags.None;
            if (New)
                return Locale.GetStr("ui_new") + ": " + (_title == string.Empty ? _dialog.Name : processDotCodes(FixAmpersands(_title, false), context, out outlineFontFlags));
            else
                return RepeatIndices.ToPrefixString(_indices) + (_title == string.Empty ? _dialog.Name : processDotCodes(FixAmpersands(_title, false), context, out outlineFontFlags));
		}
#endregion
#region Accessors
		/// <summary>
		/// An iteration that is a spreadsheet row skips its repeat node in the outline and sits
		/// directly under the repeat's parent.
		/// </summary>
		public override InterviewNode OutlineParent
		{
			get
			{
				RepeatNode repeatNode = _parent as RepeatNode;
				if (repeatNode.IsSpreadsheetRow)
					return _parent.Parent as InterviewNode;
				else
					return base.OutlineParent;
			}
		}

		public int IterationId { get { return _iterationId; } }

        private bool GetFlag(IterationFlags bit)
        {
            return (_flags & bit) != IterationFlags.None;
        }

        private void SetFlag(IterationFlags bit, bool value)
        {
            if (value)
                _flags |= bit;
            else
                _flags = _flags & ~bit;
        }

		public override bool New
		{
			get { return GetFlag(IterationFlags.NewIteration); }
		}

		/// <summary>
		/// Only iterations after the first (IterationNumber greater than 0) can be hidden-new, and
		/// only while neither they nor any of their descendants is the current outline node.
		/// </summary>
		public override bool IsHiddenNew
		{
			get
			{
				if (New && IterationNumber > 0) {
					InterviewNode currentOutline = _interview.CurrentOutlineNode;
					if (!ReferenceEquals(currentOutline, this) && !this.ContainsDescendant(currentOutline))
						return true;
				}
				return false;
			}
		}

		public override bool UserExtendible
		{
			get
			{
				return _parent.UserExtendible;
			}
		}
#endregion

		public string AddButtonText
		{
			get {
				if (String.IsNullOrEmpty(_addButtonCaption))
					return Locale.GetStr("ui_addbtn");
				return _addButtonCaption; }
		}

		public bool DisplayAddButton
		{
			get
			{
				return !IsSpreadsheetRowInSpreadsheet;
			}
		}

		/// <summary>
		/// Outside single-page mode the button is always shown. In single-page mode it shows on the
		/// last iteration, or on the second-to-last when the last one is a hidden new iteration;
		/// for example, with 3 iterations and the third hidden-new, the second shows the button.
		/// </summary>
		public Visibility AddButtonVisibility
		{
			get
			{
                if (!_interview.IsSinglePage)
                    return Visibility.Visible;
				int iterationCount = _parent.Children.Count;
				if (!ReferenceEquals(this, _parent.Children[iterationCount - 1])) {
					if (iterationCount <= 1 || !(_parent.Children[iterationCount - 1] is IterationNode) || !(_parent.Children[iterationCount - 1] as IterationNode).IsHiddenNew || !ReferenceEquals(this, _parent.Children[iterationCount - 2]))
						return Visibility.Collapsed;
				}
				return Visibility.Visible;
			}
		}

		/// <summary>
		/// Adding needs a new iteration at the end of the repeat and parent extensibility, and it
		/// stops at the repeat limit; for example, with Limit 5, the iteration at index 4 is
		/// disabled, while a Limit of 0 imposes no cap.
		/// </summary>
		public bool AddButtonIsEnabled
		{
			get
			{
				if (!_parent.Children[_parent.Children.Count - 1].New)
					return false;
				if ((_parent as RepeatNode).Limit > 0 && this.IterationNumber == (_parent as RepeatNode).Limit - 1)
					return false;
				if (!this.UserExtendible)
					return false;
				return true;
			}
		}

		/// <summary>
		/// Deletion is blocked when the repeat is not user-extendible or when any variable is
		/// protected.
		/// </summary>
		public bool DeleteIsEnabled
		{
			get
			{
				if (!this.UserExtendible)
					return false;
				if (IsAnyVariableProtected())
					return false;
				return true;
			}
		}

		public int IterationNumber { get { return RepeatIndices.GetTopIndex(_indices); } }

		/// <summary>
		/// The parent's child count is marked for update only on a real change, because a hidden
		/// iteration drops out of ShowInOutline.
		/// </summary>
		public bool IterationHidden
		{
			get { return GetFlag(IterationFlags.Hidden); }
			set
			{
				if (IterationHidden != value) {
                    SetFlag(IterationFlags.Hidden, value);
					Parent.SetUpdateFlags(DialogUpdateFlags.NodeChildCount);
				}
			}
		}

		public override bool ShowInOutline
		{
            get {
                if (this.IsSpreadsheetRow)
                    return false;
                if (IsHiddenNew)
                    return false;
                return base.ShowInOutline && !IterationHidden;
            }
		}

        /// <summary>
        /// While a spreadsheet repeat has a row in edit, existing (non-new) rows stay reachable for
        /// navigation no matter what the base rule says.
        /// </summary>
        public override bool AvailableForNavigation
        {
            get
            {
                RepeatNode repeatNode = Parent as RepeatNode;
                if (repeatNode.IsSpreadsheet && repeatNode.EditingRow != null && !New)
                    return true;
                return base.AvailableForNavigation;
            }
        }

		/// <summary>
		/// The item node that stands for this repeat's dialog is on the repeat's parent when the
		/// repeat is shown on its parent, and on the repeat itself otherwise; outside spreadsheet
		/// rows the result is null.
		/// </summary>
		public DialogItemNode SpreadsheetItemNode
		{
			get
			{
				if (IsSpreadsheetRowInSpreadsheet) {
					RepeatNode repeatNode = _parent as RepeatNode;
					if (repeatNode.IsOnParent) {
						return (repeatNode.Parent as InterviewNode).ItemNodes[Dialog.Name];
					}
					else {
						return repeatNode.ItemNodes[Dialog.Name];
					}
				} else {
					return null;
				}
			}
		}

		/// <summary>
		/// A spreadsheet row being edited leaves single-page layout; otherwise the parent decides.
		/// </summary>
		public override bool OnSinglePage
		{
			get
			{
                if (IsSpreadsheetRowInEditMode)
                    return false;
                else
					return _parent.OnSinglePage;
			}
		}
		#region XML
		/// <summary>
		/// The New attribute is written only when it is true, so a missing attribute means false.
		/// </summary>
		protected override void SerializeAttributes(System.Xml.XmlWriter writer)
		{
			base.SerializeAttributes(writer);
			if (New)
				writer.WriteAttributeString("New", System.Xml.XmlConvert.ToString(New));
		}
		#endregion
	}
}
