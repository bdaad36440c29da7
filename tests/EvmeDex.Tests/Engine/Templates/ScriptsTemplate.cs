// Test template "Scripts", written as the server would emit it: a dialog with a dialog script (GRAY, HIDE,
// REQUIRE, ERROR, CONCEAL, OMIT, CLEAR, ADD), script links to computations, and an interview using ASK,
// ASK NONE, SET (date arithmetic, DATE OF, TO UNANSWERED), DEFAULT, INC and DEC.
using System.Collections.Generic;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Tmpl_Scripts
{
	public class Tmpl_Scripts
	{
		readonly IRuntime _rt;
		readonly Dictionary<string, Component> _components = new Dictionary<string, Component>();

		public Tmpl_Scripts(IRuntime rt)
		{
			_rt = rt;
			Add(new TrueFalseVariable("Member", null, null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, false));
			Add(Text("Full Name"));
			Add(Text("Nickname"));
			Add(Text("Secret"));
			Add(Number("Age"));
			Add(Date("Start"));
			Add(new MultipleChoiceVariable("Plan", null, null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left,
				new OptionList(new List<Option> { new Option("Basic", null, null), new Option("Gold", null, null) }), MultipleChoiceStyle.RadioButtons, false, null, null));
			Add(Link("Edit Address", "Ask Address"));
			Add(Link("Renew", "Renewal"));
			Add(Dlg("Account", new DialogScriptEvaluator(AccountScript), "Member", "Full Name", "Nickname", "Secret", "Age", "Start", "Plan", "Edit Address", "Renew"));
			Add(Text("Street"));
			Add(Dlg("Address", null, "Street"));
			Add(Computation("Ask Address", AskAddress));
			Add(Computation("Renewal", Renewal));
			Add(Text("Remark"));
			Add(Text("Hint"));
			Add(Text("Comment"));
			Add(Text("Renewed"));
			Add(Number("Next Age"));
			Add(Number("Prev Age"));
			Add(Date("Term End"));
			Add(Date("Anniversary"));
		}

		public Dictionary<string, Component> GetComponents()
		{
			return _components;
		}

		/// <summary>
		/// ASK Account; SET Next Age TO Age, INC Next Age; SET Prev Age TO Age, DEC Prev Age; IF Member SET Term End
		/// TO Start + 1 YEARS - 1 DAYS ELSE SET Term End TO UNANSWERED; SET Anniversary TO DATE OF(DAY OF(Start),
		/// MONTH OF(Start), YEAR OF(Start) + 1); DEFAULT Nickname and Remark; ASK Next Age (already SET); ASK NONE,
		/// then Hint read and Remark asked; Street read by Comment's do-not-ask property; Comment read.
		/// </summary>
		public void Interview()
		{
			_rt.PushUnans();
			_rt.AskVar("Account", false);
			NumberValue age = _rt.GetVarValueAllowUnans<NumberValue>("Age");
			_rt.SetVarValue("Next Age", age);
			_rt.IncVarValue("Next Age");
			_rt.SetVarValue("Prev Age", age);
			_rt.DecVarValue("Prev Age");
			_rt.PushUnans();
			TrueFalseValue member = _rt.GetVarValueAllowUnans<TrueFalseValue>("Member");
			DateValue start = _rt.GetVarValueAllowUnans<DateValue>("Start");
			if (member.IsAnswered && member.Value)
				_rt.SetVarValue("Term End", start + new TimeSpanValue(1, Period.Years) - new TimeSpanValue(1, Period.Days));
			else
				_rt.SetVarValue<DateValue>("Term End", _rt.SetUnanswered());
			_rt.PopUnans();
			_rt.PushUnans();
			start = _rt.GetVarValueAllowUnans<DateValue>("Start");
			_rt.SetVarValue("Anniversary", _rt.DateOf(_rt.DayOf(start), _rt.MonthOf(start), _rt.YearOf(start) + 1));
			_rt.PopUnans();
			_rt.DefaultVarValue("Nickname", new TextValue("Buddy"));
			_rt.DefaultVarValue("Remark", new TextValue("none"));
			_rt.AskVar("Next Age", false);
			_rt.AskNone = true;
			_rt.GetVarValueAllowUnans<TextValue>("Hint");
			_rt.AskVar("Remark", false);
			_rt.AskNone = false;
			_rt.PushScript("Comment", ScriptType.DoNotAskProperty);
			_rt.GetVarValueAllowUnans<TextValue>("Street");
			_rt.PopScript();
			_rt.GetVarValueAllowUnans<TextValue>("Comment");
			_rt.PopUnans();
		}

		/// <summary>
		/// Account's dialog script.
		/// </summary>
		void AccountScript(params IValue[] vals)
		{
			_rt.PushScript("Account", ScriptType.Dialog);
			_rt.PushUnans();
			TrueFalseValue member = _rt.GetVarValueAllowUnans<TrueFalseValue>("Member");
			bool isMember = member.IsAnswered && member.Value;
			_rt.GrayVar("Nickname", !isMember);
			_rt.HideVar("Secret", !isMember);
			_rt.RequireVar("Full Name");
			NumberValue age = _rt.GetVarValueAllowUnans<NumberValue>("Age");
			_rt.SetError(age.IsAnswered && age.Value < 18 ? new TextValue("Members must be 18 or older.") : TextValue.Unanswered);
			_rt.ConcealVar("Age", true);
			_rt.OmitVar("Secret", true);
			_rt.Clear("Plan");
			_rt.Add(new StaticTextEvaluator("Basic"), "Plan");
			if (isMember)
				_rt.Add(new StaticTextEvaluator("Gold|Gold plan"), "Plan");
			_rt.PopUnans();
			_rt.PopScript();
		}

		/// <summary>
		/// Ask Address: ASK Address (run by a script link as a popup interview).
		/// </summary>
		TextValue AskAddress(params IValue[] vals)
		{
			_rt.PushScript("Ask Address", ScriptType.Computation);
			_rt.AskVar("Address", false);
			_rt.PopScript();
			return TextValue.Unanswered;
		}

		/// <summary>
		/// Renewal: SET Renewed TO "yes" (asks nothing).
		/// </summary>
		TextValue Renewal(params IValue[] vals)
		{
			_rt.PushScript("Renewal", ScriptType.Computation);
			_rt.SetVarValue("Renewed", new TextValue("yes"));
			_rt.PopScript();
			return TextValue.Unanswered;
		}

		#region Component builders

		void Add(Component component)
		{
			_components.Add(component.Name, component);
		}

		static TextVariable Text(string name)
		{
			return new TextVariable(name, null, null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 1, 0, null, false);
		}

		static NumberVariable Number(string name)
		{
			return new NumberVariable(name, null, null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 0, null, 0.0, 0.0);
		}

		static DateVariable Date(string name)
		{
			return new DateVariable(name, null, null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left);
		}

		static ScriptLinkDialogElement Link(string name, string computation)
		{
			return new ScriptLinkDialogElement(name, null, LinkDisplayType.Button, LinkDisplayStyle.Text, LinkDisplayEnvironment.Server, 0, 0, null, new StaticTextEvaluator(name), computation);
		}

		static ComputedVariable Computation(string name, ComputationScriptEvaluatorDelegate<TextValue> script)
		{
			return new ComputedVariable(name, null, null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, false, false, false, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left,
				new ComputationScriptEvaluator<TextValue>(script), null);
		}

		Dialog Dlg(string name, DialogScriptEvaluator script, params string[] names)
		{
			List<IDialogItem> items = new List<IDialogItem>();
			foreach (string item in names)
				items.Add((IDialogItem)_components[item]);
			return new Dialog(name, new StaticTextEvaluator(name), null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left,
				new DialogItemList(items), script, RepeatType.None, false, true, false, null, null, 0,
				TrueFalseGroupType.None, false, PromptPosition.Left, false, 0, false, false, false, false, new VariablePlacement[names.Length], null, new VariableMap[names.Length]);
		}

		#endregion
	}
}
