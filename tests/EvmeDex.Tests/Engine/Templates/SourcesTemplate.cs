// A template class written as the interview server would emit it for a template named "Sources": dialogs whose
// answers can be picked from an answer source (current answers, an external answer file, a custom data source),
// with the data-source entity types the server emitted beside it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EvmeDex.Server.Engine;
using ValueType = EvmeDex.Server.Engine.ValueType;

namespace EvmeDex.Server.Tmpl_Sources
{
	public class Tmpl_Sources
	{
		readonly IRuntime _rt;
		readonly Dictionary<string, Component> _components = new Dictionary<string, Component>();

		public Tmpl_Sources(IRuntime rt)
		{
			_rt = rt;
			Add(new TextVariable("Client Name", null, null, new StaticTextEvaluator("Name"), null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 1, 0, null, false));
			Add(new NumberVariable("Client Age", null, null, new StaticTextEvaluator("Age"), null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 0, null, 0.0, 0.0));
			Add(new DateVariable("Client Since", null, null, new StaticTextEvaluator("Since"), null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left));
			Add(new TrueFalseVariable("Is Member", null, null, new StaticTextEvaluator("Member?"), null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, false));
			Add(new TextVariable("Past Name", null, null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, false, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 1, 0, null, false));
			Add(new NumberVariable("Past Age", null, null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, false, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left, 0, null, 0.0, 0.0));

			AddDialog("Current Pick", new DataSource("Current Pick", "Current", DataSourceType.CurrentAnswerFile),
				new VariableMap("Past Name", ValueType.Text, BackfillType.BackfillNever), new VariableMap("Past Age", ValueType.Number, BackfillType.BackfillNever));
			AddDialog("File Pick", new DataSource("Clients", "Service", DataSourceType.AnswerFile), null, null, null, null);
			AddDialog("Custom Pick", new DataSource("Custom Clients", "Service", DataSourceType.Custom), null, null, null, null);
			AddDialog("File Twice", new DataSource("Regulars", "Service", DataSourceType.AnswerFile), null, null, null, null);
			AddDialog("File Down", new DataSource("Gone", "Service", DataSourceType.AnswerFile), null, null, null, null);
			AddDialog("Custom Down", new DataSource("Custom Gone", "Service", DataSourceType.Custom), null, null, null, null);
		}

		public Dictionary<string, Component> GetComponents()
		{
			return _components;
		}

		/// <summary>
		/// The template's interview script: ASK each dialog.
		/// </summary>
		public void Interview()
		{
			_rt.PushUnans();
			foreach (string dialog in new[] { "Current Pick", "File Pick", "Custom Pick", "File Twice", "File Down", "Custom Down" })
				_rt.AskVar(dialog, false);
			_rt.PopUnans();
		}

		void Add(Component component)
		{
			_components.Add(component.Name, component);
		}

		/// <summary>
		/// Adds a dialog over the first mappings.Length of Client Name, Client Age, Client Since, Is Member.
		/// </summary>
		void AddDialog(string name, DataSource dataSource, params VariableMap[] mappings)
		{
			List<IDialogItem> items = new[] { "Client Name", "Client Age", "Client Since", "Is Member" }.Take(mappings.Length).Select(n => (IDialogItem)_components[n]).ToList();
			Add(new Dialog(name, new StaticTextEvaluator(name), null, null, null, FieldWidth.Default, 0, ColumnWidth.Calculated, 0, true, true, true, AutoInterviewAction.Ignore, null, null, ' ', 0, MergeAlignment.Left,
				new DialogItemList(items), null, RepeatType.None, false, true, false, null, null, 0,
				TrueFalseGroupType.None, false, PromptPosition.Left, false, 0, false, false, false, false, new VariablePlacement[items.Count], dataSource, mappings));
		}
	}
}

namespace EvmeDex.Server.Tmpl_Sources.DataSources
{
	/// <summary>
	/// Base of the entity types: the public properties of T by name and their value types.
	/// </summary>
	public abstract class Entity<T> : EntityBase
	{
		static readonly Dictionary<string, PropertyInfo> s_properties = typeof(T).GetProperties().Where(p => p.GetIndexParameters().Length == 0).ToDictionary(p => p.Name);

		protected static ValueType TypeOf(string propertyName)
		{
			return GetValueType(GetPropertyInfo(s_properties, propertyName));
		}

		protected override Type EntityType
		{
			get { return typeof(T); }
		}

		protected override Dictionary<string, PropertyInfo> PropertyInformation
		{
			get { return s_properties; }
		}
	}

	/// <summary>
	/// Rows of the answer file data source "Clients".
	/// </summary>
	public class DataSourceClients : Entity<DataSourceClients>
	{
		public static ValueType GetPropertyType(string propertyName) { return TypeOf(propertyName); }
		public string PropClient_0020Name { get; set; }
		public double? PropClient_0020Age { get; set; }
		public DateTime? PropClient_0020Since { get; set; }
		public bool? PropIs_0020Member { get; set; }
	}

	/// <summary>
	/// Rows of the answer file data source "Gone", shaped as "Clients".
	/// </summary>
	public class DataSourceGone : DataSourceClients
	{
		public static new ValueType GetPropertyType(string propertyName) { return TypeOf(propertyName); }
	}

	/// <summary>
	/// Rows of the answer file data source "Regulars", shaped as "Clients".
	/// </summary>
	public class DataSourceRegulars : DataSourceClients
	{
		public static new ValueType GetPropertyType(string propertyName) { return TypeOf(propertyName); }
	}

	/// <summary>
	/// Rows of the custom data source "Service".
	/// </summary>
	public class Service : Entity<Service>
	{
		public static ValueType GetPropertyType(string propertyName) { return TypeOf(propertyName); }
		public string Client_0020Name { get; set; }
		public double? Client_0020Age { get; set; }
		public DateTime? Client_0020Since { get; set; }
		public bool? Is_0020Member { get; set; }
	}
}
