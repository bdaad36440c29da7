/*
 * Ordered set of upload entries sharing one temporary package folder; PrepareUpload walks the
 * items in order, splits the progress range among them and records template ids that repeat across
 * items.
 */
using System.Collections.ObjectModel;

namespace EvmeDex.UploadPlugin.Model.Interfaces
{
	public interface ILibraryItemCollection
    {
		ReadOnlyCollection<ILibraryItem> Items { get; }

		string UploadUrl { get; set;}
		string UploadSiteName { get; set;}

		void AddLibraryItem(ILibraryItem item);
		void Clear();

		bool PrepareUpload(IProgressContext progressContext, double fromValue, double toValue);

		bool AnyDependentFilesAreLocked();

		string TemporaryPackagePath { get; set;}

		void ILibraryItemCollection_Dispose();
		void CheckForDuplicateTemplateIds(ILibraryItem item, bool updateOtherItems);
	}
}
