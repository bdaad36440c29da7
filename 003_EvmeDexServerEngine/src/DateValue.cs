using System;
using System.Xml;

namespace EvmeDex.Server.Engine {
	/// <summary>
	/// A date answer. Only the date part is kept; the default value is unanswered.
	/// </summary>
	public struct DateValue : IValue {

		#region Data Members

		private DateTime? _value;

		#endregion

		#region Constructors

		public DateValue(DateTime? value) {
			// A null value gives an unanswered date.
			_value = value.HasValue ? value.Value.Date : (DateTime?)null;
		}

		public DateValue(DateTime value) {
			_value = value.Date;
		}

		/// <summary>
		/// Throws ArgumentOutOfRangeException when the numbers do not make a calendar date.
		/// </summary>
		public DateValue(int year, int month, int day) {
			_value = new DateTime(year, month, day);
		}

		#endregion

		#region Public Static Members

		public static readonly DateValue Unanswered = new DateValue();

		#endregion

		#region Operator Overloads

		/// <summary>
		/// SET var TO UNANSWERED: the runtime's UnansweredValue (IRuntime.SetUnanswered) becomes Unanswered.
		/// </summary>
		public static implicit operator DateValue(UnansweredValue value) {
			return Unanswered;
		}

		/// <summary>
		/// Date arithmetic: adds the span's days, months or years. An unanswered date or span gives an
		/// unanswered date.
		/// </summary>
		public static DateValue operator + (DateValue leftOperand, TimeSpanValue rightOperand) {
			return leftOperand.Add(rightOperand, 1);
		}

		public static DateValue operator - (DateValue leftOperand, TimeSpanValue rightOperand) {
			return leftOperand.Add(rightOperand, -1);
		}

		private DateValue Add(TimeSpanValue span, int sign) {
			if (!IsAnswered || !span.IsAnswered) {
				return Unanswered;
			}
			switch (span.PeriodType) {
				case Period.Days:
					return new DateValue(_value.Value.AddDays(sign * span.Value));
				case Period.Months:
					return new DateValue(_value.Value.AddMonths(sign * span.Value));
				case Period.Years:
					return new DateValue(_value.Value.AddYears(sign * span.Value));
			}
			return Unanswered;
		}

		#endregion

		#region Public Overrides

		public override bool Equals(object obj) {
			if (!(obj is DateValue)) {
				return false;
			}
			// Two unanswered values are equal.
			return _value.Equals(((DateValue)obj)._value);
		}

		public override int GetHashCode() {
			return _value.GetHashCode();
		}

		#endregion

		#region Public Properties

		public ValueType Type {
			get { return ValueType.Date; }
		}

		public bool IsAnswered {
			get { return _value.HasValue; }
		}

		public DateTime Value {
			get {
				// Throws InvalidOperationException when unanswered, so check IsAnswered first.
				return _value.Value;
			}
		}

		#endregion

		#region IValue Members

		/// <summary>
		/// Writes &lt;DateValue&gt; holding the date as yyyy-MM-dd, or an empty element with
		/// unanswered="true".
		/// </summary>
		public void WriteXml(XmlWriter writer, bool userModifiable) {
			writer.WriteStartElement("DateValue");
			if (!userModifiable) {
				writer.WriteAttributeString("userModifiable", "false");
			}
			if (IsAnswered) {
				writer.WriteString(XmlConvert.ToString(_value.Value, "yyyy-MM-dd"));
			} else {
				writer.WriteAttributeString("unanswered", "true");
			}
			writer.WriteEndElement();
		}

		#endregion

		#region IConvertible Members

		public TypeCode GetTypeCode() {
			return TypeCode.DateTime;
		}

		public bool ToBoolean(IFormatProvider provider) {
			return Convert.ToBoolean(Value, provider);
		}

		public byte ToByte(IFormatProvider provider) {
			return Convert.ToByte(Value, provider);
		}

		public char ToChar(IFormatProvider provider) {
			return Convert.ToChar(Value, provider);
		}

		public DateTime ToDateTime(IFormatProvider provider) {
			return Value;
		}

		public decimal ToDecimal(IFormatProvider provider) {
			return Convert.ToDecimal(Value, provider);
		}

		public double ToDouble(IFormatProvider provider) {
			return Convert.ToDouble(Value, provider);
		}

		public short ToInt16(IFormatProvider provider) {
			return Convert.ToInt16(Value, provider);
		}

		public int ToInt32(IFormatProvider provider) {
			return Convert.ToInt32(Value, provider);
		}

		public long ToInt64(IFormatProvider provider) {
			return Convert.ToInt64(Value, provider);
		}

		public sbyte ToSByte(IFormatProvider provider) {
			return Convert.ToSByte(Value, provider);
		}

		public float ToSingle(IFormatProvider provider) {
			return Convert.ToSingle(Value, provider);
		}

		public string ToString(IFormatProvider provider) {
			return Convert.ToString(Value, provider);
		}

		public object ToType(Type conversionType, IFormatProvider provider) {
			// Asking for this same type returns the boxed value itself.
			if (conversionType == typeof(DateValue)) {
				return this;
			}
			return Convert.ChangeType(Value, conversionType, provider);
		}

		public ushort ToUInt16(IFormatProvider provider) {
			return Convert.ToUInt16(Value, provider);
		}

		public uint ToUInt32(IFormatProvider provider) {
			return Convert.ToUInt32(Value, provider);
		}

		public ulong ToUInt64(IFormatProvider provider) {
			return Convert.ToUInt64(Value, provider);
		}

		#endregion

		#region IComparable Members

		/// <summary>
		/// Any other type sorts as greater. Unanswered values sort after answered ones.
		/// </summary>
		public int CompareTo(object obj) {
			if (!(obj is DateValue)) {
				return -1;
			}
			DateValue v = (DateValue)obj;
			if (!IsAnswered || !v.IsAnswered) {
				return (IsAnswered == v.IsAnswered) ? 0 : (IsAnswered ? -1 : 1);
			}
			return _value.Value.CompareTo(v._value.Value);
		}

		#endregion

	}
}
