/*
 * Kinds of upload entry; only Template entries get a package built.
 */
namespace EvmeDex.UploadPlugin.Model.Interfaces
{
	public enum UploadItemType
	{
		Template = 0,
		Url,
		RawFile,
		Library
	}
}
