// Test template "Roster", written as the interview server would emit it: a dialog asking Kid Limit, and a
// repeated dialog Kids shown as a spreadsheet whose dialog script says LIMIT Kids TO Kid Limit.
using System.Collections.Generic;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Tmpl_Roster
{
	public class Tmpl_Roster
	{
		readonly IRuntime _rt;
		/// <summary>
		/// Components are keyed by name. AddDialog looks its items up here, so each variable must
		/// be added before any dialog that lists it. A second component with the same name makes
		/// Dictionary.Add throw.
		/// </summary>
		readonly Dictionary<string, Component> _components = new Dictionary<string, Component>();

		public Tmpl_Roster(IRuntime rt)
		{
			_rt = rt;
			Add(new NumberVariable("Kid Limit", null, null, new StaticTextEvaluator("Most kids"), null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 0, null, 0.0, 0.0));
			Add(new TextVariable("Kid Name", null, null, new StaticTextEvaluator("Name"), null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 1, 0, null, false));
			Add(new NumberVariable("Kid Age", null, null, new StaticTextEvaluator("Age"), null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 0, null, 0.0, 0.0));
			AddDialog("Setup", RepeatType.None, null, "Kid Limit");
			// KidsScript is passed as a delegate inside a DialogScriptEvaluator, so it runs
			// whenever the runtime evaluates the Kids dialog's script, not at construction.
			AddDialog("Kids", RepeatType.Spreadsheet, new DialogScriptEvaluator(KidsScript), "Kid Name", "Kid Age");
		}

		public Dictionary<string, Component> GetComponents()
		{
			return _components;
		}

		/// <summary>
		/// ASK Setup, ASK Kids.
		/// </summary>
		public void Interview()
		{
			// The PushUnans and PopUnans calls wrap both asks as a balanced pair, so the runtime's
			// stack ends at the same depth it started.
			_rt.PushUnans();
			_rt.AskVar("Setup", false);
			_rt.AskVar("Kids", false);
			_rt.PopUnans();
		}

		/// <summary>
		/// Kids' dialog script: LIMIT Kids TO Kid Limit.
		/// </summary>
		void KidsScript(params IValue[] vals)
		{
			// The pushes and pops nest: script, then unans, then unans popped, then script popped.
			// Reordering them would unbalance the runtime's stacks.
			_rt.PushScript("Kids", ScriptType.Dialog);
			_rt.PushUnans();
			// The AllowUnans read returns Kid Limit even when it is unanswered, and that value
			// goes to SetLimit unchanged.
			_rt.SetLimit("Kids", _rt.GetVarValueAllowUnans<NumberValue>("Kid Limit"));
			_rt.PopUnans();
			_rt.PopScript();
		}

		void AddDialog(string name, RepeatType repeatType, DialogScriptEvaluator script, params string[] names)
		{
			List<IDialogItem> items = new List<IDialogItem>();
			foreach (string item in names)
				items.Add((IDialogItem)_components[item]);
			// The placement and map arrays get one null slot per listed name. For Kids that is two
			// slots.
			Add(new Dialog(name, new StaticTextEvaluator(name), null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left,
				new DialogItemList(items), script, repeatType, false, true, false, null, null, 0,
				TrueFalseGroupType.None, false, PromptPosition.Left, false, 0, false, false, false, false, new VariablePlacement[names.Length], null, new VariableMap[names.Length]));
		}

		void Add(Component component)
		{
			_components.Add(component.Name, component);
		}
	}
}
