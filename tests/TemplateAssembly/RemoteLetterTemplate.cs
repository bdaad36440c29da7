// A template class as the interview server would emit it for the template "Remote Letter"; the tests download its
// assembly from their local server.
using System.Collections.Generic;
using EvmeDex.Server.Engine;

namespace EvmeDex.Server.Tmpl_Remote_0020Letter
{
	public class Tmpl_Remote_0020Letter
	{
		readonly IRuntime _rt;
		readonly Dictionary<string, Component> _components = new Dictionary<string, Component>();

		public Tmpl_Remote_0020Letter(IRuntime rt)
		{
			_rt = rt;
			TextVariable recipient = new TextVariable("Recipient", null, null, new StaticTextEvaluator("Recipient"), null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 1, 0, null, false);
			_components.Add(recipient.Name, recipient);
			Dialog letter = new Dialog("Letter", new StaticTextEvaluator("Letter"), null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left,
				new DialogItemList(new List<IDialogItem> { recipient }), null, RepeatType.None, false, true, false, null, null, 0,
				TrueFalseGroupType.None, false, PromptPosition.Left, false, 0, false, false, false, false, new VariablePlacement[1], null, new VariableMap[1]);
			_components.Add(letter.Name, letter);
		}

		public Dictionary<string, Component> GetComponents()
		{
			return _components;
		}

		/// <summary>
		/// ASK Letter, then INSERT the template "Addendum".
		/// </summary>
		public void Interview()
		{
			_rt.PushUnans();
			_rt.AskVar("Letter", false);
			_rt.ProcessTemplate("Addendum", null);
			_rt.PopUnans();
		}
	}
}
