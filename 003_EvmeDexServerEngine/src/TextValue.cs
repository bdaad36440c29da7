using System;
using System.Xml;

namespace EvmeDex.Server.Engine {
	/// <summary>
	/// A text answer. A null string is unanswered, while the empty string is an answered value.
	/// </summary>
	public struct TextValue : IValue {

		#region Data Members

		private string _value;

		#endregion

		#region Constructor

		public TextValue(string value) {
			_value = value;
		}

		#endregion

		#region Public Static Members

		public static readonly TextValue Unanswered = new TextValue();

		/// <summary>
		/// SET var TO UNANSWERED: the runtime's UnansweredValue (IRuntime.SetUnanswered) becomes Unanswered.
		/// </summary>
		public static implicit operator TextValue(UnansweredValue value) {
			return Unanswered;
		}

		#endregion

		#region Public Overrides

		public override bool Equals(object obj) {
			if (!(obj is TextValue)) {
				return false;
			}
			// Ordinal comparison; two unanswered values are equal.
			return string.Equals(_value, ((TextValue)obj)._value, StringComparison.Ordinal);
		}

		public override int GetHashCode() {
			return (_value == null) ? 0 : _value.GetHashCode();
		}

		#endregion

		#region Public Properties

		public ValueType Type {
			get { return ValueType.Text; }
		}

		public bool IsAnswered {
			get { return _value != null; }
		}

		/// <summary>
		/// Null when unanswered; never throws.
		/// </summary>
		public string Value {
			get { return _value; }
		}

		#endregion

		#region IValue Members

		/// <summary>
		/// Writes &lt;TextValue&gt; holding the text, or an empty element with unanswered="true".
		/// </summary>
		public void WriteXml(XmlWriter writer, bool userModifiable) {
			writer.WriteStartElement("TextValue");
			if (!userModifiable) {
				writer.WriteAttributeString("userModifiable", "false");
			}
			if (IsAnswered) {
				writer.WriteString(_value);
			} else {
				writer.WriteAttributeString("unanswered", "true");
			}
			writer.WriteEndElement();
		}

		#endregion

		#region IConvertible Members

		public TypeCode GetTypeCode() {
			return TypeCode.String;
		}

		public bool ToBoolean(IFormatProvider provider) {
			return Convert.ToBoolean(_value, provider);
		}

		public byte ToByte(IFormatProvider provider) {
			return Convert.ToByte(_value, provider);
		}

		public char ToChar(IFormatProvider provider) {
			return Convert.ToChar(_value, provider);
		}

		public DateTime ToDateTime(IFormatProvider provider) {
			return Convert.ToDateTime(_value, provider);
		}

		public decimal ToDecimal(IFormatProvider provider) {
			return Convert.ToDecimal(_value, provider);
		}

		public double ToDouble(IFormatProvider provider) {
			return Convert.ToDouble(_value, provider);
		}

		public short ToInt16(IFormatProvider provider) {
			return Convert.ToInt16(_value, provider);
		}

		public int ToInt32(IFormatProvider provider) {
			return Convert.ToInt32(_value, provider);
		}

		public long ToInt64(IFormatProvider provider) {
			return Convert.ToInt64(_value, provider);
		}

		public sbyte ToSByte(IFormatProvider provider) {
			return Convert.ToSByte(_value, provider);
		}

		public float ToSingle(IFormatProvider provider) {
			return Convert.ToSingle(_value, provider);
		}

		/// <summary>
		/// Gives null for an unanswered value.
		/// </summary>
		public string ToString(IFormatProvider provider) {
			return _value;
		}

		public object ToType(Type conversionType, IFormatProvider provider) {
			// Asking for this same type returns the boxed value itself.
			if (conversionType == typeof(TextValue)) {
				return this;
			}
			return Convert.ChangeType(_value, conversionType, provider);
		}

		public ushort ToUInt16(IFormatProvider provider) {
			return Convert.ToUInt16(_value, provider);
		}

		public uint ToUInt32(IFormatProvider provider) {
			return Convert.ToUInt32(_value, provider);
		}

		public ulong ToUInt64(IFormatProvider provider) {
			return Convert.ToUInt64(_value, provider);
		}

		#endregion

		#region IComparable Members

		/// <summary>
		/// Any other type sorts as greater. Unanswered values sort after answered ones; text
		/// compares case-insensitively, as the engine's sorting does.
		/// </summary>
		public int CompareTo(object obj) {
			if (!(obj is TextValue)) {
				return -1;
			}
			TextValue v = (TextValue)obj;
			if (!IsAnswered || !v.IsAnswered) {
				return (IsAnswered == v.IsAnswered) ? 0 : (IsAnswered ? -1 : 1);
			}
			return string.Compare(_value, v._value, StringComparison.InvariantCultureIgnoreCase);
		}

		#endregion

	}
}
