// Test template "Formatting", written as the server would emit it: preferences, a dialog Bill with help
// resources, a prompt merging another answer, and variables of each type for merge formats.
using System.Collections.Generic;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Tmpl_Formatting
{
	/// <summary>
	/// Builds the Formatting components in its constructor and hands them out by name; Interview
	/// asks the single dialog Bill.
	/// </summary>
	public class Tmpl_Formatting
	{
		/// <summary>
		/// Runtime through which Interview and the prompt merges run.
		/// </summary>
		readonly IRuntime _rt;
		/// <summary>
		/// Components keyed by name; the dialog looks its items up here, so the items must be added
		/// first.
		/// </summary>
		readonly Dictionary<string, Component> _components = new Dictionary<string, Component>();

		public Tmpl_Formatting(IRuntime rt)
		{
			_rt = rt;
			// Preferences are stored as components under their parenthesized names.
			Add(new Preference("(UNANSWERED VAR PLACEHOLDER)", null, "[Variable]"));
			Add(new Preference("(HELP BUTTON TEXT)", null, "More help"));
			Add(new Preference("(MAX_REPEAT_COUNT)", null, "40"));
			Add(new Preference("(SERVER_INITIAL_RESOURCE_PANE)", null, "TRUE"));
			// Client's resource pane text is built on each evaluation and merges the Amount answer
			// in bold.
			Add(new TextVariable("Client", null, null, null, new Resource(ResourceType.Text, ResourceLocation.ResourcePane, new DynamicTextEvaluator(() => "Who owes «.b»" + Merge<NumberValue>("Amount") + "«.be»?"), null),
				FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 1, 0, null, false));
			// Amount's prompt merges Client the same way, so each prompt shows the other's current
			// answer.
			Add(new NumberVariable("Amount", null, null, new DynamicTextEvaluator(() => "Amount owed by «.b»" + Merge<TextValue>("Client") + "«.be»"), null,
				FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 2, null, 0.0, 0.0));
			Add(new DateVariable("Due", null, null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left));
			Add(new TrueFalseVariable("Paid", null, null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, false));
			Add(new MultipleChoiceVariable("Colours", null, null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left,
				new OptionList(new List<Option> { new Option("Red", null, null), new Option("Blue", null, null), new Option("Green", null, null) }), MultipleChoiceStyle.Checkboxes, false, null, null));
			Add(new TextVariable("Note", null, null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, "(no note)", ' ', 0, MergeAlignment.Left, 1, 0, null, false));
			// Bill's items in order; each name must already be in _components, or the lookup
			// throws.
			string[] names = { "Client", "Amount", "Due", "Paid", "Colours", "Note" };
			List<IDialogItem> items = new List<IDialogItem>();
			foreach (string name in names)
				items.Add((IDialogItem)_components[name]);
			// Bill's own resource text shows in the resource pane; the placement and map arrays
			// have one empty slot per item.
			Add(new Dialog("Bill", new StaticTextEvaluator("Bill"), null, null, new Resource(ResourceType.Text, ResourceLocation.ResourcePane, new StaticTextEvaluator("Fill in «.i»every«.ie» field."), null),
				FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left,
				new DialogItemList(items), null, RepeatType.None, false, true, false, null, null, 0,
				TrueFalseGroupType.None, false, PromptPosition.Left, false, 0, false, false, false, false, new VariablePlacement[names.Length], null, new VariableMap[names.Length]));
		}

		public Dictionary<string, Component> GetComponents()
		{
			return _components;
		}

		/// <summary>
		/// ASK Bill.
		/// </summary>
		public void Interview()
		{
			// ASK Bill runs inside its own Unans scope, which is popped after the ask.
			_rt.PushUnans();
			_rt.AskVar("Bill", false);
			_rt.PopUnans();
		}

		/// <summary>
		/// A merge field «name» with the variable's own format.
		/// </summary>
		string Merge<T>(string name) where T : IValue
		{
			// The push and pop keep the merge's Unans state apart from the prompt evaluating it;
			// GetVarValueAllowUnans accepts an unanswered value, and FormatValue gets no explicit
			// format.
			_rt.PushUnans();
			string text = _rt.FormatValue(_rt.GetVarValueAllowUnans<T>(name), name, null, null);
			_rt.PopUnans();
			return text;
		}

		/// <summary>
		/// Dictionary.Add throws on a repeated name, so every component name must be unique.
		/// </summary>
		void Add(Component component)
		{
			_components.Add(component.Name, component);
		}
	}
}
