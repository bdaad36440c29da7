/*
 * Three navigation bar cells, from Left (zero) to Right (two).
 */
namespace EvmeDex.Server.Dialog
{
	public enum HDNavBarCell
	{
		Left = 0,
		Middle,
		Right
	}
}
