namespace EvmeDex.Server.Engine
{
	/// <summary>
	/// Specifies a source object that a dot code parser can use during dot code parsing operations.
	/// </summary>
	public interface IDotCodeParserSource
	{
		/// <summary>
		/// Read-only; the parser reads the text through this property.
		/// </summary>
		string SourceString { get; }	// reference to the (parsed) source string
	}
}
