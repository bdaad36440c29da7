/*
 * Describes a multiple-choice question variable: the options it offers, its display style, whether
 * answers outside the list are allowed, and its default answer. MultipleSelect works out from the
 * style whether more than one choice may be held. ReconcileOptions brings a stored answer back in
 * line with an option list. It drops choices that are no longer offered, keeps only the first
 * choice for single-select styles, and makes the answer unanswered when nothing survives.
 */
using System.Windows;
using System;
using System.Collections.Generic;

namespace EvmeDex.Server.Engine {
	public class MultipleChoiceVariable : Variable {
		#region Fields

		private OptionList _optionList;
		private MultipleChoiceStyle _style;
		private bool _otherAllowed;
		private string _defaultMergeList;
		private string[] _defaultValue;

		#endregion

		#region Constructors

		public MultipleChoiceVariable(string name,
			TextEvaluator titleEvaluator,
			Dialog parent,
			TextEvaluator promptEvaluator,
			Resource resource,
			FieldWidth fieldWidth,
			int fieldWidthValue,
			ColumnWidth columnWidth,
			int columnWidthValue,
			bool askAutomatically,
			bool saveAnswer,
			bool warnIfUnanswered,
			AutoInterviewAction autoInterviewAction,
			string defFormat,
			string defUnansText,
			char defFillChar,
			int defFieldWidth,
			MergeAlignment defAlignment,
			OptionList optionList,
			MultipleChoiceStyle style,
			bool otherAllowed,
			string defaultMergeList,
			string[] defaultValue)
			: base(name,
				titleEvaluator,
				parent,
				promptEvaluator,
				resource,
				fieldWidth,
				fieldWidthValue,
				columnWidth,
				columnWidthValue,
				askAutomatically,
				saveAnswer,
				warnIfUnanswered,
				autoInterviewAction,
				defFormat,
				defUnansText,
				defFillChar,
				defFieldWidth,
				defAlignment) {
			_optionList = optionList;
			_style = style;
			_otherAllowed = otherAllowed;
			_defaultMergeList = defaultMergeList;
			_defaultValue = defaultValue;
			}

		#endregion

		#region Public Properties

		public override DialogItemType Type {
			get {
				return DialogItemType.MultipleChoiceVariable;
				}
			}

		public override ValueType ValueType {
			get {
				return EvmeDex.Server.Engine.ValueType.MultipleChoice;
				}
			}

		public OptionList OptionList {
			get {
				return _optionList;
				}
			}

		public MultipleChoiceStyle Style {
			get {
				return _style;
				}
			}

		public bool OtherAllowed {
			get {
				return _otherAllowed;
				}
			}

		public string DefaultMergeList {
			get {
				return _defaultMergeList;
				}
			}

		public string[] DefaultValue {
			get {
				return _defaultValue;
				}
			}

		/// <summary>
		/// True only for the three checkbox or multiple-selection list styles. Every other style
		/// holds at most one choice, which is why ReconcileOptions stops after the first kept
		/// choice.
		/// </summary>
		public bool MultipleSelect {
			get {
				return _style == MultipleChoiceStyle.Checkboxes ||
					_style == MultipleChoiceStyle.CheckboxGrid ||
					_style == MultipleChoiceStyle.MultipleSelList;
				}
			}
		#endregion

		#region Public Methods

		/// <summary>
		/// Returns true when value was replaced. A null optionList means this variable's own list.
		/// Example: single-select, options A and B, other not allowed, answer [C, A]. C is dropped,
		/// A is kept and the loop stops, and the result count 1 differs from 2, so value becomes
		/// [A].
		/// </summary>
		public bool ReconcileOptions(ref MultipleChoiceValue value, OptionList optionList) {
			bool changed = false;
			// An answered value with no choices is reset to unanswered, so the block below skips
			// it.
			if (value.IsAnswered && value.Choices.Length == 0)
			{
				value = MultipleChoiceValue.Unanswered;
				changed = true;
			}
			if (value.IsAnswered) {
				bool multiple = MultipleSelect;
				// With single-select and other allowed, the first choice is kept even when it is
				// not in the list. With multiple-select and other allowed, unmatched choices are
				// still dropped, but "None of the Above" is noted.
				bool singleOther = !multiple && OtherAllowed;
				bool multipleOther = multiple && OtherAllowed;

				if (optionList == null)
					optionList = this.OptionList;
				List<string> result = new List<string>(multiple ? optionList.Count : 1);
				bool foundNone = false;

				// Remove any non-matching selections
				foreach (string choice in value.Choices) {
					// An empty option list accepts every choice. Name lookups use the list's
					// case-insensitive index.
					if (singleOther || optionList.Count == 0 || optionList.IndexOf(choice) >= 0) {
						result.Add(choice);
						if (!multiple)
							break;
						continue;
						}
					else if (multipleOther && choice == "None of the Above")
						foundNone = true;
					}

				// Check for special case where only "None of the Above" is allowed
				if (result.Count == 0 && foundNone == true) {
					// When every choice was dropped but "None of the Above" was among them, it
					// survives as the only answer rather than the value becoming unanswered.
					result.Add("None of the Above");
					}

				if (result.Count == 0) {
					value = MultipleChoiceValue.Unanswered;
					changed = true;
					}
				else if (result.Count != value.Choices.Length) {
					value = new MultipleChoiceValue(result.ToArray());
					changed = true;
					}
				}
			return changed;
			}
		#endregion
		}
	}
