using System;
using System.Text;

namespace EvmeDex.Server.Engine {
	/// <summary>
	/// Helpers for repeat indices: an int[] with one 0-based position per repeat level, outermost
	/// first. Templates pass indices as NumberValues counted from 1. Methods that return an array
	/// always return a new one, since nodes shift their arrays in place.
	/// </summary>
	public static class RepeatIndices {

		#region Public Static Members

		public static readonly int[] Empty = new int[0];

		#endregion

		#region Public Static Methods

		public static bool IsNullOrEmpty(params int[] indices) {
			return indices == null || indices.Length == 0;
		}

		/// <summary>
		/// Element-wise equality; null reads as Empty.
		/// </summary>
		public static bool AreEquivalent(int[] a, int[] b) {
			a = a ?? Empty;
			b = b ?? Empty;
			if (a.Length != b.Length) {
				return false;
			}
			for (int i = 0; i < a.Length; i++) {
				if (a[i] != b[i]) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// True when SetBaseIndices(indices, newBase) would change nothing: the levels both arrays
		/// have are equal. Null indices (not yet set) are related only to an empty base.
		/// </summary>
		public static bool AreRelated(int[] newBase, int[] indices) {
			newBase = newBase ?? Empty;
			if (indices == null) {
				return newBase.Length == 0;
			}
			int n = Math.Min(newBase.Length, indices.Length);
			for (int i = 0; i < n; i++) {
				if (newBase[i] != indices[i]) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Replaces the leading levels of indices by newBase and keeps the deeper levels, so the
		/// depth of indices is kept. Null indices take a copy of newBase.
		/// </summary>
		public static int[] SetBaseIndices(int[] indices, int[] newBase) {
			newBase = newBase ?? Empty;
			int[] result = (int[])(indices ?? newBase).Clone();
			int n = Math.Min(newBase.Length, result.Length);
			Array.Copy(newBase, result, n);
			return result;
		}

		/// <summary>
		/// Converts 1-based template indices to 0-based ones (fractions truncated). Returns null if
		/// any index is unanswered, and Empty for null.
		/// </summary>
		public static int[] ValuesToInts(NumberValue[] indices) {
			if (indices == null) {
				return Empty;
			}
			int[] result = new int[indices.Length];
			for (int i = 0; i < indices.Length; i++) {
				if (!indices[i].IsAnswered) {
					return null;
				}
				result[i] = (int)indices[i].Value - 1;
			}
			return result;
		}

		/// <summary>
		/// The inverse of ValuesToInts: 0-based indices to 1-based NumberValues.
		/// </summary>
		public static NumberValue[] IntsToValues(int[] indices) {
			indices = indices ?? Empty;
			NumberValue[] result = new NumberValue[indices.Length];
			for (int i = 0; i < indices.Length; i++) {
				result[i] = new NumberValue(indices[i] + 1);
			}
			return result;
		}

		/// <summary>
		/// Adds one level set to the first iteration (1 in template numbering).
		/// </summary>
		public static NumberValue[] Push(NumberValue[] indices) {
			indices = indices ?? new NumberValue[0];
			NumberValue[] result = new NumberValue[indices.Length + 1];
			Array.Copy(indices, result, indices.Length);
			result[indices.Length] = new NumberValue(1);
			return result;
		}

		/// <summary>
		/// Moves the innermost level to the next iteration, in place.
		/// </summary>
		public static void Increment(NumberValue[] indices) {
			int last = indices.Length - 1;
			indices[last] = indices[last] + 1;
		}

		public static int[] PushIndex(int[] indices, int index) {
			indices = indices ?? Empty;
			int[] result = new int[indices.Length + 1];
			Array.Copy(indices, result, indices.Length);
			result[indices.Length] = index;
			return result;
		}

		/// <summary>
		/// Drops the innermost level.
		/// </summary>
		public static int[] Pop(int[] indices) {
			int[] result = new int[indices.Length - 1];
			Array.Copy(indices, result, result.Length);
			return result;
		}

		/// <summary>
		/// The outline prefix of an iteration: the levels counted from 1, joined by '.', then a
		/// space; {1, 3} gives "2.4 ". Empty gives "".
		/// </summary>
		public static string ToPrefixString(int[] indices) {
			if (IsNullOrEmpty(indices)) {
				return string.Empty;
			}
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < indices.Length; i++) {
				if (i > 0) {
					sb.Append('.');
				}
				sb.Append(indices[i] + 1);
			}
			return sb.Append(' ').ToString();
		}

		/// <summary>
		/// The 0-based levels joined by ','; {1, 3} gives "1,3".
		/// </summary>
		public static string ToString(int[] indices) {
			return string.Join(",", Array.ConvertAll(indices ?? Empty, i => i.ToString(System.Globalization.CultureInfo.InvariantCulture)));
		}

		/// <summary>
		/// True when the innermost level is the first iteration (or there is no level).
		/// </summary>
		public static bool IsFirst(int[] indices) {
			return IsNullOrEmpty(indices) || indices[indices.Length - 1] == 0;
		}

		/// <summary>
		/// The innermost level, counted from 0 (0 when there is no level).
		/// </summary>
		public static int GetTopIndex(int[] indices) {
			return IsNullOrEmpty(indices) ? 0 : indices[indices.Length - 1];
		}

		#endregion

	}
}
