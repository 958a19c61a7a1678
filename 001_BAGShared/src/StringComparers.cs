/*
 * Equality comparers that compare Base64 strings by their decoded bytes, and byte arrays without
 * stopping at the first mismatch.
 */
using System.Collections.Generic;

namespace BAG.Shared
{
	public class Base64StringEqualityComparer : IEqualityComparer<string>
	{
		private readonly IEqualityComparer<byte[]> byteArrayComparer;

		public Base64StringEqualityComparer() : this(new SlowByteArrayEqualityComparer())
		{
		}

		public Base64StringEqualityComparer(IEqualityComparer<byte[]> comparer)
		{
			byteArrayComparer = comparer;
		}

		public bool Equals(string x, string y)
		{
			// Two nulls are equal, and a single null is unequal to anything.
			if (x == null)
				return y == null;

			if (y == null)
				return false;

			var xBytes = System.Convert.FromBase64String(x);
			var yBytes = System.Convert.FromBase64String(y);

			return byteArrayComparer.Equals(xBytes, yBytes);
		}

		public int GetHashCode(string obj)
		{
			return obj.GetHashCode();
		}
	}

	public class SlowByteArrayEqualityComparer : IEqualityComparer<byte[]>
	{
		public bool Equals(byte[] x, byte[] y)
		{
			// This implementation uses a slow comparison approach that resists
			// timing attacks.

			uint differentBits = (uint)(x.Length ^ y.Length);
			// The length difference seeds the result, then each byte up to the shorter length is
			// XORed in. For example, {1,2} against {1,3} ends at 1, so the result is false.
			for (int i = 0; i < x.Length && i < y.Length; i++)
				differentBits |= (uint)x[i] ^ (uint)y[i];
			return differentBits == 0;
		}

		public int GetHashCode(byte[] obj)
		{
			return obj.GetHashCode();
		}
	}
}
