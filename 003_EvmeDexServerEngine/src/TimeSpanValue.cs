/*
 * Value type pairing an optional integer amount with a Period. It counts as answered only when the
 * amount is present.
 */
using System;

namespace EvmeDex.Server.Engine {
	public struct TimeSpanValue {

		#region Data Members

		private int? _value;
		private Period _period;

		#endregion

		#region Constructor

		public TimeSpanValue(NumberValue value, Period period) {
			if (value.IsAnswered) {
				_value = (int)value.Value;
				_period = period;
			} else {
				_value = null;
				// An unanswered number discards the given period, so the period is never kept
				// without an amount.
				_period = Period.Unknown;
			}
		}

		#endregion

		#region Public Static Members

		/// <summary>
		/// Default construction leaves _value null, so IsAnswered is false, and the period is the
		/// enum default rather than necessarily Period.Unknown.
		/// </summary>
		public static readonly TimeSpanValue Unanswered = new TimeSpanValue();

		#endregion

		#region Operator Overloads

		// This function implements the + operator.
		public static UnansweredValue operator + (UnansweredValue leftOperand, TimeSpanValue rightOperand) {
			// Adding a time span to an unanswered value, or subtracting one from it, yields an
			// unanswered value whatever the right operand is.
			return default(UnansweredValue);
		}

		// This function implements the - operator.
		public static UnansweredValue operator - (UnansweredValue leftOperand, TimeSpanValue rightOperand) {
			return default(UnansweredValue);
		}

		#endregion

		#region Public Overrides

		public override bool Equals(object obj) {
			if (!(obj is TimeSpanValue)) {
				return false;
			}
			return Equals((TimeSpanValue)obj);
		}

		private bool Equals(TimeSpanValue operand) {
			if (!IsAnswered || !operand.IsAnswered) {
				// If either side is unanswered this throws, so object.Equals involving an
				// unanswered value throws instead of returning false.
				throw new InvalidOperationException();
			}
			return _value == operand._value && _period == operand._period;
		}

		public override int GetHashCode() {
			// Only the amount is hashed, so amount 5 with two different periods gives the same
			// hash, while Equals still tells them apart by period.
			return _value.GetHashCode();
		}

		#endregion

		#region Public Properties

		public bool IsAnswered {
			get {
				return _value.HasValue;
			}
		}

		public int Value {
			get {
				// Reading this when unanswered throws InvalidOperationException from
				// Nullable.Value, so check IsAnswered first.
				return _value.Value;
			}
		}

		public Period PeriodType {
			get {
				return _period;
			}
		}

		#endregion

	}
}
