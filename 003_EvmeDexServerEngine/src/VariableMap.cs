/*
 * Describes one mapping: the source name, the value type expected from it, and its BackfillType,
 * all fixed at construction and read-only afterward.
 */
namespace EvmeDex.Server.Engine
{
	public class VariableMap
	{
		private string _fromName;
		private ValueType _expectedType;
		private BackfillType _backfillType;

		public string FromName { get { return _fromName; } }
		public ValueType ExpectedType { get { return _expectedType; } }
		public BackfillType BackfillType { get { return _backfillType; } }

		public VariableMap(string fromName, ValueType expectedType, BackfillType backfillType) {
			_fromName = fromName;
			_expectedType = expectedType;
			_backfillType = backfillType;
		}
	}
}
