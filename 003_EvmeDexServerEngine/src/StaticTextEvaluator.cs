/*
 * Returns the same text given at construction on every EvaluateText call.
 */
namespace EvmeDex.Server.Engine
{
	public class StaticTextEvaluator : TextEvaluator
	{
		private string _text;

		public StaticTextEvaluator(string text)
		{
			_text = text;

		}
		public override string EvaluateText()
		{
			return _text;
		}
	}
}
