using System;

namespace EvmeDex.Server.Engine
{
	public class DialogScriptEvaluator : ScriptEvaluator
	{
		private DialogScriptEvaluatorDelegate _dialogScriptEvaluatorDelegate;


		public DialogScriptEvaluator(DialogScriptEvaluatorDelegate dialogScriptEvaluatorDelegate)
		{
			_dialogScriptEvaluatorDelegate = dialogScriptEvaluatorDelegate;
		}

		/// <summary>
		/// A null delegate is skipped, so an evaluator built without a script does nothing and
		/// still returns null.
		/// </summary>
		public override Object EvaluateScript(params IValue[] vals)
		{
			// This returns null because all dialog scripts are void functions. They don't return anything.
			if (null != _dialogScriptEvaluatorDelegate)
				_dialogScriptEvaluatorDelegate(vals);
			return null;
		}
	}
}
