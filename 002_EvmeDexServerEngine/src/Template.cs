/*
 * Wraps a template type loaded by reflection. The constructor requires a public constructor that
 * takes IRuntime and a GetComponents method, creates the template object, and keeps the component
 * dictionary it returns; the Interview and TemplateInterview methods are optional. RunInterview
 * calls Interview when it is present and falls back to TemplateInterview otherwise. Exceptions
 * from a reflected call are unwrapped, or else rewrapped with the template name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace EvmeDex.Server.Engine
{
	public partial class Template
	{
		#region Fields

		private string _templateName;
        private string _assemblyName;
        private System.Type _templateType;
		private object _templateObj;
		private MethodInfo _interviewMethod;
		private MethodInfo _templateInterviewMethod;
		private Dictionary<string, Component> _compDict;

		#endregion Fields

		#region Constructors

		public Template(string templateName, string assemblyName, System.Type templateType, IRuntime runtime)
		{
			_templateName = templateName;
            _assemblyName = assemblyName;
            _templateType = templateType;

			// The template is always built through its IRuntime constructor; a type without one is
			// rejected here.
			ConstructorInfo templateCI = _templateType.GetConstructor(new Type[] { typeof(IRuntime) });
			if (templateCI == null)
				throw new Exception(string.Format("A type constructor for the template '{0}' cannot be found.", templateName));

			try {
				_templateObj = templateCI.Invoke(new object[] { runtime });
			} catch (Exception ex) {
				throw new Exception(string.Format("Failed to call the constructor for the template '{0}'.", templateName), ex);
			}

			// GetMethod returns null when the method is absent, and RunInterview and
			// HasTemplateInterview treat that null as "not provided".
			_interviewMethod = _templateType.GetMethod("Interview");

			_templateInterviewMethod = _templateType.GetMethod("TemplateInterview");

			MethodInfo getCompMI = _templateType.GetMethod("GetComponents");
			if (getCompMI == null)
				throw new Exception(string.Format("A GetComponents() method for the template '{0}' cannot be found.", templateName));
			_compDict = getCompMI.Invoke(_templateObj, new object[] { }) as Dictionary<string, Component>;
		}

		#endregion Constructors

		#region Properties

		public string Name { get { return _templateName; } }

        public string AssemblyName { get { return _assemblyName; } }

        public System.Type TemplateType { get { return _templateType; } }

		public int InsertDepth { get; set; }

		#endregion Properties

		#region Methods

		/// <summary>
		/// A TargetInvocationException whose inner exception has a non-empty message is replaced by
		/// that inner exception. Any other failure is wrapped with the template name, using the
		/// inner exception when there is one and the caught exception otherwise.
		/// </summary>
		public void RunInterview()
		{
			if (_interviewMethod != null) {
				try {
					_interviewMethod.Invoke(_templateObj, new object[] { });
				} catch (Exception ex) {
					if (ex is TargetInvocationException && ex.InnerException != null && !string.IsNullOrEmpty(ex.InnerException.Message)) {
						// If there's a usable inner exception, propagate that one instead
						throw ex.InnerException;
					} else {
						throw new Exception(string.Format("Failed to process the Interview() for the template '{0}'.", _templateName), ex.InnerException == null ? ex : ex.InnerException);
					}
				}
			} else
                RunTemplateInterview();
		}

        public bool HasTemplateInterview { get { return _templateInterviewMethod != null; } }

        /// <summary>
        /// Expects TemplateInterview to exist, which HasTemplateInterview reports; its exceptions
        /// are handled the same way as in RunInterview.
        /// </summary>
        public void RunTemplateInterview()
        {
            try {
                _templateInterviewMethod.Invoke(_templateObj, new object[] { });
            } catch (Exception ex) {
                if (ex is TargetInvocationException && ex.InnerException != null && !string.IsNullOrEmpty(ex.InnerException.Message)) {
                    // If there's a usable inner exception, propagate that one instead
                    throw ex.InnerException;
                } else {
                    throw new Exception(string.Format("Failed to process the TemplateInterview() for the template '{0}'.", _templateName), ex.InnerException == null ? ex : ex.InnerException);
                }
            }
        }

		/// <summary>
		/// Unlike the lookup it wraps, this throws ArgumentException when the component is not
		/// found.
		/// </summary>
		public T GetComponent<T>(String compName) where T : Component
		{
            T result = GetComponentSafe<T>(compName);
			if (result == null)
				throw new ArgumentException(string.Format("The component '{0}' does not exist.", compName));
			return result;
		}

		/// <summary>
		/// Preference names are stored in parentheses, so "Foo" is looked up as "(Foo)". Names
		/// already starting with "(" or "VIEWS" (any case, for example "Views.X") are used as
		/// given.
		/// </summary>
		public Preference GetPreference(string prefName)
		{
			if (!prefName.StartsWith("(", StringComparison.OrdinalIgnoreCase) && !prefName.StartsWith("VIEWS", StringComparison.OrdinalIgnoreCase))
				prefName = "(" + prefName + ")";
			return GetComponentSafe<Preference>(prefName);
		}
		#endregion Methods

	}

}
