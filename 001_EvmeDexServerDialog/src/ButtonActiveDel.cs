/*
 * Declares callbacks for reporting whether a button, identified by id, is active.
 */
namespace EvmeDex.Server.Dialog
{
	public delegate void ButtonActiveDel(string id, ButtonIsActiveDel isActiveDel);

	public delegate bool ButtonClickEnabledDel();
}
