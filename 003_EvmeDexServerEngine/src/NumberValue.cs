using System;
using System.Xml;

namespace EvmeDex.Server.Engine {
	/// <summary>
	/// A number answer. The default value is unanswered; an answered value may be NaN or infinite.
	/// </summary>
	public struct NumberValue : IValue {

		#region Data Members

		private double? _value;

		#endregion

		#region Constructors

		public NumberValue(double? value) {
			// A null value gives an unanswered number.
			_value = value;
		}

		public NumberValue(double value) {
			_value = value;
		}

		#endregion

		#region Public Static Members

		public static readonly NumberValue Unanswered = new NumberValue();

		/// <summary>
		/// Rounds (away from zero) or truncates (toward zero) to decimalPlaces places, which may be
		/// negative. The value is first taken to 15 significant digits, so binary error such as
		/// 1.005 being stored as 1.00499999... does not change the result.
		/// </summary>
		public static double FudgeDouble(double value, int decimalPlaces, bool round) {
			if (double.IsNaN(value) || double.IsInfinity(value)) {
				return value;
			}
			try {
				// The decimal conversion keeps at most 15 significant digits, which drops the
				// binary representation error.
				decimal d = (decimal)value;
				if (decimalPlaces >= 0) {
					if (decimalPlaces > 28) {
						return value;
					}
					decimal r = Math.Round(d, decimalPlaces, MidpointRounding.AwayFromZero);
					if (!round && Math.Abs(r) > Math.Abs(d)) {
						// Rounding went away from zero, so one unit of the last place is taken back.
						r -= Math.Sign(d) * new decimal(1, 0, 0, false, (byte)decimalPlaces);
					}
					return (double)r;
				}
				decimal factor = 1m;
				for (int i = 0; i < -decimalPlaces; i++) {
					factor *= 10m;
				}
				decimal scaled = d / factor;
				scaled = round ? Math.Round(scaled, 0, MidpointRounding.AwayFromZero) : decimal.Truncate(scaled);
				return (double)(scaled * factor);
			} catch (OverflowException) {
				// Too large for decimal: such values carry no fraction, so plain double arithmetic is used.
				double f = Math.Pow(10.0, decimalPlaces);
				double s = value * f;
				s = round ? Math.Round(s, MidpointRounding.AwayFromZero) : Math.Truncate(s);
				return s / f;
			}
		}

		#endregion

		#region Operator Overloads

		public static implicit operator NumberValue(int value) {
			return new NumberValue(value);
		}

		/// <summary>
		/// SET var TO UNANSWERED: the runtime's UnansweredValue (IRuntime.SetUnanswered) becomes Unanswered.
		/// </summary>
		public static implicit operator NumberValue(UnansweredValue value) {
			return Unanswered;
		}

		/// <summary>
		/// Adding to or subtracting from an unanswered value stays unanswered.
		/// </summary>
		public static NumberValue operator + (NumberValue leftOperand, NumberValue rightOperand) {
			if (!leftOperand.IsAnswered || !rightOperand.IsAnswered) {
				return Unanswered;
			}
			return new NumberValue(leftOperand._value.Value + rightOperand._value.Value);
		}

		public static NumberValue operator - (NumberValue leftOperand, NumberValue rightOperand) {
			if (!leftOperand.IsAnswered || !rightOperand.IsAnswered) {
				return Unanswered;
			}
			return new NumberValue(leftOperand._value.Value - rightOperand._value.Value);
		}

		#endregion

		#region Public Overrides

		public override bool Equals(object obj) {
			if (!(obj is NumberValue)) {
				return false;
			}
			// Two unanswered values are equal.
			return _value.Equals(((NumberValue)obj)._value);
		}

		public override int GetHashCode() {
			return _value.GetHashCode();
		}

		#endregion

		#region Public Properties

		public ValueType Type {
			get { return ValueType.Number; }
		}

		public bool IsAnswered {
			get { return _value.HasValue; }
		}

		public double Value {
			get {
				// Throws InvalidOperationException when unanswered, so check IsAnswered first.
				return _value.Value;
			}
		}

		#endregion

		#region IValue Members

		/// <summary>
		/// Writes &lt;NumberValue&gt; holding the number in XML form ("INF", "NaN" included), or an
		/// empty element with unanswered="true".
		/// </summary>
		public void WriteXml(XmlWriter writer, bool userModifiable) {
			writer.WriteStartElement("NumberValue");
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
			return TypeCode.Double;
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
			return Convert.ToDateTime(Value, provider);
		}

		public decimal ToDecimal(IFormatProvider provider) {
			return Convert.ToDecimal(Value, provider);
		}

		public double ToDouble(IFormatProvider provider) {
			return Value;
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
			if (conversionType == typeof(NumberValue)) {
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
			if (!(obj is NumberValue)) {
				return -1;
			}
			NumberValue v = (NumberValue)obj;
			if (!IsAnswered || !v.IsAnswered) {
				return (IsAnswered == v.IsAnswered) ? 0 : (IsAnswered ? -1 : 1);
			}
			return _value.Value.CompareTo(v._value.Value);
		}

		#endregion

	}
}
