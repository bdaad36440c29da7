/*
 * Callback surface through which an upload step reports progress and polls for cancellation.
 */
namespace EvmeDex.UploadPlugin.Model.Interfaces
{
	public interface IProgressContext
	{
		void UpdateProgress(double progress);
		void UpdateStatus(int templateIndex);
		void Finish();

		bool Canceled { get; }
	}
}
