// Test template "Answers", written as the interview server would emit it: a dialog with a patterned text, a number
// with only a lower bound and a multiple choice that allows Other; a single-select and a multiple-select
// true/false group, each with None of the Above.
using System.Collections.Generic;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Tmpl_Answers
{
	public class Tmpl_Answers
	{
		readonly IRuntime _rt;
		readonly Dictionary<string, Component> _components = new Dictionary<string, Component>();

		public Tmpl_Answers(IRuntime rt)
		{
			_rt = rt;
			Add(new TextVariable("Phone", null, null, new StaticTextEvaluator("Phone"), null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 1, 0, "(999) 999-9999", false));
			Add(new NumberVariable("Weight", null, null, new StaticTextEvaluator("Weight"), null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 1, null, 10.0, 0.0));
			Add(new MultipleChoiceVariable("Fruit", null, null, new StaticTextEvaluator("Fruit"), null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left,
				new OptionList(new List<Option> { new Option("Apple", null, null), new Option("Pear", null, null) }), MultipleChoiceStyle.RadioButtons, true, null, null));
			AddDialog("Contact", TrueFalseGroupType.None, "Phone", "Weight", "Fruit");
			AddDialog("Pets", TrueFalseGroupType.SingleSelect, TrueFalse("Has Dog"), TrueFalse("Has Cat"));
			AddDialog("Hobbies", TrueFalseGroupType.MultipleSelect, TrueFalse("Reads"), TrueFalse("Swims"));
		}

		public Dictionary<string, Component> GetComponents()
		{
			return _components;
		}

		/// <summary>
		/// ASK Contact, ASK Pets, ASK Hobbies.
		/// </summary>
		public void Interview()
		{
			_rt.PushUnans();
			_rt.AskVar("Contact", false);
			_rt.AskVar("Pets", false);
			_rt.AskVar("Hobbies", false);
			_rt.PopUnans();
		}

		string TrueFalse(string name)
		{
			Add(new TrueFalseVariable(name, null, null, new StaticTextEvaluator(name), null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, false));
			return name;
		}

		/// <summary>
		/// A dialog of the named items; a grouped one gets None of the Above.
		/// </summary>
		void AddDialog(string name, TrueFalseGroupType groupType, params string[] names)
		{
			List<IDialogItem> items = new List<IDialogItem>();
			foreach (string item in names)
				items.Add((IDialogItem)_components[item]);
			Add(new Dialog(name, new StaticTextEvaluator(name), null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left,
				new DialogItemList(items), null, RepeatType.None, false, true, false, null, null, 0,
				groupType, groupType != TrueFalseGroupType.None, PromptPosition.Left, false, 0, false, false, false, false, new VariablePlacement[names.Length], null, new VariableMap[names.Length]));
		}

		void Add(Component component)
		{
			_components.Add(component.Name, component);
		}
	}
}
