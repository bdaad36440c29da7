/*
 * Callback types for scripts: evaluators that take IValue arguments, and parameterless ones that
 * return a sum, text or true/false value.
 */
namespace EvmeDex.Server.Engine
{
    public delegate T ComputationScriptEvaluatorDelegate<T>(params IValue[] vals);

    public delegate NumberValue ComputationSumDelegate();

    public delegate void DialogScriptEvaluatorDelegate(params IValue[] vals);

    public delegate string TextEvaluatorDelegate();

    public delegate TrueFalseValue TrueFalseDelegate();
}
