/*
 * Says whether text may have any length or must fit on one line.
 */
namespace EvmeDex.Server.Engine
{
	public enum TextLayoutConstraint
	{
		AnyLength,
		NeedSingleLine
	}
}
