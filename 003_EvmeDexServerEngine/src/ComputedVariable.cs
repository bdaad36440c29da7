/*
 * Models a variable whose result comes from a script instead of a typed answer. All shared
 * settings go up to the Variable base, and this class keeps only a script evaluator and an
 * optional sum delegate. Callers get the result through EvaluateScript and a repeat total through
 * GetRepeatSum. ValueType throws, so code that walks variables by value type has to check Type
 * first.
 */
using System;

namespace EvmeDex.Server.Engine
{
	public class ComputedVariable : Variable
	{

		#region Private fields

		private ScriptEvaluator _scriptEvaluator;
		private ComputationSumDelegate _computationSumDelegate;

		#endregion

		public ComputedVariable(string name, TextEvaluator titleEvaluator, Dialog parent, TextEvaluator promptEvaluator, Resource resource, FieldWidth fieldWidth, int fieldWidthValue, ColumnWidth columnWidth, int columnWidthValue, bool askAutomatically, bool saveAnswer, bool warnIfUnanswered, AutoInterviewAction autoInterviewAction, string defFormat, string defUnansText, char defFillChar, int defFieldWidth, MergeAlignment defAlignment, ScriptEvaluator scriptEvaluator, ComputationSumDelegate computationSumDelegate)
			: base(name, titleEvaluator, parent, promptEvaluator, resource, fieldWidth, fieldWidthValue, columnWidth, columnWidthValue, askAutomatically, saveAnswer, warnIfUnanswered, autoInterviewAction, defFormat, defUnansText, defFillChar, defFieldWidth, defAlignment)
		{

			_scriptEvaluator = scriptEvaluator;
			_computationSumDelegate = computationSumDelegate;
		}

		#region Public Properties

		public override DialogItemType Type
		{
			get { return DialogItemType.ComputedVariable; }
		}

		public override EvmeDex.Server.Engine.ValueType ValueType
		{
			get { throw new NotImplementedException("Attempted to get ValueType of computation variable."); }
		}

		#endregion

		#region Public Methods

		public object EvaluateScript()
		{
			// The script always runs with an empty IValue array, so it receives no arguments.
			return _scriptEvaluator.EvaluateScript(new IValue[0]);
		}

		public NumberValue GetRepeatSum()
		{
			// Without a delegate the sum is NumberValue.Unanswered, not zero.
			if (_computationSumDelegate == null)
				return NumberValue.Unanswered;
			else
				return _computationSumDelegate();
		}

		#endregion
	}

}
