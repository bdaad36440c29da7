/*
 * Link dialog element that forwards all display settings to the link base and adds one string, the
 * computed variable name, which it keeps as given and exposes read-only. Type reports it as a
 * script link.
 */
using System;

namespace EvmeDex.Server.Engine
{
	public class ScriptLinkDialogElement : LinkDialogElement
	{

		public ScriptLinkDialogElement(string name, TextEvaluator titleEvaluator, LinkDisplayType linkDisplayType, LinkDisplayStyle linkDisplayStyle,
										LinkDisplayEnvironment linkDisplayEnvironment, int buttonWidth, int buttonHeight, string imageFile, TextEvaluator captionEvaluator,
										string computedVariableName)
			: base(name, titleEvaluator, linkDisplayType, linkDisplayStyle, linkDisplayEnvironment, buttonWidth, buttonHeight, imageFile, captionEvaluator)
		{
			// Stored as given, and null is accepted.
			_computedVariableName = computedVariableName;
		}

		public override DialogItemType Type
		{
			get { return DialogItemType.ScriptLinkDialogElement; }
		}

		public string ComputedVariableName
		{
			get { return _computedVariableName; }
		}

		private string _computedVariableName;

	}
}
