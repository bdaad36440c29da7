namespace EvmeDex.Server.Engine
{
	/// <summary>
	/// Specifies the formatting context of a DotCode parser.  Currently, two basic formats are supported,
	/// namely plain text and rich text.
	/// </summary>
	public enum FormattingContext
	{
		PlainText,		// Dot code to plain text (text dialog)
		OutlineText,	// Dot code to outline text (outline, dependent question, etc.)
		RichText		// Dot code to rich text (answer source)
	}
}
