/*
 * Thin wrapper over the EvmeDex TemplateInfo COM object: the constructor opens the given template
 * file, and the component-file properties forward to it. The two dependency collections are
 * fetched from COM on first read and then cached. Dispose closes the template and releases the COM
 * object.
 */
using System;
using System.Runtime.InteropServices;

namespace EvmeDex.UploadPlugin.Model.Interop
{
	public class TemplateInfo : IDisposable
	{
		private EvmeDex.TemplateInfo templateInfo = new EvmeDex.TemplateInfo();
		private DependencyCollection _Dependencies;
		private DependencyCollection _RecursiveDependencies;

		public TemplateInfo(string fileName)
		{
			templateInfo.Open(fileName);
		}

		~TemplateInfo()
		{
			Dispose(true);
		}

		#region public

		public string PrimaryComponentFile
		{
			get
			{
				return templateInfo.PrimaryComponentFile;
			}
		}

		public string PointedToComponentFile
		{
			get
			{
				return templateInfo.PointedToComponentFile;
			}
		}

		public string EffectiveComponentFile
		{
			get
			{
				return templateInfo.EffectiveComponentFile;
			}
		}

		#endregion


		public DependencyCollection Dependencies
		{
			get
			{
				// Cached after the first read, so later reads return the same collection object
				// instead of asking COM again.
				if (_Dependencies == null)
				{
					_Dependencies = templateInfo.Dependencies;
				}
				return _Dependencies;
			}
		}

		public DependencyCollection RecursiveDependencies
		{
			get
			{
				if(_RecursiveDependencies == null)
				{
					_RecursiveDependencies = templateInfo.RecursiveDependencies;
				}
				return _RecursiveDependencies;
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
			// Close comes before ReleaseComObject because the object can't be used once it is
			// released.
			if (disposing)
			{
				// clean up unmanaged resources
				templateInfo.Close();
				Marshal.ReleaseComObject(templateInfo);
				templateInfo = null;
			}
		}

		#endregion
	}
}
