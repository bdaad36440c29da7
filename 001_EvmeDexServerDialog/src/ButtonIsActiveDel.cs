/*
 * Two bool callbacks: one only receives the value, the other maps it to a new bool.
 */
namespace EvmeDex.Server.Dialog
{
	public delegate void ButtonIsActiveDel(bool isActive);

	public delegate bool ButtonIsActiveTransformDel(bool isActive);
}
