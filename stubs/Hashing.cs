/*
 * Stand-in for the host's hashing library: the real 64-bit MurmurHash2 (the 64A variant).
 */
using System;
using System.Buffers.Binary;
using System.Text;

namespace Curse.Hashing
{
	public static class MurmurHash2
	{
		private const ulong Multiplier = 0xc6a4a7935bd1e995UL;

		private const int Shift = 47;

		/// <summary>
		/// The 64-bit MurmurHash2 of the text's UTF-8 bytes with seed 0. ignoreCase: true hashes the
		/// text lower-cased in the invariant culture, so "ABC" and "abc" get the same hash.
		/// </summary>
		public static long ComputeHash(string text, bool ignoreCase)
		{
			byte[] data = Encoding.UTF8.GetBytes(ignoreCase ? text.ToLowerInvariant() : text);
			ulong hash = (ulong)data.Length * Multiplier;
			int blockEnd = data.Length & ~7;
			for (int i = 0; i < blockEnd; i += 8)
			{
				ulong k = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(i, 8));
				k *= Multiplier;
				k ^= k >> Shift;
				k *= Multiplier;
				hash ^= k;
				hash *= Multiplier;
			}
			if (blockEnd < data.Length)
			{
				for (int i = data.Length - 1; i >= blockEnd; i--)
				{
					hash ^= (ulong)data[i] << (8 * (i - blockEnd));
				}
				hash *= Multiplier;
			}
			hash ^= hash >> Shift;
			hash *= Multiplier;
			hash ^= hash >> Shift;
			return (long)hash;
		}
	}
}
