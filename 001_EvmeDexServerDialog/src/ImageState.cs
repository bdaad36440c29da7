/*
 * Two image states; Enabled comes first, so it is the default value, zero.
 */
namespace EvmeDex.Server.Dialog
{
	public enum ImageState
	{
		Enabled,
		Disabled
	}
}
