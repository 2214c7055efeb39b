// Replaces part of the Lidgren.Core library for this project: Hasher (a streaming 64-bit hash)
// and HashUtil (FNV-1a hashes and folding).
using System.Numerics;

namespace Lidgren.Core
{
	/// <summary>
	/// Streaming hash; every Add mixes one value into the state, so order matters. A default
	/// instance is usable and starts from a zero state; Create starts from a fixed seed.
	/// </summary>
	public struct Hasher
	{
		private const ulong kSeed = 0x9E3779B97F4A7C15;
		private const ulong kPrime1 = 0xC2B2AE3D27D4EB4F;
		private const ulong kPrime2 = 0x165667B19E3779F9;
		private const ulong kPrime3 = 0x85EBCA77C2B2AE63;

		private ulong m_state;

		public static Hasher Create()
		{
			return new Hasher { m_state = kSeed };
		}

		public void Reset(ulong seed)
		{
			m_state = seed;
		}

		public void Reset(ref ulong seed)
		{
			m_state = seed;
		}

		public void Add(ulong value)
		{
			m_state = BitOperations.RotateLeft((m_state ^ value) * kPrime1 + kPrime2, 27);
		}

		public void Add(int value) => Add((ulong)(uint)value);
		public void Add(bool value) => Add(value ? 1ul : 0ul);

		/// <summary>
		/// Adds each character as one UTF-16 unit, the same as Add((ushort)ch) per character
		/// </summary>
		public void Add(ReadOnlySpan<char> str)
		{
			foreach (char ch in str)
				Add((ulong)ch);
		}

		public void Add(string? str) => Add(str.AsSpan());

		public void AddLower(string? str)
		{
			foreach (char ch in str.AsSpan())
				Add((ulong)char.ToLowerInvariant(ch));
		}

		public ulong Finalize64()
		{
			ulong h = m_state;
			h ^= h >> 33;
			h *= kPrime1;
			h ^= h >> 29;
			h *= kPrime3;
			h ^= h >> 32;
			return h;
		}

		public uint Finalize32()
		{
			return HashUtil.XorFold64To32(Finalize64());
		}
	}

	public static class HashUtil
	{
		/// <summary>
		/// 32 bit FNV-1a over the lowercased UTF-16 units of str
		/// </summary>
		public static uint FNV1aLower(ReadOnlySpan<char> str)
		{
			uint hash = 2166136261;
			foreach (char ch in str)
			{
				hash ^= char.ToLowerInvariant(ch);
				hash *= 16777619;
			}
			return hash;
		}

		/// <summary>
		/// 64 bit FNV-1a over the lowercased UTF-16 units of str
		/// </summary>
		public static ulong HashLower64(ReadOnlySpan<char> str)
		{
			ulong hash = 14695981039346656037;
			foreach (char ch in str)
			{
				hash ^= char.ToLowerInvariant(ch);
				hash *= 1099511628211;
			}
			return hash;
		}

		/// <summary>
		/// Folds 64 bits into 32 by xoring the high half into the low half
		/// </summary>
		public static uint XorFold64To32(ulong value)
		{
			return (uint)(value ^ (value >> 32));
		}
	}
}
