/*
 * Callback that takes a single string id and returns nothing.
 */
namespace EvmeDex.Server.Dialog
{
	public delegate void ButtonClickedDel(string id);
}
