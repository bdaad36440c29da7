// Test template "Silent", written as the server would emit it: a boilerplate template whose interview sets a
// variable and asks nothing.
using System.Collections.Generic;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Tmpl_Silent
{
	public class Tmpl_Silent
	{
		readonly IRuntime _rt;
		readonly Dictionary<string, Component> _components = new Dictionary<string, Component>();

		public Tmpl_Silent(IRuntime rt)
		{
			_rt = rt;
			_components.Add("Greeting", new TextVariable("Greeting", null, null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 1, 0, null, false));
		}

		public Dictionary<string, Component> GetComponents()
		{
			return _components;
		}

		/// <summary>
		/// SET Greeting TO "Hello".
		/// </summary>
		public void Interview()
		{
			_rt.PushUnans();
			_rt.SetVarValue("Greeting", new TextValue("Hello"));
			_rt.PopUnans();
		}
	}
}
