using System;
using System.Text;
using System.Xml;

namespace EvmeDex.Server.Engine {
	/// <summary>
	/// A multiple choice answer: the selected choices in order. A null or empty array (every box
	/// unchecked) is unanswered.
	/// </summary>
	public struct MultipleChoiceValue : IValue {

		#region Data Members

		private string[] _choices;

		#endregion

		#region Constructors

		/// <summary>
		/// One choice; a null string gives an unanswered value.
		/// </summary>
		public MultipleChoiceValue(string value) {
			_choices = (value == null) ? null : new string[] { value };
		}

		public MultipleChoiceValue(string[] choices) {
			_choices = (choices == null || choices.Length == 0) ? null : choices;
		}

		#endregion

		#region Public Static Members

		public static readonly MultipleChoiceValue Unanswered = new MultipleChoiceValue();

		/// <summary>
		/// SET var TO UNANSWERED: the runtime's UnansweredValue (IRuntime.SetUnanswered) becomes Unanswered.
		/// </summary>
		public static implicit operator MultipleChoiceValue(UnansweredValue value) {
			return Unanswered;
		}

		#endregion

		#region Public Methods

		/// <summary>
		/// Builds merge text. format[0] is the conjunction text and format[1..] hold one formatted
		/// entry per choice: "a, b and c" for the conjunction "and", or the entries separated by ", "
		/// when the conjunction is empty.
		/// </summary>
		public string ToString(string[] format) {
			StringBuilder sb = new StringBuilder();
			int last = format.Length - 1;
			for (int i = 1; i <= last; i++) {
				if (i > 1) {
					if (i == last && !string.IsNullOrEmpty(format[0])) {
						sb.Append(' ').Append(format[0]).Append(' ');
					} else {
						sb.Append(", ");
					}
				}
				sb.Append(format[i]);
			}
			return sb.ToString();
		}

		#endregion

		#region Public Overrides

		public override bool Equals(object obj) {
			if (!(obj is MultipleChoiceValue)) {
				return false;
			}
			string[] other = ((MultipleChoiceValue)obj)._choices;
			// Two unanswered values are equal; answered ones need the same choices in the same order.
			if (_choices == null || other == null) {
				return _choices == other;
			}
			if (_choices.Length != other.Length) {
				return false;
			}
			for (int i = 0; i < _choices.Length; i++) {
				if (!string.Equals(_choices[i], other[i], StringComparison.Ordinal)) {
					return false;
				}
			}
			return true;
		}

		public override int GetHashCode() {
			return (_choices == null) ? 0 : Value.GetHashCode();
		}

		#endregion

		#region Public Properties

		public ValueType Type {
			get { return ValueType.MultipleChoice; }
		}

		public bool IsAnswered {
			get { return _choices != null; }
		}

		/// <summary>
		/// Null when unanswered; never throws.
		/// </summary>
		public string[] Choices {
			get { return _choices; }
		}

		/// <summary>
		/// The choices joined by "|" as one string (null when unanswered).
		/// </summary>
		public string Value {
			get { return (_choices == null) ? null : string.Join("|", _choices); }
		}

		#endregion

		#region IValue Members

		/// <summary>
		/// Writes &lt;MultipleChoiceValue&gt; with one &lt;Choice&gt; per selected choice, or an empty
		/// element with unanswered="true".
		/// </summary>
		public void WriteXml(XmlWriter writer, bool userModifiable) {
			writer.WriteStartElement("MultipleChoiceValue");
			if (!userModifiable) {
				writer.WriteAttributeString("userModifiable", "false");
			}
			if (IsAnswered) {
				foreach (string choice in _choices) {
					writer.WriteElementString("Choice", choice);
				}
			} else {
				writer.WriteAttributeString("unanswered", "true");
			}
			writer.WriteEndElement();
		}

		#endregion

		#region IConvertible Members

		public TypeCode GetTypeCode() {
			return TypeCode.Object;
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
			return Value;
		}

		public object ToType(Type conversionType, IFormatProvider provider) {
			// Asking for this same type returns the boxed value itself.
			if (conversionType == typeof(MultipleChoiceValue)) {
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
		/// Any other type sorts as greater. Unanswered values sort after answered ones; the joined
		/// choices compare case-insensitively, as the engine's sorting does.
		/// </summary>
		public int CompareTo(object obj) {
			if (!(obj is MultipleChoiceValue)) {
				return -1;
			}
			MultipleChoiceValue v = (MultipleChoiceValue)obj;
			if (!IsAnswered || !v.IsAnswered) {
				return (IsAnswered == v.IsAnswered) ? 0 : (IsAnswered ? -1 : 1);
			}
			return string.Compare(Value, v.Value, StringComparison.InvariantCultureIgnoreCase);
		}

		#endregion

	}
}
