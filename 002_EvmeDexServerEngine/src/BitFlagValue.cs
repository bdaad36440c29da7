/*
 * Wraps an int flag value as an engine value, treating zero as unanswered and any non-zero value
 * as answered. Equality and hashing use the raw int. The IConvertible conversions pass that int to
 * System.Convert. Ordering puts answered values ahead of unanswered ones.
 */
namespace EvmeDex.Server.Engine {

	using System;

	internal struct BitFlagValue : IValue, IConvertible, IComparable {
		private int _value;

		public BitFlagValue(int value) {
			_value = value;
		}

		/// <summary>
		/// Only boxed BitFlagValue instances can compare equal; a plain int with the same number
		/// returns false.
		/// </summary>
		public override bool Equals(Object obj) {
			if (!(obj is BitFlagValue))
				return false;
			return Equals((BitFlagValue)obj);
		}

		private bool Equals(BitFlagValue operand) {
			return _value.Equals(operand._value);
		}

		public override int GetHashCode() {
			return _value.GetHashCode();
		}

		public static implicit operator int(BitFlagValue v) {
			return v._value;
		}

		public ValueType Type {
			get { return ValueType.Other; }
		}

		/// <summary>
		/// Any non-zero bit pattern, negative values included, counts as answered.
		/// </summary>
		public bool IsAnswered {
			get { return _value != 0; }
		}

		public int Value {
			get { return this._value; }
		}

		public void WriteXml(System.Xml.XmlWriter writer, bool userModifiable) {
			throw new NotSupportedException();
		}

		/// <summary>
		/// Reports TypeCode.Object instead of Int32, even though every conversion below works from
		/// the int.
		/// </summary>
		public System.TypeCode GetTypeCode() {
			return System.TypeCode.Object;
		}

		public bool ToBoolean(System.IFormatProvider provider) {
			return Convert.ToBoolean(_value);
		}

		public byte ToByte(System.IFormatProvider provider) {
			return Convert.ToByte(_value);
		}

		public char ToChar(System.IFormatProvider provider) {
			return Convert.ToChar(_value);
		}

		public DateTime ToDateTime(System.IFormatProvider provider) {
			return Convert.ToDateTime(_value);
		}

		public decimal ToDecimal(System.IFormatProvider provider) {
			return Convert.ToDecimal(_value);
		}

		public double ToDouble(System.IFormatProvider provider) {
			return Convert.ToDouble(_value);
		}

		public short ToInt16(System.IFormatProvider provider) {
			return Convert.ToInt16(_value);
		}

		public int ToInt32(System.IFormatProvider provider) {
			return _value;
		}

		public long ToInt64(System.IFormatProvider provider) {
			return Convert.ToInt64(_value);
		}

		public sbyte ToSByte(System.IFormatProvider provider) {
			return Convert.ToSByte(_value);
		}

		public float ToSingle(System.IFormatProvider provider) {
			return Convert.ToSingle(_value);
		}

		public string ToString(System.IFormatProvider provider) {
			return Convert.ToString(_value, provider);
		}

		/// <summary>
		/// When the requested type's GUID matches this struct's type, the struct itself is returned
		/// boxed. Any other type goes through Convert.ChangeType on the int, which throws for types
		/// the int cannot convert to.
		/// </summary>
		public object ToType(Type conversionType, System.IFormatProvider provider) {
			if (conversionType.GUID == GetType().GUID)
				return this;

			return Convert.ChangeType(_value, conversionType, provider);
		}

		public ushort ToUInt16(System.IFormatProvider provider) {
			return Convert.ToUInt16(_value);
		}

		public uint ToUInt32(System.IFormatProvider provider) {
			return Convert.ToUInt32(_value);
		}

		public ulong ToUInt64(System.IFormatProvider provider) {
			return Convert.ToUInt64(_value);
		}

		/// <summary>
		/// An object of any other type, null included, compares as -1, so this value sorts before
		/// it.
		/// </summary>
		public int CompareTo(object obj) {
			if (!(obj is BitFlagValue))
				return -1;

			BitFlagValue v = (BitFlagValue)obj;

			// Unanswered values sort after answered ones and tie with each other. Comparing 0 with
			// 5 gives 1, 5 with 0 gives -1, and two zeros give 0. Two answered values compare
			// numerically, so 3 with 5 gives -1.
			if (!this.IsAnswered && !v.IsAnswered)
				return 0;
			else if (!IsAnswered)
				return 1;
			else if (!v.IsAnswered)
				return -1;

			return this.Value.CompareTo(v.Value);
		}
	}
}
