using System.Collections.Generic;

namespace EvmeDex.Server.Engine
{
	/// <summary>
	/// Represents a current answers file as a set of data source rows for rich fields.
	/// </summary>
	/// <remarks>
	/// This is a simple implementation of IDataSourceRow that gives a consistent interface
	/// for accessing the various members of a CurrentAnswerFileAssembly instance.
	/// </remarks>
	public class CurrentAnswerFileRow : IDataSourceRow
	{
		// maps variable ids to their associated values
		private Dictionary<string, IValue> _dict;

		public CurrentAnswerFileRow()
		{
			_dict = new Dictionary<string, IValue>();
		}

		/// <summary>
		/// Gets or sets the value associated with the source field name.
		/// </summary>
		/// <remarks>
		/// If the value is not found, getting returns a null value. Setting the value adds a new key-value pair
		/// to the list or replaces the current value for the given key if it exists. It is acceptable to set a null value.
		/// </remarks>
		/// <param name="sourceFieldName">The source field identifier whose value is to be retrieved or set.</param>
		/// <value>The value associated with the given source field name.</value>
		/// <returns>The value associated with the given source field name.</returns>
		public IValue this[string sourceFieldName]
		{
			get
			{
				IValue value = null;
				// A missing key and a stored null both return null, so callers cannot tell them
				// apart. A null key throws ArgumentNullException from the dictionary.
				if (_dict.TryGetValue(sourceFieldName, out value))
					return value;
				return null;
			}
			set
			{
				// Any existing entry for the key is replaced, and keys are compared
				// case-sensitively.
				_dict[sourceFieldName] = value;
			}
		}
	}
}
