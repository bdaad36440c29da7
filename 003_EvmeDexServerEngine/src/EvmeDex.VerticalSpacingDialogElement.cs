/*
 * Dialog element carrying only an integer spacing amount, stored unchecked at construction, plus
 * the inherited name and title.
 */
using System;

namespace EvmeDex.Server.Engine
{
	public class VerticalSpacingDialogElement : DialogElement
	{

		public VerticalSpacingDialogElement(string name, TextEvaluator titleEvaluator, int spacing)
			: base(name, titleEvaluator)
		{
			_spacing = spacing;
		}

		public override DialogItemType Type
		{
			get { return DialogItemType.VerticalSpacingDialogElement; }
		}

		public int Spacing
		{
			get { return _spacing; }
		}

		private int _spacing;

	}
}
