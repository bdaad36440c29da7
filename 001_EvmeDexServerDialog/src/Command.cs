/*
 * Internal commands for erasing answers, editing iterations and selecting from an answer source.
 */
namespace EvmeDex.Server.Dialog
{
	internal enum Command
	{
		EraseAnswers,
		AddIteration,
		EditIteration,
		InsertIteration,
		DeleteIteration,
		MoveIterationUp,
		MoveIterationDown,
		SelectFromAnswerSource
	}
}
