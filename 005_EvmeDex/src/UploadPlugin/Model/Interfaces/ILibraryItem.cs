/*
 * Contract for one upload entry, as LibraryItem implements it: read-only file and metadata
 * properties, flags read from the component file, and errors gathered through IDataErrorInfo's
 * Error. PrepareUpload builds the package and fills RequiredFiles and TemplateId, which
 * AnyDependentFilesAreLocked and the collection's duplicate-id check then read.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace EvmeDex.UploadPlugin.Model.Interfaces
{
    public interface ILibraryItem : IDataErrorInfo
    {
		ReadOnlyCollection<string> RequiredFiles { get; }
		string PackageFileName { get; }
		string PackageManifestXmlFileName { get; }
		string Description { get; }
		string Title { get; }
		string FileName { get; }
		string HDLibraryPath { get; }
        string TemplateId { get; }

        /// <summary>
        /// Filled by the collection's CheckForDuplicateTemplateIds, not by the item itself.
        /// </summary>
        List<ILibraryItem> OtherItemsWithSameTemplateId { get; }

		bool ServerIsEnabled { get; set; }

        bool UseInterviewComputation { get; set; }

        bool VersionIncompatible { get; set; }

        string VersionIncompatibleMessage { get; set; }

		string CommandLineSwitches { get; }

		UploadItemType UploadItemType { get; }

		void ClearErrors();
		void AddErrorString(string errorString);
        
		bool AnyDependentFilesAreLocked();

		bool PrepareUpload(IProgressContext progressContext, double fromValue, double toValue);

		// Dispose functionality to take care of Managed and Unmanaged Resources
		void Dispose();
    }
}
