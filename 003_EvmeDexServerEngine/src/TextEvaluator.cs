/*
 * Base for objects that produce a string on demand through EvaluateText.
 */
namespace EvmeDex.Server.Engine
{
	public abstract class TextEvaluator
	{
		public abstract string EvaluateText();
	}
}
