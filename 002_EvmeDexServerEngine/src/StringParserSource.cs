namespace EvmeDex.Server.Engine
{
    /// <summary>
    /// Reads text from a string to be parsed.
    /// </summary>
    public class StringParserSource : IDotCodeParserSource
    {
        private string _text;

        /// <summary>
        /// Initializes a new instance of the StringParserSource class from a string.
        /// </summary>
        /// <param name="text">The string containing the text to be parsed.</param>
        public StringParserSource(string text)
        {
            // The string is kept and returned unchanged by SourceString; a null text is not
            // rejected.
            _text = text;
        }

        /// <summary>
        /// Gets the string containing the source text.
        /// </summary>
        public string SourceString
        {
            get { return _text; }
        }
    }
}
