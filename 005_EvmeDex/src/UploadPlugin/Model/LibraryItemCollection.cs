/*
 * Holds the upload entries, owns the shared temporary folder their packages live in, and prepares
 * them as a batch. The constructor creates a uniquely named folder in the system temp directory,
 * and each LibraryItem then makes its own subfolder inside it. PrepareUpload walks the items in
 * order, packaging templates and registering template ids so items that share one can see each
 * other. Dispose disposes every item and then deletes the folder tree, after which the item list
 * is null.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using EvmeDex.UploadPlugin.Model.Interfaces;

namespace EvmeDex.UploadPlugin.Model
{
    [Serializable()]
	public class LibraryItemCollection : ILibraryItemCollection, IDisposable
	{
		private List<ILibraryItem>_libraryItems = new List<ILibraryItem>();

		public LibraryItemCollection()
		{
			// Items is a live read-only view, so later adds and Clear show through it.
			Items = new ReadOnlyCollection<ILibraryItem>(_libraryItems);

			//there are 2 temporary things running around, they can collide, so:
			//the way it works is we add our mark to it so that we know it came from us
			string appTempTag = "temphd_";

			// Example: temp path C:\Temp\ plus the random name abcd1234.xyz gives
			// C:\Temp\abcd1234.xyz, which becomes C:\Temp\temphd_abcd1234.xyz once the tag is
			// inserted after the last separator.
			TemporaryPackagePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

			int index = TemporaryPackagePath.LastIndexOf(Path.DirectorySeparatorChar);

			string tempStr = TemporaryPackagePath.Substring(0,index+1);
			TemporaryPackagePath = tempStr + appTempTag + TemporaryPackagePath.Substring(index+1);
			Directory.CreateDirectory(TemporaryPackagePath);
		}

		public ReadOnlyCollection<ILibraryItem> Items { get; private set; }

		public string UploadUrl { get; set; }

		private string _uploadSiteName = string.Empty;
		public string UploadSiteName
		{
			get 
			{
				return _uploadSiteName;
			}
			set 
			{ 
				_uploadSiteName = value;
			}
		}

		public string TemporaryPackagePath { get; set; }

		public void Clear()
		{
			_libraryItems.Clear();
		}

		public void AddLibraryItem(ILibraryItem item)
		{
			// Adding the same instance twice is ignored; LibraryItem doesn't override Equals, so
			// this is a reference match for it.
			if (!_libraryItems.Contains(item))
			{
				_libraryItems.Add(item);
			}
		}

		public bool PrepareUpload(IProgressContext progressContext, double fromValue, double toValue)
		{
			if (_libraryItems == null)
			{
				return false;
			}

			bool retVal = true;

			// Each item gets an equal slice: from 0 to 100 with 4 items gives 25 each. A failed
			// item doesn't advance currentValue, so the final value ends one slice short per
			// failure. With no items the loop doesn't run and the result is true.
			double unitValue = (toValue - fromValue) / _libraryItems.Count;
			double currentValue = fromValue;

			// Any item that fails makes the result false; the items after it are still prepared.
			for (int i = 0; _libraryItems != null && i < _libraryItems.Count; ++i)
			{
				// A cancel seen before an item ends the loop with false, and the items after it
				// are not touched.
				if (!progressContext.Canceled)
				{
					ILibraryItem libraryItem = _libraryItems[i];
					// Only templates are packaged; other items count as prepared.
					bool itemPrepared = true;
					if (libraryItem.UploadItemType == UploadItemType.Template)
					{
						itemPrepared = libraryItem.PrepareUpload(progressContext, currentValue, currentValue + unitValue);
					}
					retVal &= itemPrepared;

					if (itemPrepared && !progressContext.Canceled)
					{
						// Ids are registered only for items that prepared successfully, since
						// TemplateId needs the built manifest.
						CheckForDuplicateTemplateIds(libraryItem, true);

						currentValue += unitValue;

						progressContext.UpdateProgress(currentValue);
						progressContext.UpdateStatus(i);
					}
				}
				else
				{
					retVal = false;
					break;
				}
			}

			return retVal;
		}

		/// <summary>
		/// Items that already carry an error are skipped; the rest are all checked without stopping
		/// at the first lock, so each one records its own messages.
		/// </summary>
		public bool AnyDependentFilesAreLocked()
		{
			bool retVal = false;
			foreach (ILibraryItem libraryItem in _libraryItems)
			{
				IDataErrorInfo validationItem = libraryItem;
				if (string.IsNullOrEmpty(validationItem.Error)
					&& libraryItem.AnyDependentFilesAreLocked())
				{
					retVal = true;
				}
			}

			return retVal;
		}

		/// <summary>
		/// Removes files depth-first and then the folder itself. A folder is kept when any file
		/// delete fails or a subfolder survived.
		/// </summary>
		private void CleanUpTempFiles(string tempPackagePath)
		{
			if (!string.IsNullOrEmpty(tempPackagePath))
			{
				DirectoryInfo dirInfo = new DirectoryInfo(TemporaryPackagePath);
				if (dirInfo.Exists)
				{
					string currentFilePathName = string.Empty;

					// Subfolders are handled first so the empty-folder test below can succeed.
					string[] dirs = Directory.GetDirectories(tempPackagePath);
					foreach (string dir in dirs)
					{
						CleanUpTempFiles(dir);
					}
					
					string[] files = Directory.GetFiles(tempPackagePath);

					try
					{
						foreach (string pathName in files)
						{
							currentFilePathName = pathName;
							File.Delete(pathName);
						}
						currentFilePathName = string.Empty;
					}
					catch (IOException)
					{

					}
					catch (Exception)
					{

					}

					// currentFilePathName is still set only when a delete threw; the folder is
					// removed only when that didn't happen and no subfolder is left.
					if (currentFilePathName.Length == 0 && Directory.GetDirectories(tempPackagePath).Length == 0)
					{
						Directory.Delete(tempPackagePath);
					}
				}
			}
		}

		/// <summary>
		/// Maps each non-empty template id to the items registered under it, across all
		/// PrepareUpload calls on this collection.
		/// </summary>
		private Dictionary<string, List<ILibraryItem>> _dictIdToItems = new Dictionary<string, List<ILibraryItem>>();

		/// <summary>
		/// Example: A and then B share an id. Registering A creates the entry. Registering B with
		/// update true adds A to B's list, appends B, then runs again for A with update false,
		/// which adds B to A's list. Registering an item again that is already listed, with update
		/// true, does nothing.
		/// </summary>
		public void CheckForDuplicateTemplateIds(ILibraryItem item, bool updateOtherItems)
		{
			string templateId = item.TemplateId;
			List<ILibraryItem> itemsToCheckAfter = new List<ILibraryItem>();

			if (!String.IsNullOrEmpty(templateId))
			{
				if (!_dictIdToItems.ContainsKey(templateId))
				{
					_dictIdToItems.Add(templateId, new List<ILibraryItem>(10) {item});
				}
				else if (!_dictIdToItems[templateId].Contains(item) || !updateOtherItems)
				{
					foreach (ILibraryItem matchedItem in _dictIdToItems[templateId])
					{
						if (!Object.ReferenceEquals(item, matchedItem))
						{
							if (updateOtherItems && !itemsToCheckAfter.Contains(matchedItem))
							{
								itemsToCheckAfter.Add(matchedItem);
							}
							if (!item.OtherItemsWithSameTemplateId.Contains(matchedItem))
							{
								item.OtherItemsWithSameTemplateId.Add(matchedItem);
							}
						}
					}
					
					_dictIdToItems[templateId].Add(item);

					//need to also check dependencies of others, just to be safe + extra /
					//have a better idea of who are --recursively-- the others with the same TemplateId
					foreach (ILibraryItem itemToCheckAfter in itemsToCheckAfter)
					{
						CheckForDuplicateTemplateIds(itemToCheckAfter, false);
					}
				}
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#region ILibraryItemCollection Members

		/// <summary>
		/// Interface-named entry that forwards to Dispose().
		/// </summary>
		public void ILibraryItemCollection_Dispose()
		{
			((IDisposable)this).Dispose();
        }
        #endregion

		/// <summary>
		/// Items are disposed before their temp folders are removed; the list is then set to null,
		/// so a later PrepareUpload returns false.
		/// </summary>
		internal virtual void Dispose(bool disposing)
		{
			if (_libraryItems != null)
			{
				foreach (ILibraryItem item in _libraryItems)
				{
					item.Dispose();
				}

				_libraryItems.Clear();
                _libraryItems = null;
			}
			CleanUpTempFiles(TemporaryPackagePath);
			TemporaryPackagePath = null;
		}
	}
}
