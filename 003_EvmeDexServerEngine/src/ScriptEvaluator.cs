/*
 * Base for evaluators that take any number of values and return an object.
 */
using System;

namespace EvmeDex.Server.Engine
{
	public abstract class ScriptEvaluator
	{
		public abstract Object EvaluateScript(params IValue[] vals);
	}
}
