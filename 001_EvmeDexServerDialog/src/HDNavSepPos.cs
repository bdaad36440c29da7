namespace EvmeDex.Server.Dialog

{
	/// <summary>
	/// Where separators are drawn around a navigation button.
	/// </summary>
	public enum HDNavSepPos
	{
		/// <summary>
		/// No Navigation Bar Separator.
		/// </summary>
		None,
		/// <summary>
		/// Put a Navigation Bar Separator on the left.
		/// </summary>
		Left,
		/// <summary>
		/// Put a Navigation Bar Separator on the right.
		/// </summary>
		Right,
		/// <summary>
		/// Put a Navigation Bar Separator on both sides.
		/// </summary>
		Both
	}
}
