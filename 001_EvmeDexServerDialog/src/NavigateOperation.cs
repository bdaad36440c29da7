/*
 * Seven navigation operations, numbered from First at zero to Finish at six.
 */
namespace EvmeDex.Server.Dialog
{
	public enum NavigateOperation
	{
		First = 0,
		PreviousUnanswered,
		Previous,
		Next,
		NextUnanswered,
		Last,
		Finish
	}
}
