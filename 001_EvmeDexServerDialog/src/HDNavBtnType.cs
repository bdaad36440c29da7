namespace EvmeDex.Server.Dialog
{
	/// <summary>
	/// Layout of image and text on a navigation button.
	/// </summary>
	public enum HDNavBtnType
	{
		/// <summary>
		/// The button uses text only.
		/// </summary>
		TextOnly,
		/// <summary>
		/// The button uses an image only.
		/// </summary>
		ImageOnly,
		/// <summary>
		/// The image appears to the left of the text.
		/// </summary>
		ImageLeft,
		/// <summary>
		/// The image appears to the right of the text.
		/// </summary>
		ImageRight
	}
}
