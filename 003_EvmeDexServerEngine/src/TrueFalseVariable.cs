using System;

namespace EvmeDex.Server.Engine
{
	/// <summary>
	/// Represents an item that you can use in a dialog to prompt for true/false answers.
	/// </summary>
	public class TrueFalseVariable : Variable
	{
		/// <summary>
		/// Set only in the constructor with no setter, so the layout choice cannot change
		/// afterwards.
		/// </summary>
		private bool _trueFalseSameLine;

		/// <summary>
		/// Get whether to display the response buttons on the same line as the prompt.
		/// </summary>
		public bool TrueFalseSameLine { get { return _trueFalseSameLine; } }

		/// <summary>
		/// Type of DialogItem represented by this object.
		/// </summary>
		public override DialogItemType Type { get { return DialogItemType.TrueFalseVariable; } }

		/// <summary>
		/// Type of value this item accepts as a response.
		/// </summary>
		public override ValueType ValueType { get { return ValueType.TrueFalse; } }

		/// <summary>
		/// Construct a TrueFalseVariable object using the specified inputs.
		/// </summary>
		/// <param name="name">Name of this dialog item.</param>
		/// <param name="titleEvaluator">TextEvaluator used to evaluate the title of this item.</param>
		/// <param name="parent">Parent of this dialog item.</param>
		/// <param name="promptEvaluator">TextEvaluator used to evaluate the prompt of this item.</param>
		/// <param name="resource">Image resource used for this dialog item.</param>
		/// <param name="fieldWidth">Width of field in an assembly.</param>
		/// <param name="fieldWidthValue">Value of the assembly field width.</param>
		/// <param name="columnWidth">Column width used for this item.</param>
		/// <param name="columnWidthValue">Value of the column width.</param>
		/// <param name="askAutomatically">Whether or not this item should be asked automatically during an interview.</param>
		/// <param name="saveAnswer">Whether or not the given answer should be saved.</param>
		/// <param name="warnIfUnanswered">Whether or not to warn if breaking off an interview and this item is not answered.</param>
		/// <param name="autoInterviewAction">Action to take when Auto Interviewing.</param>
		/// <param name="defFormat">Default format of an answer.</param>
		/// <param name="defUnansText">Default unanswered text.</param>
		/// <param name="defFillChar">Default character to fill with.</param>
		/// <param name="defFieldWidth">Default amount of space to put between merged item and the next item.</param>
		/// <param name="defAlignment">Default alignment of merged item in an assembly.</param>
		/// <param name="trueFalseSameLine">Whether or not to display the prompt and buttons on the same line.</param>
		public TrueFalseVariable(string name, TextEvaluator titleEvaluator, Dialog parent, 
			TextEvaluator promptEvaluator, Resource resource, FieldWidth fieldWidth, int fieldWidthValue, 
			ColumnWidth columnWidth, int columnWidthValue, bool askAutomatically, bool saveAnswer, 
			bool warnIfUnanswered, AutoInterviewAction autoInterviewAction, string defFormat, 
			string defUnansText, char defFillChar, int defFieldWidth, MergeAlignment defAlignment, 
			bool trueFalseSameLine) : 
			base(name, titleEvaluator, parent, promptEvaluator, resource, fieldWidth, fieldWidthValue, 
			columnWidth, columnWidthValue, askAutomatically, saveAnswer, warnIfUnanswered, autoInterviewAction, 
			defFormat, defUnansText, defFillChar, defFieldWidth, defAlignment) 
		{ 
			// The only state this class adds; everything else is handed to the base unchanged.
			_trueFalseSameLine = trueFalseSameLine; 
		}
	}
}
