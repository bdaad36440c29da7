/*
 * Adapts a ComputationScriptEvaluatorDelegate<T> to the ScriptEvaluator base: EvaluateScript
 * passes the value array to the delegate and returns its result unchanged.
 */
using System;

namespace EvmeDex.Server.Engine
{
	public class ComputationScriptEvaluator<T> : ScriptEvaluator
	{
		private ComputationScriptEvaluatorDelegate<T> _computationScriptEvaluatorDelegate;

		public ComputationScriptEvaluator(ComputationScriptEvaluatorDelegate<T> computationScriptEvaluatorDelegate)
		{
			_computationScriptEvaluatorDelegate = computationScriptEvaluatorDelegate;
		}

		public override Object EvaluateScript(params IValue[] vals)
		{
			return _computationScriptEvaluatorDelegate(vals);
		}
	}
}
