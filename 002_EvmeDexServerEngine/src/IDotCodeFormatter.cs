namespace EvmeDex.Server.Engine
{
	/// <summary>
	/// Accepts output from a dot code parser.
	/// </summary>
	public interface IDotCodeFormatter
	{
		// This method is called before the parser processes any input.
		void PreParse(IDotCodeParser parser);

		// This method is called after the parser has processed all input.
		void PostParse(IDotCodeParser parser);

		// This method is called when the parser has processed a raw text region (as opposed to a code).
		void WriteText(IDotCodeParser parser, string text);

		// Interprets a line break.
		void WriteLineBreak();

		// This method is called when the parser has processed a WebLink paired code.
		void WriteWebLink(IDotCodeParser parser, string linkUrl, string text);
	}
}
