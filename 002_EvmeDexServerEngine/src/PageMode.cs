/*
 * Chooses between normal paged display and a single-page mode.
 */
namespace EvmeDex.Server.Engine
{
	public enum PageMode
	{
		NormalPaged,
		SinglePage,
	}
}
