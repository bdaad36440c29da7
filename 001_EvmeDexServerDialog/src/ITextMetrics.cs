namespace EvmeDex.Server.Dialog
{
	/// <summary>
	/// Exposes WPF text measurement functionality.
	/// </summary>
	/// <remarks>
	/// This is used in itemized list control layout, where we need to measure the pixel width of
	/// the list item text and the list item number.
	/// </remarks>
	internal interface ITextMetrics
	{
		/// <summary>
		/// Gets the pixel width of the given text using the current FontFamily, FontSize, FontStretch, and FontWeight.
		/// </summary>
		double GetTextWidth(string text);
		/// <summary>
		/// Scale factor applied alongside GetTextWidth in list layout.
		/// </summary>
		double QuixelFactor { get; }
		/// <summary>
		/// Height of one line of text in the current font.
		/// </summary>
		double LineHeight { get; }
	}
}
