using System;
using System.Collections.Generic;

namespace EvmeDex.Server.Engine
{
	public partial class Template
	{
		#region Methods

		/// <summary>
		/// Returns the named component of this template, or null when the template has no component
		/// of that name and type.
		/// </summary>
		public T GetComponentSafe<T>(string compName) where T : Component
		{
			Component comp;
			if (_compDict == null || compName == null || !_compDict.TryGetValue(compName, out comp))
				return null;
			return comp as T;
		}

		#endregion Methods
	}
}
