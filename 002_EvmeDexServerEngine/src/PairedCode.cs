namespace EvmeDex.Server.Engine
{
	/// <summary>
	/// Identifies the type of paired code with which to work.  Paired codes typically apply a nestable
	/// formatting attribute to a region of text in an output context.
	/// </summary>
	public enum PairedCode
	{
		/// <summary>
		/// Each code marks a region of text and can nest inside another.
		/// </summary>
		Bold,			// bold text markup
		Italic,			// italicized text markup
		Strikethrough,	// strikethrough text markup
		Underline,		// underlined text markup
		SmallCaps,		// small caps text markup
		FontSizeChange,	// font size paired code
		AllCaps,		// all uppercase text markup
		LeadingCaps,	// leading caps text markup
		Hidden,			// hidden text
		/// <summary>
		/// Punctuation exists only for parsing and produces no formatting.
		/// </summary>
		Punctuation,	// punctuation paired code.  This paired code has no actual markup, and is only used for dot code parsing.
		WebLink			// weblink paired code.
	}
}
