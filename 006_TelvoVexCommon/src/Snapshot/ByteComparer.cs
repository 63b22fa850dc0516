/*
 * Supplies a non-generic equality comparer for byte arrays, with a shared Default instance: two
 * arrays are equal when they have the same length and the same byte at every index.
 */
using System;
using System.Collections;
using System.Text;

namespace TelvoVex.Common.Snapshot {

	/// <summary>
	/// Compares two byte arrays for equality.
	/// </summary>
    class ByteComparer : IEqualityComparer {
        public ByteComparer() {
        }

        public ByteComparer(System.Globalization.CultureInfo myCulture) {
        }

		public bool Equals(object x, object y) {
			byte[]	arrayLeft	= x as byte[];
			byte[]	arrayRight	= y as byte[];
			if (arrayLeft.Length != arrayRight.Length)
				return false;
			for (int i = 0; i < arrayLeft.Length; i++)
				if (arrayLeft[i] != arrayRight[i])
					return false;
			return true;
		}

		/// <summary>
		/// The hash is built from the decimal text of each byte joined together, so arrays that
		/// Equals accepts always give the same string and therefore the same hash; for example {1,
		/// 23} and {12, 3} both give "123".
		/// </summary>
		public int GetHashCode(object obj) {
			byte[]			arrayObj	= obj as byte[];
			StringBuilder	builder		= new StringBuilder(arrayObj.Length);
			for (int i = 0; i < arrayObj.Length; i++)
				builder.Append(arrayObj[i].ToString());
			return builder.ToString().ToLower().GetHashCode();
		}

        public static ByteComparer Default = new ByteComparer();
	}
}
