/*
 * Variable holds the settings shared by dialog items that take an answer: parent dialog, prompt,
 * resource, field and column widths, interview flags and default merge formatting. Every field
 * here but _parent is fixed by the constructor and exposed read-only, while Parent alone has a
 * setter. Subclasses supply only Type and ValueType, as DateVariable does by passing every
 * argument straight to the base constructor and reporting a date type.
 */
namespace EvmeDex.Server.Engine
{
	// Abstract base for value-based items
	public abstract class Variable : Component, IDialogItem
	{
		/// <summary>
		/// The only field here with a setter, so the owning dialog can be changed after
		/// construction.
		/// </summary>
		private Dialog _parent;
		/// <summary>
		/// May be null; EvaluatePrompt then returns an empty string instead of calling it.
		/// </summary>
		private TextEvaluator _promptEvaluator;
		private Resource _resource;
		/// <summary>
		/// FieldWidth pairs with _fieldWidthValue, and ColumnWidth with _columnWidthValue; each
		/// enum and its int are stored separately and are not checked against each other.
		/// </summary>
		private FieldWidth _fieldWidth;
		private int _fieldWidthValue;
		private ColumnWidth _columnWidth;
		private int _columnWidthValue;
		private bool _askAutomatically;
		private bool _saveAnswer;
		private bool _warnIfUnanswered;
		private AutoInterviewAction _autoInterviewAction;
		/// <summary>
		/// The _def fields carry default answer formatting (format string, unanswered text, fill
		/// character, field width and alignment), stored as given.
		/// </summary>
		private string _defFormat;
		private string _defUnansText;
		private char _defFillChar;
		private int _defFieldWidth;
		private MergeAlignment _defAlignment;

		// Base constructor
		public Variable(string name, TextEvaluator titleEvaluator, Dialog parent, TextEvaluator promptEvaluator, 
			Resource resource, FieldWidth fieldWidth, int fieldWidthValue, ColumnWidth columnWidth, 
			int columnWidthValue, bool askAutomatically, bool saveAnswer, bool warnIfUnanswered, 
			AutoInterviewAction autoInterviewAction, string defFormat, string defUnansText, 
			char defFillChar, int defFieldWidth, MergeAlignment defAlignment) : 
			base(name, titleEvaluator) 
		{
			_parent = parent;
			_promptEvaluator = promptEvaluator;
			_resource = resource;
			_fieldWidth = fieldWidth;
			_fieldWidthValue = fieldWidthValue;
			_columnWidth = columnWidth;
			_columnWidthValue = columnWidthValue;
			_askAutomatically = askAutomatically;
			_saveAnswer = saveAnswer;
			_warnIfUnanswered = warnIfUnanswered;
			_autoInterviewAction = autoInterviewAction;
			_defFormat = defFormat;
			_defUnansText = defUnansText;
			_defFillChar = defFillChar;
			_defFieldWidth = defFieldWidth;
			_defAlignment = defAlignment;
		}
		public Dialog Parent {
			get { return _parent; }
			set { _parent = value; }
		}
		/// <summary>
		/// Evaluates the prompt on each call, so a dynamic evaluator can give different text each
		/// time; a missing evaluator gives an empty string rather than null.
		/// </summary>
		public string EvaluatePrompt()
		{
			if (_promptEvaluator == null)
				return string.Empty;
			return _promptEvaluator.EvaluateText();
		}
		public Resource Resource {
			get { return _resource; }
		}
		public FieldWidth FieldWidth {
			get { return _fieldWidth; }
		}
		public int FieldWidthValue {
			get { return _fieldWidthValue; }
		}
		public ColumnWidth ColumnWidth {
			get { return _columnWidth; }
		}
		public int ColumnWidthValue {
			get { return _columnWidthValue; }
		}
		public bool AskAutomatically {
			get { return _askAutomatically; }
		}
		public bool SaveAnswer {
			get { return _saveAnswer; }
		}
		public bool WarnIfUnanswered {
			get { return _warnIfUnanswered; }
		}
		public AutoInterviewAction AutoInterviewAction {
			get { return _autoInterviewAction; }
		}
		public string DefFormat {
			get { return _defFormat; }
		}
		public string DefUnansText {
			get { return _defUnansText; }
		}
		public char DefFillChar {
			get { return _defFillChar; }
		}
		public int DefFieldWidth {
			get { return _defFieldWidth; }
		}
		public MergeAlignment DefAlignment {
			get { return _defAlignment; }
		}
		/// <summary>
		/// Each subclass names its item kind and the answer type it accepts; DateVariable below
		/// returns DateVariable and Date.
		/// </summary>
		public abstract DialogItemType Type { get; }
		public abstract ValueType ValueType { get; }
	}
	// Interview item for entering date answers
	public class DateVariable : Variable
	{
		public DateVariable(string name, TextEvaluator titleEvaluator, Dialog parent, TextEvaluator promptEvaluator, 
			Resource resource, FieldWidth fieldWidth, int fieldWidthValue, ColumnWidth columnWidth, 
			int columnWidthValue, bool askAutomatically, bool saveAnswer, bool warnIfUnanswered, 
			AutoInterviewAction autoInterviewAction, string defFormat, string defUnansText, 
			char defFillChar, int defFieldWidth, MergeAlignment defAlignment) : 
			base(name, titleEvaluator, parent, promptEvaluator, resource, fieldWidth, fieldWidthValue, columnWidth, 
			columnWidthValue, askAutomatically, saveAnswer, warnIfUnanswered, autoInterviewAction, defFormat, 
			defUnansText, defFillChar, defFieldWidth, defAlignment) {}

		public override DialogItemType Type {
			get { return DialogItemType.DateVariable; }
		}
		public override ValueType ValueType {
			get { return ValueType.Date; }
		}
	}
}
