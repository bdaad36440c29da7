/*
 * Dialog element whose body text comes from an optional evaluator, re-run on each EvaluateText
 * call and empty when absent, together with a DisplayTextIn setting fixed at construction.
 */
using System;

namespace EvmeDex.Server.Engine
{
	public class TextDialogElement : DialogElement
	{

		public TextDialogElement(string name, TextEvaluator titleEvaluator, TextEvaluator textEvaluator, DisplayTextIn displayTextIn)
			: base(name, titleEvaluator)
		{
			_textEvaluator = textEvaluator;
			_displayTextIn = displayTextIn;
		}

		public override DialogItemType Type
		{
			get { return DialogItemType.TextDialogElement; }
		}

		public string EvaluateText()
		{
			// This is separate from the inherited EvaluateTitle, which uses the title evaluator.
			return _textEvaluator == null ? string.Empty : _textEvaluator.EvaluateText();
		}

		public DisplayTextIn DisplayTextIn
		{
			get { return _displayTextIn; }
		}

		private TextEvaluator _textEvaluator;
		private DisplayTextIn _displayTextIn;

	}
}
