/*
 * Represents one file queued for upload and turns it into a template package. Construction sorts
 * the input by kind: a template gets its .cmp component path worked out, and its title,
 * description and flags are read through ComponentFile. A URL is written into a small .Url file
 * and a raw file is copied, both inside the item's own random temp folder, and FileName then
 * points at that copy. PrepareUpload later builds the package through the COM Application, keeps
 * its manifest and fills the required-file list, which AnyDependentFilesAreLocked then checks.
 * Errors are not thrown but appended to one newline-separated string read through Error.
 */
using System;
using System.CodeDom;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Security.Policy;
using System.Text;
using EvmeDex.UploadPlugin.Model.Interfaces;
using EvmeDex.Sdk;
using EvmeDex.UploadPlugin.Model.Interop;
using Microsoft.Win32;

namespace EvmeDex.UploadPlugin.Model
{
    [Serializable()]
	public class LibraryItem : ILibraryItem, IDisposable
	{
		/// <summary>
		/// Set by a PrepareUpload run that finished without a cancel; it is null before that or
		/// when the build failed, which leaves TemplateId empty and makes the lock check test
		/// nothing.
		/// </summary>
		private TemplatePackageManifest _packageManifest;
		IProgressContext _progressContext;

		/// <summary>
		/// Also cleared when the template path is the .cmp file itself, so the title and
		/// lock-message fallbacks to the file name are skipped for it.
		/// </summary>
		private FileInfo _mainFileInfo; // null if item is not UploadItemType.Template

		/// <summary>
		/// Newline-joined error text; it is null until the first error is added or ClearErrors
		/// runs.
		/// </summary>
		private string _error;
		public string PackageFileName
		{
            get
            {
                return _packageFileName;
            }
            set
            {
                _packageFileName = value;
            }
		}

		public string PackageManifestXmlFileName
		{
			get { return _PackageManifestXmlFileName; }
			set { _PackageManifestXmlFileName = value; }
		}

		/// <summary>
		/// Live read-only view of _requiredFiles, so clearing or filling that list shows up here
		/// without reassignment.
		/// </summary>
		public ReadOnlyCollection<string> RequiredFiles { get; private set; }
		private string _packageFileName;

		/// <summary>
		/// Per-item folder under the collection's temp path; packages, manifest XML, .Url files and
		/// raw copies go here.
		/// </summary>
		private string _tempPackagePath {get; set;}
		private string _urlFilePath {get; set;}
		private string _rawFilePath {get; set;}

		private string _PackageManifestXmlFileName;
		/// <summary>
		/// Stays empty for Url and RawFile items, so File.Exists is false for them and no component
		/// file is read.
		/// </summary>
		private string _cmpFileFullPath = string.Empty;


		/// <summary>
		/// Gives each item its own randomly named subfolder so items' packages don't share a
		/// directory; field initializers have already created _requiredFiles, which Initialize
		/// wraps.
		/// </summary>
		public LibraryItem(string temporaryPackagePath)
		{
			UploadItemType = UploadItemType.Template;
			
            _tempPackagePath = Path.Combine(temporaryPackagePath, Path.GetRandomFileName());
			Directory.CreateDirectory(_tempPackagePath);

			Initialize();
		}

		/// <summary>
		/// Template-only shortcut: title and description are left empty so
		/// ResolveTitleAndDescription fills them from the component file or the file name.
		/// </summary>
		public LibraryItem(string filePath, string temporaryPackagePath)
			: this(UploadItemType.Template, 
				filePath, 
				string.Empty,// title, 
				string.Empty,// description,
				String.Empty,//hdLibraryPath
                temporaryPackagePath,
				string.Empty)// commandLineSwitches)
		{
		}

		/// <summary>
		/// Order matters: PrepareLibraryItemIO must run before the .cmp check because it sets
		/// _cmpFileFullPath and may point FileName at a temp copy; the Title and Description set
		/// here are overwritten when the component file exists.
		/// </summary>
		public LibraryItem(UploadItemType uploadItemType, string filePath, string title, string description, string hdLibraryPath, string temporaryPackagePath, string commandLineSwitches)
			:this(temporaryPackagePath)
		{
			UploadItemType = uploadItemType;

			PrepareLibraryItemIO(filePath);

			Title = title;
			Description = description;
			HDLibraryPath = hdLibraryPath;
			CommandLineSwitches = commandLineSwitches;

			
			// Example: for C:\Docs\Lease.docx the component path is C:\Docs\Lease.cmp; only when
			// that file exists are title, description and flags read, inside a using block that
			// releases the COM object.
			if (File.Exists(_cmpFileFullPath))
			{
				using(ComponentFile componentFile = new ComponentFile(_cmpFileFullPath))
				{
					ResolveTitleAndDescription(title, description, componentFile);

					VersionIncompatible = componentFile.VersionIncompatible;
					VersionIncompatibleMessage = componentFile.VersionIncompatibleMessage;
					ServerIsEnabled = componentFile.ServerEnabled;
					UseInterviewComputation = componentFile.UseInterviewComputation;
				}
			}
			else
			{
				//bad things happened validating the item, don't try to do cmp operations...
				this.VersionIncompatible = false;
				this.VersionIncompatibleMessage = string.Empty;
			}
		}

		private void Initialize()
		{
			ServerIsEnabled = true; //default is that library item's host files (if any) be uploaded to the library host
			FileName = string.Empty;
			Title = string.Empty;
			Description = string.Empty;
			RequiredFiles = new ReadOnlyCollection<string>(_requiredFiles);
		}

		private void PrepareLibraryItemIO(string filePath)
		{
			FileName = filePath; // assume the caller has full permission to filePath
			if (UploadItemType == UploadItemType.Template)
			{
				_mainFileInfo = new FileInfo(filePath);
			}
			switch (UploadItemType)
			{
				case UploadItemType.Template:
					// ToLower makes the test case-insensitive, so Lease.CMP is taken as the
					// component file itself; any other extension gets its component path by
					// swapping the extension, e.g. Lease.docx becomes Lease.cmp.
					if (_mainFileInfo.Extension.ToLower() == ".cmp")
					{
						_cmpFileFullPath = filePath;
						_mainFileInfo = null;
					}
					else
					{
						_cmpFileFullPath = Path.ChangeExtension(FileName, ".cmp");
					}
					break;

				case UploadItemType.Url:

					// For URLs the text arrives in filePath; it is written as one line into a
					// GUID-named .Url file, and FileName then names that file so the upload sends
					// a file, not the text.
					_urlFilePath = Path.Combine(_tempPackagePath, Guid.NewGuid().ToString()) + ".Url";
					StreamWriter sw = File.CreateText(_urlFilePath);
					sw.WriteLine(FileName);
					sw.Close();
					FileName = _urlFilePath;
					break;

				case UploadItemType.RawFile:

					// Copies the source bytes into the item's temp folder under the same file
					// name, then points FileName at the copy.
					_rawFilePath = Path.Combine(_tempPackagePath, Path.GetFileName(FileName));
					FileStream fs = File.Create(_rawFilePath);
					byte[] fileBytes = File.ReadAllBytes(FileName);
					fs.Write(fileBytes, 0, fileBytes.Length);
					fs.Close();
					FileName = _rawFilePath;
					break;
			}
		}

		private void ResolveTitleAndDescription(string title, string description, ComponentFile componentFile)
		{
			// Title fallback order: the caller's title, then the component file's title, then, for
			// templates other than a bare .cmp, the file name without its extension, e.g.
			// Lease.docx gives Lease.
			Title = title;
			if (String.IsNullOrEmpty(Title))
			{
				Title = componentFile.Title;
			}

			if (_mainFileInfo != null && String.IsNullOrEmpty(Title))
			{
				//assume that we're using a file path and strip it to it's name minus the extension
				if (_mainFileInfo != null)
				{
					Title = _mainFileInfo.Name;
				}
				if (!String.IsNullOrEmpty(_mainFileInfo.Extension))
				{
					// LastIndexOf finds the final occurrence, so a.docx.docx loses only its last
					// .docx.
					int index = Title.LastIndexOf(_mainFileInfo.Extension);
					Title = Title.Substring(0, index);
				}
			}
			// A null or empty description from the caller falls back to the component file's
			// description.
			Description = String.IsNullOrEmpty(description) ? componentFile.Description : description;
		}

		private List<string> _requiredFiles = new List<string>();
		private string _Description = string.Empty;

        // The HTML-encoded description for this library item.
		public string Description
		{
            get { return _Description; }
            // Example: "a\r\nb\nc" becomes "a<br>b<br>c"; \r\n is replaced first so it yields one
            // <br>, not two.
            private set
            {
                // HTML encode the description since it may be multi-line text.
                _Description = value.Replace("\r\n", "<br>").Replace("\n", "<br>");
            }
		}

		public string HDLibraryPath { get; private set; }
		
		/// <summary>
		/// Empty for non-template items and before a successful PrepareUpload; the collection's
		/// duplicate check ignores empty ids.
		/// </summary>
		public string TemplateId
		{
			get
			{
				string templateId = string.Empty;

				if (UploadItemType == UploadItemType.Template)
				{
					if (_packageManifest != null) // e.g. package could not be created due to versioning or other issue
					{
						templateId = _packageManifest.MainTemplate.TemplateId;
					}
				}

				return templateId;

			}
		}


		/// <summary>
		/// Filled by LibraryItemCollection.CheckForDuplicateTemplateIds; LibraryItem itself does
		/// not clear it.
		/// </summary>
		private List<ILibraryItem> _otherItemsWithSameTemplateId = new List<ILibraryItem>();
		public List<ILibraryItem> OtherItemsWithSameTemplateId
		{
			get
			{
				return _otherItemsWithSameTemplateId;
			}
		}

		public string Title { get; private set; }

		public string FileName { get; private set; }

		public string CommandLineSwitches { get; private set; }

		public UploadItemType UploadItemType { get; private set;}

        /// <summary>
        /// Reads InstallVersion from the HKLM key, opened read-only; a missing key or value yields
        /// "11.0".
        /// </summary>
        private string GetEvmeDexVersion()
        {
            RegistryKey hdKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EvmeDex\EvmeDex\Internal", false);
            string version = (hdKey != null) ? (string)hdKey.GetValue("InstallVersion") : null;
            return version ?? "11.0";
        }

		/// <summary>
		/// Returns false without building when cancelled, when the component file is missing (an
		/// error is recorded) or when ServerIsEnabled is off, and the collection treats false as a
		/// failed item. Otherwise it resets the errors, builds the package and, unless cancelled
		/// meanwhile, stores the manifest and the sorted file list.
		/// </summary>
		public bool PrepareUpload(IProgressContext progressContext, double fromValue, double toValue)
		{
			bool retVal = true;
			TemplatePackageManifest packageManifest = null;

			_progressContext = progressContext;

			bool cmpFileExists = File.Exists(_cmpFileFullPath);
			if (Canceled || !cmpFileExists)
			{
				if (!cmpFileExists)
				{
					AddErrorString(String.Format("Error: The component file \"{0}\" was not found.", _cmpFileFullPath));
				}
				retVal = false;
			}
            if (!ServerIsEnabled)
            {
                retVal = false;
            }

			if(retVal) // means "okay to procede and no cancel initiated"
			{
				_error = string.Empty;
				// Cleared first so a failed build leaves no stale package path or required files
				// from an earlier run.
				PackageFileName = null;
				_requiredFiles.Clear();
				try
				{
					packageManifest = CreatePackage(FileName);
				}
				catch(Exception e)
				{
					AddErrorString(e.Message);
				}
				
				// A cancel during the build gives false and does not replace _packageManifest, so
				// TemplateId still reflects an earlier successful run, if any, while the required
				// list is already empty.
				if (Canceled)
				{
					retVal = false;
				}
				else
				{
					if (packageManifest != null)
					{
						// Sorted without regard to case so the required file list has a stable
						// order.
						_requiredFiles.AddRange(packageManifest.AllFilesExceptGenerated.OrderBy(s=>s.ToLower()).ToArray());
						}
					_packageManifest = packageManifest;
				}
			}
			return retVal;
		}

		/// <summary>
		/// Tests every required file and every generated file of the main template with no early
		/// exit, so each locked file adds its own message; without a manifest nothing is tested and
		/// the result is false.
		/// </summary>
		public bool AnyDependentFilesAreLocked()
		{
			bool retVal = false;
			string message = "The file \"{0}\" is in use and preventing the upload of library file \"{1}\"";
			string itemTitle = Title;
			// A template with no title uses the main file's name in the messages, e.g. Lease.docx.
			if (UploadItemType == UploadItemType.Template && String.IsNullOrEmpty(itemTitle) && _mainFileInfo != null)
			{
				itemTitle = _mainFileInfo.Name;
			}

			if (_packageManifest != null)
			{
				foreach (string requiredFile in RequiredFiles)
				{
					if (IsFileLocked(requiredFile))
					{
						FileInfo fileInfo = new FileInfo(requiredFile);
						AddErrorString(String.Format(message, fileInfo.Name, itemTitle));
						retVal = true;
					}
				}

				foreach (string generatedFile in _packageManifest.MainTemplate.GeneratedFiles)
				{
					if (IsFileLocked(generatedFile))
					{
						FileInfo fileInfo = new FileInfo(generatedFile);
						AddErrorString(String.Format(message, fileInfo.Name, itemTitle));
						retVal = true;
					}
				}
			}
			return retVal;
		}

		public void ClearErrors()
		{
			_error = string.Empty;
		}

		/// <summary>
		/// Example: adding "A" then "B" gives "A\nB"; the first error gets no leading newline.
		/// </summary>
		public void AddErrorString(string errorString)
		{
			if (!String.IsNullOrEmpty(_error))
			{
				_error += "\n";
			}
			_error += errorString;
		}

		// If specified as true (default), when item is uploaded host files will be uploaded as
		// well.
		public bool ServerIsEnabled { get; set; }


        public bool VersionIncompatible { get; set; }

        public string VersionIncompatibleMessage { get; set; }

        public bool UseInterviewComputation { get; set; }

        /// <summary>
        /// Builds the .pkg with JavaScript and Silverlight host files (flags 2 and 4 combined),
        /// reopens it to read the manifest, and saves the manifest XML under the same GUID with
        /// .xml. Any exception is recorded and swallowed; a failure before the manifest is read
        /// returns null, while PackageFileName is already set by then. The COM Application is
        /// released in finally on every path.
        /// </summary>
        private TemplatePackageManifest CreatePackage(string libraryFilename)
		{
			TemplatePackageManifest packageManifest = null;
			Application application = new Application();
			string title;
			try
			{
				Guid packageGuid = Guid.NewGuid();
				string tempPackageFileName = packageGuid.ToString() + ".pkg";
				PackageFileName = Path.Combine(_tempPackagePath, tempPackageFileName);
				application.CreateTemplatePackage(libraryFilename, PackageFileName, HDServerFileType.HDServerFilesJavaScript | HDServerFileType.HDServerFilesSilverlight, out title);
			
				// open the package file and get a list of files		
				TemplatePackage package = new TemplatePackage();
				package.Open(PackageFileName);
				packageManifest = package.Manifest;

				// put a copy of the package manifest xml in the temp package folder
				// the xml can be read as an easy way to see what a package contains
				PackageManifestXmlFileName = Path.Combine(_tempPackagePath, packageGuid.ToString() + ".xml");
				File.WriteAllText(PackageManifestXmlFileName, packageManifest.ToXml(), Encoding.UTF8);
			}
			catch (COMException e)
			{
				AddErrorString(e.Message);
			}
            catch (Exception e)
            {
				AddErrorString(e.Message);
            }
            finally {
                Marshal.ReleaseComObject(application);
            }

			return packageManifest;
		}

		/// <summary>
		/// Adds a requiredFile e.g. strCmpFile, strWordTemplateFile that this library item needs to be properly parsed at EvmeDex Server.
		/// </summary>
		/// <param name="requiredFile"></param>
		public void AddRequired(string requiredFile)
		{
			// Ignores an exact duplicate; the comparison is case-sensitive.
			if (!_requiredFiles.Contains(requiredFile))
			{
				_requiredFiles.Add(requiredFile);
			}
		}

		public string Error
		{
			get 
			{
				return _error;
			}
		}

		/// <summary>
		/// IDataErrorInfo per-property lookup; it returns an empty string for any column, so only
		/// Error carries messages.
		/// </summary>
		public string this[string columnName]
		{
			get 
			{ 
				return ""; // normally return the error message - if any - for the item and its specified property (e.g. columnName)
			}
		}

		/// <summary>
		/// Treats a file as locked when opening it read-write fails: an IOException such as a
		/// sharing violation, denied access or any other exception records a message and returns
		/// true. A file that doesn't exist returns false without being opened.
		/// </summary>
		private bool IsFileLocked(string fileName)
		{
			bool lockExists = false;
			string message = "The file \"{0}\" is in use and preventing the upload of the library file \"{1}\"";
			if (File.Exists(fileName))
			{
				try
				{
					using (FileStream fileStream = new FileStream(fileName, FileMode.OpenOrCreate))
					{
						if (!fileStream.CanRead)
						{
							FileInfo fileInfo = new FileInfo(fileName);
							AddErrorString(String.Format(message, fileInfo.Name, Title));
							lockExists = true;
						}
					}
				}
                catch (UnauthorizedAccessException uae)
				{
					AddErrorString(String.Format("Unauthorized access exception \"{0}\"",uae.Message));
					lockExists = true;
                }
                catch (System.IO.IOException e)
                {
					AddErrorString(string.Format("IO exception found \"{0}\"", e.Message));
                    lockExists = true;
                }
				catch (Exception e)
				{
					AddErrorString(string.Format("General exception found \"{0}\"", e.Message));
					lockExists = true;
				}

			}
			return lockExists;
		}

		/// <summary>
		/// False when no progress context has been supplied yet, that is, before the first
		/// PrepareUpload.
		/// </summary>
		private bool Canceled
		{
			get
			{
				if (_progressContext != null && _progressContext.Canceled)
				{
					return true;
				}
				return false;
			}
		}

		/// <summary>
		/// The explicit ILibraryItem.Dispose routes to the public Dispose so both calls take the
		/// same path.
		/// </summary>
		void ILibraryItem.Dispose()
		{
			this.Dispose();
		}


		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			//nothing to do unless subclasses has managed resources to dispose
		}
    }
}
