/*
 * Wraps a COM component collection opened from a component file path and exposes a few of its
 * preferences as plain properties. A COM failure while opening does not throw: the message is
 * kept, the COM object is released and the field is set to null. From then on VersionIncompatible
 * reports true, VersionIncompatibleMessage returns the kept message and the other properties
 * return empty strings or false. Dispose releases the COM object, and the null check makes a
 * second call do nothing.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace EvmeDex.UploadPlugin.Model.Interop
{
	public class ComponentFile : IDisposable
	{
		/// <summary>
		/// Null means the open failed or the object has been released; each property checks it
		/// before touching COM.
		/// </summary>
		private ComponentCollection componentCollection = new ComponentCollection();
		private string _versionIncompatibleMessage = string.Empty;

		public ComponentFile(string fullFilePath)
		{
			try
			{
				componentCollection.Open(fullFilePath);
			}
			catch (COMException e)
			{
				_versionIncompatibleMessage = e.Message;
				Marshal.ReleaseComObject(componentCollection);
				componentCollection = null;
				// To facilitate uploading files that use features (e.g. language) not supported by 
				// current version of EvmeDex we just silently fail.
			}
		}


		~ComponentFile()
		{
			Dispose(true);
		}

		public bool VersionIncompatible
		{
			get
			{
				if (componentCollection == null)
				{
					return true;	//if componentCollection is null, a COM exception was thrown on instantiation...
				}
				return false;
			}
		}

		public string VersionIncompatibleMessage
		{
			get
			{
				if (componentCollection == null)
				{
					return _versionIncompatibleMessage;
				}
				return string.Empty;
			}
		}

		public bool ServerEnabled
		{
			get
			{
				if (componentCollection == null)
				{
					return false;
				}
				string enabledStr = componentCollection._GetPreferenceString("(ONLINE COMPATIBILITY MODE)");
				// Compared case-insensitively, so a stored "true" or "True" gives true, while
				// "yes", an empty string or null gives false.
				return !string.IsNullOrEmpty(enabledStr) && enabledStr.ToUpper(CultureInfo.CurrentCulture) == "TRUE";
			}
		}

		public string Title
		{
			get
			{
				if (componentCollection == null)
				{
					return string.Empty;
				}
				return componentCollection._GetPreferenceString("(TEMPLATE TITLE)");
			}
		}

		public string Description
		{
			get
			{
				if (componentCollection == null)
				{
					return string.Empty;
				}
				return componentCollection._GetPreferenceString("(TEMPLATE DESCRIPTION)");
			}
		}

		public string FileName
		{
			get
			{
				if (componentCollection == null)
				{
					return string.Empty;
				}
				return componentCollection.FileName;
			}
		}

		public bool UseInterviewComputation
		{
			get
			{
				if (componentCollection == null)
				{
					return false;
				}
				return componentCollection._GetPreferenceBoolean("(USE_INTERVIEW_COMPUTATION)");
			}
		}

		#region IDisposable Members

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing && componentCollection != null)
			{
				Marshal.ReleaseComObject(componentCollection);
				componentCollection = null;
			}
		}

		#endregion
	}
}
