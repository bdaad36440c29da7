// A template class as the interview server would emit it for the template "Addendum", which "Remote Letter" inserts.
using System.Collections.Generic;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Tmpl_Addendum
{
	public class Tmpl_Addendum
	{
		readonly IRuntime _rt;
		readonly Dictionary<string, Component> _components = new Dictionary<string, Component>();

		public Tmpl_Addendum(IRuntime rt)
		{
			_rt = rt;
			// Kept in a local so the same instance goes into both the component dictionary and the
			// Notes dialog's item list.
			TextVariable postscript = new TextVariable("Postscript", null, null, new StaticTextEvaluator("Postscript"), null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 1, 0, null, false);
			_components.Add(postscript.Name, postscript);
			// The placement and map arrays have length 1, one empty slot for the dialog's single
			// item.
			Dialog notes = new Dialog("Notes", new StaticTextEvaluator("Notes"), null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left,
				new DialogItemList(new List<IDialogItem> { postscript }), null, RepeatType.None, false, true, false, null, null, 0,
				TrueFalseGroupType.None, false, PromptPosition.Left, false, 0, false, false, false, false, new VariablePlacement[1], null, new VariableMap[1]);
			_components.Add(notes.Name, notes);
		}

		public Dictionary<string, Component> GetComponents()
		{
			return _components;
		}

		/// <summary>
		/// ASK Notes.
		/// </summary>
		public void Interview()
		{
			_rt.PushUnans();
			// Notes is the only thing asked, between a matched PushUnans and PopUnans.
			_rt.AskVar("Notes", false);
			_rt.PopUnans();
		}
	}
}
