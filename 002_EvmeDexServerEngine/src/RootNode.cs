/*
 * Forms the top of the interview node tree, a root with no parent whose answered status is the sum
 * of all its children's statuses; it always counts as on a single page, and it makes
 * DirtySinglePage public.
 */
namespace EvmeDex.Server.Engine
{
    public class RootNode : BaseInterviewNode
    {
        public RootNode(Interview interview) : base(interview, InterviewNodeType.Root, null)
        {
            InitializeId();
        }

        protected override void DoAnsweredStatusTabulation()
        {
            _answeredStatus.Reset();
            foreach (InterviewNode node in _children)
                AnsweredStatusTabulator.Aggregate(ref _answeredStatus, node.AnsStatus);
        }

        public override bool OnSinglePage
        {
            get { return true; }
        }

        public new void DirtySinglePage()
        {
            base.DirtySinglePage();
        }
    }
}
