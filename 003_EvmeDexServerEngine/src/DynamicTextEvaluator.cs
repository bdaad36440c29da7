/*
 * Produces text by calling the stored delegate on every EvaluateText call, so results can differ
 * between calls.
 */
namespace EvmeDex.Server.Engine
{
	public class DynamicTextEvaluator : TextEvaluator
	{
		private TextEvaluatorDelegate _textEvaluatorDelegate;

		public DynamicTextEvaluator(TextEvaluatorDelegate textEvaluatorDelegate)
		{
			_textEvaluatorDelegate = textEvaluatorDelegate;
		}

		public override string EvaluateText()
		{
			return _textEvaluatorDelegate();
		}
	}
}
