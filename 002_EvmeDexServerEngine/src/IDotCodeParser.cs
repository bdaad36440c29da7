namespace EvmeDex.Server.Engine
{
    /// <summary>
    /// Parses 'dot code' into various target formats.
    /// </summary>
	public interface IDotCodeParser
	{
		// This method is called by the PipeFormatter to find out whether
		// the parser thinks it's ok to interpret a paired code.  For instance,
		// in an outline, hidden text & norepeat are not to be parsed.
		bool IsCodeEnabled(PairedCode pairedCode);

		// Gets info about any change to font size we might be in.
		FontSizeChange FontSizeChange { get; }

		// Given a current font size, return a new font size based on the FontSizeChange.
		// The return value is in the same units as the given param, and is already
		// constrained to less than 200% or more than 70%
		// May return -1 if we're not in a size change (FontSizeChange == None)
		double ChangeFontSize(double fontSize);
	}
}
