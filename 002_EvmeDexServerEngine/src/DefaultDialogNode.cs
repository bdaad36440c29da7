/*
 * Wraps a single variable in a one-item dialog node whose parent is the interview root. An
 * equivalent existing node is reused instead of creating a new one. CreateOrLocate searches the
 * root's children by variable name, node type, current build parent and current template, and
 * builds a new node only when none matches. Either way it calls InitUpdate before returning. The
 * node's answered status, title and serialized form all come from that one variable.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace EvmeDex.Server.Engine
{
    public class DefaultDialogNode : InterviewNode
    {
        #region Constants and fields

        internal static readonly InterviewNodeList _emptyChildren = new InterviewNodeList(null, 0);
        private static readonly VariablePlacement[] _placementInfo = new VariablePlacement[1];

        #endregion


        #region Constructors

        internal static DefaultDialogNode CreateOrLocate(Interview interview, Variable variable, out bool newNodeCreated)
        {
            if (interview == null)
            {
                throw new ArgumentNullException("interview");
            }

            if (variable == null)
            {
                throw new ArgumentNullException("variable");
            }

            // At root level the parent passed to the search is null, so the search looks for nodes
            // created outside any other build node.
            InterviewNode parent = (interview.CurrentBuildNode != interview.Root) ? interview.CurrentBuildNode as InterviewNode : null;

            DefaultDialogNode node = interview.Root.Children.FindExisting(variable.Name, InterviewNodeType.DefaultDialog, parent, interview.CurrentTemplate) as DefaultDialogNode;
            if (node == null)
            {
                node = new DefaultDialogNode(interview, variable);
                newNodeCreated = true;
            }
            else
            {
                newNodeCreated = false;
            }

            node.InitUpdate();
            return node;
        }


        /// <summary>
        /// The synthesized Dialog holds only this variable in its item list. The node is attached
        /// to interview.Root whatever the current build node is.
        /// </summary>
        private DefaultDialogNode(Interview interview, Variable variable)
            : base(interview, InterviewNodeType.DefaultDialog, interview.Root, new Dialog(variable.Name, null, null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, false, true, AutoInterviewAction.Ignore, "", "", ' ', 0, MergeAlignment.Left, new DialogItemList(new List<IDialogItem>(new IDialogItem[] { variable })), null, RepeatType.None, false, false, true, null, null, 10, TrueFalseGroupType.None, false, PromptPosition.Left, false, 12, true, false, false, false, _placementInfo, null, null), null)
        {
            // The single item node sits at index 0, which is where Variable and SerializeElements
            // read it.
            _itemNodes = new DialogItemNodeList(1);
            _itemNodes.Add(variable.Name, this, 0);

            _interview.RegisterNode(this);
            InitializeId();
        }
        #endregion


        #region Public and protected properties and methods

        public override Variable Variable
        {
            get { return _dialog.VariableList[0] as Variable; }
        }


        /// <summary>
        /// Required is always false here, so WarnIfUnanswered alone decides whether the variable
        /// counts. An unanswered variable that does not warn records nothing, and Status then reads
        /// Answered.
        /// </summary>
        protected override void DoAnsweredStatusTabulation()
        {
            _answeredStatus.Reset();
            if (this.VariableHasAnswer(this.Variable))
            {
                _answeredStatus.IncAnswered(this.Variable.WarnIfUnanswered, false, false);
            }
            else
            {
                _answeredStatus.IncUnanswered(this.Variable.WarnIfUnanswered, false);
            }
        }


        protected override string EvaluateTitle()
        {
            // The title falls back in order: the variable's own title, then its trimmed prompt
            // text, then its name when the prompt is the literal "NONE".
            string title = this.Variable.EvaluateTitle();
            if (String.IsNullOrEmpty(title))
            {
                // Default to the question text
                title = InterviewNode.TrimForUseAsTitle(this.Variable.EvaluatePrompt());

                if (String.CompareOrdinal(title, "NONE") == 0)
                {
                    // Question text has been unchecked... nothing left but to give 'er our name.
                    title = this.Variable.Name;
                }
            }

            return title;
        }


        protected override void SerializeElements(XmlWriter writer)
        {
            _itemNodes[0].Serialize(writer);
            base.SerializeElements(writer);     // Not really necessary, as we don't have children, but...
        }
        #endregion
    }
}
