using System;
using System.Xml;

namespace EvmeDex.Server.Engine {
	/// <summary>
	/// A true/false answer (also a dialog's own answer). The default value is unanswered.
	/// </summary>
	public struct TrueFalseValue : IValue {

		#region Data Members

		private bool? _value;

		#endregion

		#region Constructors

		public TrueFalseValue(bool? value) {
			// A null value gives an unanswered value.
			_value = value;
		}

		public TrueFalseValue(bool value) {
			_value = value;
		}

		#endregion

		#region Public Static Members

		public static readonly TrueFalseValue Unanswered = new TrueFalseValue();

		public static readonly TrueFalseValue True = new TrueFalseValue(true);

		/// <summary>
		/// SET var TO UNANSWERED: the runtime's UnansweredValue (IRuntime.SetUnanswered) becomes Unanswered.
		/// </summary>
		public static implicit operator TrueFalseValue(UnansweredValue value) {
			return Unanswered;
		}

		#endregion

		#region Public Overrides

		public override bool Equals(object obj) {
			if (!(obj is TrueFalseValue)) {
				return false;
			}
			// Two unanswered values are equal.
			return _value.Equals(((TrueFalseValue)obj)._value);
		}

		public override int GetHashCode() {
			return _value.GetHashCode();
		}

		#endregion

		#region Public Properties

		public ValueType Type {
			get { return ValueType.TrueFalse; }
		}

		public bool IsAnswered {
			get { return _value.HasValue; }
		}

		public bool Value {
			get {
				// Throws InvalidOperationException when unanswered, so check IsAnswered first.
				return _value.Value;
			}
		}

		#endregion

		#region IValue Members

		/// <summary>
		/// Writes &lt;TrueFalseValue&gt; holding true or false, or an empty element with
		/// unanswered="true".
		/// </summary>
		public void WriteXml(XmlWriter writer, bool userModifiable) {
			writer.WriteStartElement("TrueFalseValue");
			if (!userModifiable) {
				writer.WriteAttributeString("userModifiable", "false");
			}
			if (IsAnswered) {
				writer.WriteString(XmlConvert.ToString(_value.Value));
			} else {
				writer.WriteAttributeString("unanswered", "true");
			}
			writer.WriteEndElement();
		}

		#endregion

		#region IConvertible Members

		public TypeCode GetTypeCode() {
			return TypeCode.Boolean;
		}

		public bool ToBoolean(IFormatProvider provider) {
			return Value;
		}

		public byte ToByte(IFormatProvider provider) {
			return Convert.ToByte(Value, provider);
		}

		public char ToChar(IFormatProvider provider) {
			return Convert.ToChar(Value, provider);
		}

		public DateTime ToDateTime(IFormatProvider provider) {
			return Convert.ToDateTime(Value, provider);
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
			if (conversionType == typeof(TrueFalseValue)) {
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
		/// Any other type sorts as greater. Unanswered values sort after answered ones; false
		/// sorts before true.
		/// </summary>
		public int CompareTo(object obj) {
			if (!(obj is TrueFalseValue)) {
				return -1;
			}
			TrueFalseValue v = (TrueFalseValue)obj;
			if (!IsAnswered || !v.IsAnswered) {
				return (IsAnswered == v.IsAnswered) ? 0 : (IsAnswered ? -1 : 1);
			}
			return _value.Value.CompareTo(v._value.Value);
		}

		#endregion

	}
}
