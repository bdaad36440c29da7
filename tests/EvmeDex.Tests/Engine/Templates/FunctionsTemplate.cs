// Test template "Functions", written as the server would emit it: a dialog Order, a repeated dialog Items
// (name, price, tags) and a filter computation Costly (Item Price > 10) for REPEAT ... FILTER.
using System.Collections.Generic;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Tmpl_Functions
{
	public class Tmpl_Functions
	{
		readonly IRuntime _rt;
		/// <summary>
		/// Keyed by component name. Dictionary.Add throws on a repeated name, so each name can be
		/// added only once. GetComponents returns this same dictionary, not a copy.
		/// </summary>
		readonly Dictionary<string, Component> _components = new Dictionary<string, Component>();

		public Tmpl_Functions(IRuntime rt)
		{
			_rt = rt;
			Add(new TextVariable("Customer", null, null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 1, 0, null, false));
			Add(new TextVariable("Item Name", null, null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 1, 0, null, false));
			Add(new NumberVariable("Item Price", null, null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 2, null, 0.0, 0.0));
			Add(new MultipleChoiceVariable("Item Tags", null, null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left,
				new OptionList(new List<Option> { new Option("Red", null, null), new Option("Blue", null, null), new Option("Green", null, null) }), MultipleChoiceStyle.Checkboxes, false, null, null));
			// Dialogs are added after the variables they hold because Dlg looks each item up in
			// _components; building a dialog before its variables would throw
			// KeyNotFoundException.
			Add(Dlg("Order", RepeatType.None, "Customer"));
			Add(Dlg("Items", RepeatType.Series, "Item Name", "Item Price", "Item Tags"));
			// The evaluator only holds a delegate to the Costly method below, and Item Price is
			// read only when it runs, so this can come last.
			Add(new ComputedVariable("Costly", null, null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, false, false, false, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left,
				new ComputationScriptEvaluator<TrueFalseValue>(Costly), null));
		}

		public Dictionary<string, Component> GetComponents()
		{
			return _components;
		}

		/// <summary>
		/// ASK Order; ASK Items.
		/// </summary>
		public void Interview()
		{
			_rt.PushUnans();
			// Order is asked first, then the repeated Items dialog, both inside one
			// PushUnans/PopUnans pair.
			_rt.AskVar("Order", false);
			_rt.AskVar("Items", false);
			_rt.PopUnans();
		}

		/// <summary>
		/// Costly: RESULT = Item Price > 10.
		/// </summary>
		TrueFalseValue Costly(params IValue[] vals)
		{
			_rt.PushScript("Costly", ScriptType.Computation);
			_rt.PushUnans();
			NumberValue price = _rt.GetVarValue<NumberValue>("Item Price");
			// The result is Unanswered whenever the runtime's Unans flag is set after the read.
			// Otherwise the comparison is strict, so a price of 12.5 gives true and exactly 10
			// gives false.
			TrueFalseValue result = _rt.Unans ? TrueFalseValue.Unanswered : new TrueFalseValue(price.Value > 10);
			// Pops run in the reverse order of the pushes above, unanswered state first and script
			// last.
			_rt.PopUnans();
			_rt.PopScript();
			return result;
		}

		void Add(Component component)
		{
			_components.Add(component.Name, component);
		}

		Dialog Dlg(string name, RepeatType repeatType, params string[] names)
		{
			List<IDialogItem> items = new List<IDialogItem>();
			// Each name must already be registered and be an IDialogItem, or the lookup or the
			// cast throws. Items keep the order given in names.
			foreach (string item in names)
				items.Add((IDialogItem)_components[item]);
			// The placement and map arrays get one empty slot per item, and no data source is
			// passed.
			return new Dialog(name, new StaticTextEvaluator(name), null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left,
				new DialogItemList(items), null, repeatType, false, true, false, null, null, 0,
				TrueFalseGroupType.None, false, PromptPosition.Left, false, 0, false, false, false, false, new VariablePlacement[names.Length], null, new VariableMap[names.Length]);
		}
	}
}
