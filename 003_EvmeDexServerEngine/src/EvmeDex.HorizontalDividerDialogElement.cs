/*
 * Dialog element for a horizontal divider: it keeps an optional caption evaluator, a font size and
 * a justification exactly as constructed, and reports its kind through Type.
 */
using System;

namespace EvmeDex.Server.Engine
{
	public class HorizontalDividerDialogElement : DialogElement
	{

		public HorizontalDividerDialogElement(string name, TextEvaluator titleEvaluator, TextEvaluator captionEvaluator, int fontSize, Justification justification)
			: base(name, titleEvaluator)
		{
			_captionEvaluator = captionEvaluator;
			_fontSize = fontSize;
			_justification = justification;
		}

		public override DialogItemType Type
		{
			get { return DialogItemType.HorizontalDividerDialogElement; }
		}

		public string EvaluateCaption()
		{
			// The caption is re-evaluated on every call rather than cached, and it is an empty
			// string when there is no evaluator.
			return _captionEvaluator == null ? string.Empty : _captionEvaluator.EvaluateText();
		}

		public int FontSize
		{
			get { return _fontSize; }
		}

		public Justification Justification
		{
			get { return _justification; }
		}

		private TextEvaluator _captionEvaluator;
		private int _fontSize;
		private Justification _justification;

	}
}
