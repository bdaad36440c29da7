// A template class written as the interview server would emit it for a template named "Demo": the server
// compiled each template into such a class (namespace EvmeDex.Server.Tmpl_<name>, class Tmpl_<name>) and the
// engine loaded it by name. The server is not here; this hand-written class takes its place for the example.
using System.Collections.Generic;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Tmpl_Demo
{
	/// <summary>
	/// Holds the Demo template's components by name and runs its interview through the IRuntime it
	/// is given. The scripts are private methods passed to the components as delegates, and each
	/// reads or sets answers only through that runtime.
	/// </summary>
	public class Tmpl_Demo
	{
		readonly IRuntime _rt;
		/// <summary>
		/// Keyed by component name. Add fills it and Items reads from it, so any variable a dialog
		/// lists must be added before that dialog.
		/// </summary>
		readonly Dictionary<string, Component> _components = new Dictionary<string, Component>();

		public Tmpl_Demo(IRuntime rt)
		{
			_rt = rt;
			// Order matters: Items looks up names already in the table, so adding a dialog before
			// its variables would throw KeyNotFoundException.
			Add(new TextVariable("Client Name", null, null, new StaticTextEvaluator("Client name"), null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 1, 0, null, false));
			Add(new NumberVariable("Client Age", null, null, new StaticTextEvaluator("Age"), null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 0, null, 0.0, 120.0));
			Add(new DateVariable("Start Date", null, null, new StaticTextEvaluator("Start date"), null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left));
			Add(new TrueFalseVariable("Is Married", null, null, new StaticTextEvaluator("Married?"), null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, false));
			Add(new MultipleChoiceVariable("Colour", null, null, new StaticTextEvaluator("Favourite colour"), null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left,
				new OptionList(new List<Option> { new Option("Red", null, null), new Option("Blue", null, null), new Option("Green", null, null) }), MultipleChoiceStyle.RadioButtons, false, null, null));
			// The placement and map arrays have one slot per listed item (five here), all left
			// null. MainScript runs as this dialog's script.
			Add(new Dialog("Main", new StaticTextEvaluator("Client"), null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left,
				Items("Client Name", "Client Age", "Start Date", "Is Married", "Colour"), new DialogScriptEvaluator(MainScript), RepeatType.None, false, true, false, null, null, 0,
				TrueFalseGroupType.None, false, PromptPosition.Left, false, 0, false, false, false, false, new VariablePlacement[5], null, new VariableMap[5]));

			Add(new TextVariable("Child Name", null, null, new StaticTextEvaluator("Child's name"), null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 1, 0, null, false));
			Add(new NumberVariable("Child Age", null, null, new StaticTextEvaluator("Child's age"), null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 0, null, 0.0, 0.0));
			// A repeated dialog with no script; its two variables get one answer per repeat
			// iteration.
			Add(new Dialog("Children", new StaticTextEvaluator("Children"), null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left,
				Items("Child Name", "Child Age"), null, RepeatType.Series, false, true, false, null, null, 0,
				TrueFalseGroupType.None, false, PromptPosition.Left, false, 0, false, false, false, false, new VariablePlacement[2], null, new VariableMap[2]));

			// Has no prompt and is not asked. CountChildren sets its value.
			Add(new NumberVariable("Number Of Children", null, null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, false, true, false, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 0, null, 0.0, 0.0));
			Add(new ComputedVariable("Count Children", null, null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, false, false, false, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left,
				new ComputationScriptEvaluator<NumberValue>(CountChildren), null));
		}

		/// <summary>
		/// Returns the live table, not a copy, so a caller's changes affect this template.
		/// </summary>
		public Dictionary<string, Component> GetComponents()
		{
			return _components;
		}

		/// <summary>
		/// The template's interview script: ASK Main, ASK Children, then the computation.
		/// </summary>
		public void Interview()
		{
			// Every PushUnans here has a matching PopUnans, and the same holds in each script.
			_rt.PushUnans();
			_rt.AskVar("Main", false);
			// Children is asked before the computation runs, so the count covers every iteration
			// entered.
			_rt.AskVar("Children", false);
			((ComputedVariable)_components["Count Children"]).EvaluateScript();
			_rt.PopUnans();
		}

		/// <summary>
		/// Main's dialog script: GRAY Colour when Is Married is answered false.
		/// </summary>
		void MainScript(params IValue[] vals)
		{
			// The pushes are undone in reverse order: unanswered state first, then the script.
			_rt.PushScript("Main", ScriptType.Dialog);
			_rt.PushUnans();
			// Reading with AllowUnans lets an unanswered question come back as Unanswered instead
			// of failing.
			TrueFalseValue married = _rt.GetVarValueAllowUnans<TrueFalseValue>("Is Married");
			// TrueFalseValue.Value throws when unanswered, so IsAnswered is checked first.
			// Unanswered or true leaves Colour ungrayed; only an answer of false grays it.
			_rt.GrayVar("Colour", married.IsAnswered && !married.Value);
			_rt.PopUnans();
			_rt.PopScript();
		}

		/// <summary>
		/// Count Children: SET Number Of Children TO COUNT( Children ).
		/// </summary>
		NumberValue CountChildren(params IValue[] vals)
		{
			_rt.PushScript("Count Children", ScriptType.Computation);
			_rt.PushUnans();
			// The empty index array counts at the top level, outside any repeat.
			NumberValue n = _rt.Count("Children", new NumberValue[0]);
			_rt.SetVarValue("Number Of Children", n);
			_rt.PopUnans();
			_rt.PopScript();
			// The count is both stored in Number Of Children and returned as the computation's
			// result.
			return n;
		}

		void Add(Component component)
		{
			// Dictionary.Add throws ArgumentException on a duplicate name, so names must be
			// unique.
			_components.Add(component.Name, component);
		}

		DialogItemList Items(params string[] names)
		{
			List<IDialogItem> items = new List<IDialogItem>();
			foreach (string name in names)
				items.Add((IDialogItem)_components[name]);
			return new DialogItemList(items);
		}
	}
}
