/*
 * Represents a dialog: a Variable that owns an ordered list of child items and carries display and
 * repeat settings, which read-only properties return unchanged. When linkVariables is set, it
 * makes its answer-bearing children point back to it as Parent. While constructing, it scans the
 * children once and caches the index ranges of true/false groups. GetTrueFalseGroupNumber and
 * GetTrueFalseGroupBounds answer later queries from that cache. Nested dialogs count as true/false
 * items, which agrees with ValueType reporting TrueFalse.
 */
using System;

namespace EvmeDex.Server.Engine
{
	public class Dialog : Variable
	{

		#region Private Fields

		private DialogItemList _dialogItemList;
		private ScriptEvaluator _scriptEvaluator;
		private RepeatType _repeatType;
		private bool _isOnParent, _linkVariables, _alwaysStop;
		private TextEvaluator _repeatTitleEvaluator, _addIterationButtonTextEvaluator;
		private int _maxSpreadsheetRows;
		private TrueFalseGroupType _groupType;
		private bool _noneOfTheAbove;
		private PromptPosition _promptPosition;
		private bool _promptAlignLeft;
		private int _maxPromptWidth;
		private bool _hideIfVarsUnused;
		private bool _hideChildButtons;
		private bool _hideSpreadsheetButtons;
		private bool _trimEndmostIterations;
		private VariablePlacement[] _placement;
		private DataSource _dataSource;
		private VariableMap[] _mappings;
		
		/// <summary>
		/// Each tuple is an inclusive (first, last) index range into VariableList. The ranges are
		/// ascending and never overlap. The array is empty, never null, once construction finishes.
		/// </summary>
		private System.Tuple<int, int>[] _tfGroups;

		#endregion

		public Dialog(string name, TextEvaluator titleEvaluator, Dialog parent, TextEvaluator promptEvaluator, Resource resource, FieldWidth fieldWidth, int fieldWidthValue, ColumnWidth columnWidth, int columnWidthValue, bool askAutomatically, bool saveAnswer, bool warnIfUnanswered, AutoInterviewAction autoInterviewAction, string defFormat, string defUnansText, char defFillChar, int defFieldWidth, MergeAlignment defAlignment, DialogItemList dialogItemList, ScriptEvaluator scriptEvaluator, RepeatType repeatType, bool isOnParent, bool linkVariables, bool alwaysStop, TextEvaluator repeatTitleEvaluator, TextEvaluator addIterationButtonTextEvaluator, int maxSpreadsheetRows, TrueFalseGroupType groupType, bool noneOfTheAbove, PromptPosition promptPosition, bool promptAlignLeft, int maxPromptWidth, bool hideIfVarsUnused, bool hideChildButtons, bool hideSpreadsheetButtons, bool trimEndmostIterations, VariablePlacement[] placement, DataSource dataSource, VariableMap[] mappings)
			: base(name, titleEvaluator, parent, promptEvaluator, resource, fieldWidth, fieldWidthValue, columnWidth, columnWidthValue, askAutomatically, saveAnswer, warnIfUnanswered, autoInterviewAction, defFormat, defUnansText, defFillChar, defFieldWidth, defAlignment)
		{

			_dialogItemList = dialogItemList;

			// With linkVariables false, this constructor assigns no child's Parent.
			if (linkVariables)
			{
				// Link any immediate child variables to this dialog. This
				// establishes a two-way parent/child relationship between this
				// dialog and its immediate children. This enables child variables
				// to determine the location of their answer file information.
				foreach (IDialogItem child in _dialogItemList)
				{
					// Only item types that carry answers are re-parented; all other types fall
					// through the switch untouched.
					switch (child.Type)
					{
						case DialogItemType.TextVariable:
						case DialogItemType.NumberVariable:
						case DialogItemType.DateVariable:
						case DialogItemType.TrueFalseVariable:
						case DialogItemType.MultipleChoiceVariable:
						case DialogItemType.Dialog:
							child.Parent = this;
							break;
							// note: don't set parent for dialog items that don't have answers
					}
				}
			}

			_scriptEvaluator = scriptEvaluator;
			_repeatType = repeatType;
			_isOnParent = isOnParent;
			_linkVariables = linkVariables;
			_alwaysStop = alwaysStop;
			_repeatTitleEvaluator = repeatTitleEvaluator;
			_addIterationButtonTextEvaluator = addIterationButtonTextEvaluator;
			_maxSpreadsheetRows = maxSpreadsheetRows;
			_groupType = groupType;
			_noneOfTheAbove = noneOfTheAbove;
			_promptPosition = promptPosition;
			_promptAlignLeft = promptAlignLeft;
			_maxPromptWidth = maxPromptWidth;
			_hideIfVarsUnused = hideIfVarsUnused;
			_hideChildButtons = hideChildButtons;
			_hideSpreadsheetButtons = hideSpreadsheetButtons;
			_trimEndmostIterations = trimEndmostIterations;
			_placement = placement;
			_dataSource = dataSource;
			// Every field must be assigned before the grouping step below, because it reads
			// GroupType and VariableList.
			_mappings = mappings;

			// Cache true/false grouping structures.
			InitializeTrueFalseGrouping();
		}

		#region Public Properties

		public override DialogItemType Type
		{
			get { return DialogItemType.Dialog; }
		}

		public override EvmeDex.Server.Engine.ValueType ValueType
		{
			get { return EvmeDex.Server.Engine.ValueType.TrueFalse; }
		}

		public DialogItemList VariableList
		{
			get { return _dialogItemList; }
		}

		public void EvaluateScript()
		{
			if (_scriptEvaluator != null)
				_scriptEvaluator.EvaluateScript(new IValue[0]);
		}

		public RepeatType RepeatType
		{
			get { return _repeatType; }
		}

		public bool IsOnParent
		{
			get { return _isOnParent; }
		}

		public bool LinkVariables
		{
			get { return _linkVariables; }
		}

		public bool AlwaysStop
		{
			get { return _alwaysStop; }
		}

		public string EvaluateRepeatTitle()
		{
			if (_repeatTitleEvaluator == null)
				return String.Empty;
			else
				return _repeatTitleEvaluator.EvaluateText();
		}

		public string EvaluateAddIterationButtonText()
		{
			if (_addIterationButtonTextEvaluator == null)
				return String.Empty;
			else
				return _addIterationButtonTextEvaluator.EvaluateText();
		}

		public int MaxSpreadsheetRows
		{
			get { return _maxSpreadsheetRows; }
		}

		public TrueFalseGroupType GroupType
		{
			get { return _groupType; }
		}

		public bool NoneOfTheAbove
		{
			get { return _noneOfTheAbove; }
		}

		public PromptPosition PromptPosition
		{
			get { return _promptPosition; }
		}

		public bool PromptAlignLeft
		{
			get { return _promptAlignLeft; }
		}

		public int MaxPromptWidth
		{
			get { return _maxPromptWidth; }
		}

		public bool HideIfVarsUnused
		{
			get { return _hideIfVarsUnused; }
		}

		public bool HideChildButtons
		{
			get { return _hideChildButtons; }
		}

		public bool HideSpreadsheetButtons
		{
			get { return _hideSpreadsheetButtons; }
		}

		public bool TrimEndmostIterations
		{
			get { return _trimEndmostIterations; }
		}

		public VariablePlacement[] Placement
		{
			get { return _placement; }
		}

		public DataSource DataSource
		{
			get { return _dataSource; }
		}

		public VariableMap[] Mappings
		{
			get { return _mappings; }
		}

		public bool IsRepeated
		{
			// Any RepeatType other than None counts as repeated.
			get { return !(_repeatType == EvmeDex.Server.Engine.RepeatType.None); }
		}

		/// <summary>
		/// This is 0 when grouping is off or no true/false child exists.
		/// </summary>
		public int TrueFalseGroupCount { get { return _tfGroups.Length; } }

		#endregion

		#region Public Methods

		/// <summary>
		/// Returns the position of the group containing varIndex in _tfGroups, or -1. Children that
		/// are neither true/false nor dialogs get -1 even when they lie inside a MultipleSelect
		/// span.
		/// </summary>
		public int GetTrueFalseGroupNumber(int varIndex)
		{
			if (_tfGroups.Length > 0)
			{
				IDialogItem d = VariableList[varIndex];
				if (d.Type != DialogItemType.TrueFalseVariable && d.Type != DialogItemType.Dialog)
					return -1;
				for (int t = 0; t < _tfGroups.Length; t++)
				{
					// Groups are ascending, so the first group ending at or after varIndex is the
					// only candidate. If that group starts after varIndex, the index sits in a
					// gap. Example: groups (1,2),(4,4) and varIndex 2 give group 0, while varIndex
					// 3 stops at (4,4) and returns -1.
					if (varIndex <= _tfGroups[t].Item2)
					{
						if (varIndex < _tfGroups[t].Item1)
							break;
						return t;
					}
				}
			}
			// return -1 if the index falls outside a true/false group
			return -1;
		}

		/// <summary>
		/// Unlike GetTrueFalseGroupNumber, this makes no type check, so any index inside a span
		/// gets that span's bounds.
		/// </summary>
		public void GetTrueFalseGroupBounds(int varIndex, out int groupBegin, out int groupEnd)
		{
			if (_tfGroups.Length > 0)
			{
				foreach (System.Tuple<int, int> bounds in _tfGroups)
				{
					if (varIndex <= bounds.Item2)
					{
						if (varIndex < bounds.Item1)
							break;
						groupBegin = bounds.Item1;
						groupEnd = bounds.Item2;
						return;
					}
				}
			}
			// return -1,-1 if the index falls outside a true/false group
			groupBegin = groupEnd = -1;
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Builds _tfGroups in one of two ways. MultipleSelect makes a single span. Any other
		/// non-None type makes runs of adjacent true/false items.
		/// </summary>
		private void InitializeTrueFalseGrouping()
		{
			// Calculate when groups of contiguous true/false child variables begin and end.

			// If variable grouping is disabled, set tfGroups to 0 and terminate.
			if (GroupType == TrueFalseGroupType.None)
			{
				_tfGroups = new System.Tuple<int, int>[0];
				return;
			}

			// Cache the number of child variables.
			System.Collections.Generic.List<System.Tuple<int, int>> tfg = new System.Collections.Generic.List<System.Tuple<int, int>>();
			int count = VariableList.Count, start = -1, end = -1;
			IDialogItem v;

			// MultipleSelect makes one span from the first to the last true/false or dialog child,
			// even when other item types lie between them.
			if (GroupType == TrueFalseGroupType.MultipleSelect)
			{
				// Find the first true/false child variable.
				start = 0;
				for (; start < count; start++)
				{
					v = VariableList[start];
					if (v.Type == DialogItemType.TrueFalseVariable || v.Type == DialogItemType.Dialog)
						break;
				}
				// Find the last true/false child variable.
				end = count - 1;
				// The loop stops at start, so a single true/false child gives (start, start). With
				// no such child, start equals count and end is count - 1, so no group is added. An
				// empty list gives start 0 and end -1, which also adds nothing.
				for (; end > start; end--)
				{
					v = VariableList[end];
					if (v.Type == DialogItemType.TrueFalseVariable || v.Type == DialogItemType.Dialog)
						break;
				}
				// Only store the group if a true/false variable was found.
				if (end >= start)
					tfg.Add(new System.Tuple<int, int>(start, end));
			}
			else
			{
				// Enumerate all child variables, locating groups of contiguous true/false child variables.
				for (int i = 0; i < count; i++)
				{
					v = VariableList[i];
					if (start < 0)
					{
						// The && binds tighter than ||, so a dialog can open a group only when it
						// is not IsOnParent, but a true/false variable always can.
						if (v.Type == DialogItemType.TrueFalseVariable || v.Type == DialogItemType.Dialog && !((Dialog)v).IsOnParent)
							start = end = i;
					}
					else
					{
						// Once a group is open, any dialog extends it, whether or not it is
						// IsOnParent.
						if (v.Type == DialogItemType.TrueFalseVariable || v.Type == DialogItemType.Dialog)
							end = i;
						else
						{
							// Any other item closes the run. Example: [Text, TF, TF, Text, TF]
							// gives (1,2) here, and the trailing (4,4) is added after the loop.
							tfg.Add(new System.Tuple<int, int>(start, end));
							start = end = -1;
						}
					}
				}
				// Capture the last group if still processing one.
				if (start >= 0)
					tfg.Add(new System.Tuple<int, int>(start, end));
			}

			_tfGroups = tfg.ToArray();
		}

		#endregion
	}

}
