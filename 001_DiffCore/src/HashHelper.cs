/*
 * Produces 32-bit hashes of text lines so that lines that are equal, or equal once whitespace and
 * optionally case are set aside, can be paired up. Exact and lowercase hashing feed the text
 * straight into a Lidgren.Core Hasher. The whitespace-insensitive variants first trim the line,
 * then stream it through a small state machine that sorts each character into delimiter,
 * whitespace or other, and a bit table decides what reaches the hasher. Those variants also yield
 * a second lines-diff hash that can skip a leading run of delimiters. HashFour32 is a separate
 * Murmur2-style mixer for four 32-bit values.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Unicode;
using Lidgren.Core;
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace DiffCore
{
	public static class HashHelper
	{
		/// <summary>
		/// Multiplier shared by every mixing step in HashFour32.
		/// </summary>
		const uint Murmur2_Mult = 1540483477;

		/// <summary>
		/// Each value is scrambled by multiply, xor with itself shifted right 24, multiply, then
		/// folded into the running hash, which is multiplied before every later fold, so swapping
		/// arguments changes the result.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static uint HashFour32( uint one, uint two, uint three, uint four )
		{
			uint hash = 2463063191; // Murmur2 seed

			#region Murmur2 Mixin part
			one *= Murmur2_Mult;
			one ^= one >> 24;
			one *= Murmur2_Mult;

			hash = hash ^ one;

			two *= Murmur2_Mult;
			two ^= two >> 24;
			two *= Murmur2_Mult;
			hash = (hash * Murmur2_Mult) ^ two;

			three *= Murmur2_Mult;
			three ^= three >> 24;
			three *= Murmur2_Mult;
			hash = (hash * Murmur2_Mult) ^ three;

			four *= Murmur2_Mult;
			four ^= four >> 24;
			four *= Murmur2_Mult;
			hash = (hash * Murmur2_Mult) ^ four;

			#endregion

			// Final xor-shift, multiply, xor-shift spreads the folded bits across the whole result
			// before returning.
			hash ^= (hash >> 13);
			hash *= Murmur2_Mult;

			// quick final mix
			return hash ^ (hash >> 15);
		}

		/// <summary>
		/// Shared value for blank lines when poolWhiteSpaceOnly is set, so every empty or
		/// whitespace-only line gets this same hash whatever its exact whitespace.
		/// </summary>
		static readonly uint SpaceHashed = HashExact(" ");
		public static readonly uint HashExactNewline = HashExact("\n");

		/// <summary>
		/// Empty input returns 0 without creating a hasher; otherwise all characters are added and
		/// the hasher's 32-bit finalization is returned.
		/// </summary>
		public static uint HashExact( ReadOnlySpan<char> str )
		{
			if( str == null || str.Length == 0 )
				return 0;

			var hasher = Hasher.Create();
			hasher.Add( str );
			return hasher.Finalize32();
		}

		/// <summary>
		/// String overload with the same contract: null or empty gives 0.
		/// </summary>
		public static uint HashExact( string? str )
		{
			if( str == null || str.Length == 0 )
				return 0;

			var hasher = Hasher.Create();
			hasher.Add( str );
			return hasher.Finalize32();
		}

		/// <summary>
		/// Same as HashExact but feeds the text through AddLower instead of Add; null or empty
		/// still gives 0.
		/// </summary>
		public static uint HashLowercase( string? str )
		{
			if( str == null || str.Length == 0 )
				return 0;

			var hasher = Hasher.Create();
			hasher.AddLower( str );
			return hasher.Finalize32();
		}

		/// <summary>
		/// The returned hash disregards leading and trailing whitespace and maps interior
		/// characters through the mode transition table. linesDiffHash receives the same value, or,
		/// when calcLinesDiffHash is set and a long enough leading delimiter run exists, a hash of
		/// the text after that run.
		/// </summary>
		public static uint HashIgnoreWhitespace( in ReadOnlySpan<char> str, bool poolWhiteSpaceOnly, string delimiters, bool calcLinesDiffHash, out uint linesDiffHash )
		{
			// An empty line is treated like a whitespace-only one: pooled to SpaceHashed, or 0
			// when pooling is off.
			if( str.Length == 0 )
			{
				if( poolWhiteSpaceOnly )
				{
					linesDiffHash = SpaceHashed;
					return SpaceHashed;
				}
				else
				{
					linesDiffHash = 0;
					return 0;
				}
			}

			#region spaces / delimiters
			// Skip leading whitespace; on an all-whitespace line this stops at str.Length.
			int firstSignificant = 0;
			for( ; firstSignificant < str.Length; ++firstSignificant )
			{
				if( !char.IsWhiteSpace( str[firstSignificant] ) )
					break;
			}

			// Walk back over trailing whitespace; the result is the exclusive end of the trimmed
			// text. On an all-whitespace line it ends one below firstSignificant, which the next
			// check catches.
			int lastSignificantPlusOne = str.Length;
			for( ; lastSignificantPlusOne >= firstSignificant; --lastSignificantPlusOne )
			{
				if( !char.IsWhiteSpace( str[lastSignificantPlusOne - 1] ) )
					break;
			}

			// Whitespace-only line: pooling makes all such lines equal, while without pooling the
			// untrimmed text is hashed exactly, so "  " and "\t" stay distinct.
			if( lastSignificantPlusOne <= firstSignificant )
			{
				if( poolWhiteSpaceOnly )
				{
					linesDiffHash = SpaceHashed;
					return SpaceHashed;
				}
				else
				{
					var hasher = Hasher.Create();
					hasher.Add( str );
					uint hash = hasher.Finalize32();
					linesDiffHash = hash;
					return hash;
				}
			}


			// Skip a leading run of delimiters. With delimiters ";" and the line "  ;;return
			// value;", trimming gives the range 2 to 17 and this loop stops at 4.
			int firstSignificantDelimiter = firstSignificant;
			for( ; firstSignificantDelimiter < lastSignificantPlusOne; ++firstSignificantDelimiter )
			{
				if( delimiters.IndexOf( str[firstSignificantDelimiter] ) == -1 )
					break;
			}
			// When fewer than 8 characters remain after the run, the run is not split off, so the
			// later check returns the main hash for both outputs; "  ;;x;" leaves 6 - 4 = 2 and is
			// reset to 2.
			if( (lastSignificantPlusOne - firstSignificantDelimiter) < 8 )
				firstSignificantDelimiter = firstSignificant;
			#endregion

			// trim start / end spaces
			// build hash:
			//   loop chars, fold delimiter only parts

			// build diff-hash:
			//   if (diff hash != normal hash):
			//       loop chars, fold leading delimiter part

			int calcMode = 0; // 0: delimiter, 1: space, 2: chars
			// Main hash over the trimmed range. calcMode starts at 0, so the first character is
			// handled as if it followed a delimiter.
			var hasher2 = Hasher.Create();
			for( int i = firstSignificant; i < lastSignificantPlusOne; ++i )
			{
				char ch = str[i];
				int newCalcMode;
				// Whitespace is tested first, so a whitespace character listed in delimiters still
				// counts as mode 1.
				if( char.IsWhiteSpace( ch ) )
					newCalcMode = 1;
				else if( delimiters.IndexOf( ch ) == -1 )
					newCalcMode = 2;
				else
					newCalcMode = 0;

				// Pack previous and new mode into an index from 0 to 10, doubled to a bit position
				// from 0 to 20; for example, ordinary text (2) followed by a space (1) gives (2 |
				// 4) << 1 = 12.
				int pos = ((calcMode | (newCalcMode << 2)) << 1);
				calcMode = newCalcMode;

				// Bit pos of the table decides whether one space is emitted for this transition,
				// and bit pos + 1 whether the character itself is, added as a single UTF-16 unit.
				if( ((0b0010_1011_0001_0001_0011_1011 >> pos) & 1) == 1 )
					hasher2.Add( (ushort)' ' );
				if( ((0b0010_1011_0001_0001_0011_1011 >> (pos + 1)) & 1) == 1 )
					hasher2.Add( (ushort)ch );
			}

			uint hash2 = hasher2.Finalize32();
			// No delimiter run was split off, or the caller did not ask for it: both outputs are
			// the main hash.
			if ( firstSignificant == firstSignificantDelimiter || !calcLinesDiffHash )
			{
				linesDiffHash = hash2;
				return hash2;
			}

			// Restart the same hasher from a fixed seed and hash again from after the delimiter
			// run, with the same table and calcMode reset to 0.
			ulong seed = 14313749767032793493ul;
			hasher2.Reset( ref seed );

			calcMode = 0;
			for( int i = firstSignificantDelimiter; i < lastSignificantPlusOne; ++i )
			{
				char ch = str[i];
				int newCalcMode;
				if( char.IsWhiteSpace( ch ) )
					newCalcMode = 1;
				else if( delimiters.IndexOf( ch ) == -1 )
					newCalcMode = 2;
				else
					newCalcMode = 0;

				int pos = ((calcMode | (newCalcMode << 2)) << 1);
				calcMode = newCalcMode;

				if( ((0b0010_1011_0001_0001_0011_1011 >> pos) & 1) == 1 )
					hasher2.Add( (ushort)' ' );
				if( ((0b0010_1011_0001_0001_0011_1011 >> (pos + 1)) & 1) == 1 )
					hasher2.Add( (ushort)ch );
			}
			linesDiffHash = hasher2.Finalize32();

			// The main hash is returned even when linesDiffHash differs from it.
			return hash2;
		}

		/// <summary>
		/// Same algorithm as HashIgnoreWhitespace, except that each character the table lets
		/// through is first lowered with char.ToLower, which uses the current culture; inserted
		/// spaces are unaffected.
		/// </summary>
		public static uint HashLowerIgnoreWhitespace( in ReadOnlySpan<char> str, bool poolWhiteSpaceOnly, string delimiters, bool calcLinesDiffHash, out uint linesDiffHash )
		{
			if( str.Length == 0 )
			{
				if( poolWhiteSpaceOnly )
				{
					linesDiffHash = SpaceHashed;
					return SpaceHashed;
				}
				else
				{
					linesDiffHash = 0;
					return 0;
				}
			}

			#region spaces / delimiters
			int firstSignificant = 0;
			for( ; firstSignificant < str.Length; ++firstSignificant )
			{
				if( !char.IsWhiteSpace( str[firstSignificant] ) )
					break;
			}

			int lastSignificantPlusOne = str.Length;
			for( ; lastSignificantPlusOne >= firstSignificant; --lastSignificantPlusOne )
			{
				if( !char.IsWhiteSpace( str[lastSignificantPlusOne - 1] ) )
					break;
			}

			if( lastSignificantPlusOne <= firstSignificant )
			{
				if( poolWhiteSpaceOnly )
				{
					linesDiffHash = SpaceHashed;
					return SpaceHashed;
				}
				else
				{
					// Same raw hash as the matching branch of HashIgnoreWhitespace, so unpooled
					// whitespace-only lines get equal values from both methods.
					var hasher = Hasher.Create();
					hasher.Add( str );
					uint hash = hasher.Finalize32();
					linesDiffHash = hash;
					return hash;
				}
			}


			int firstSignificantDelimiter = firstSignificant;
			for( ; firstSignificantDelimiter < lastSignificantPlusOne; ++firstSignificantDelimiter )
			{
				if( delimiters.IndexOf( str[firstSignificantDelimiter] ) == -1 )
					break;
			}
			if( (lastSignificantPlusOne - firstSignificantDelimiter) < 8 )
				firstSignificantDelimiter = firstSignificant;
			#endregion

			// trim start / end spaces
			// build hash:
			//   loop chars, fold delimiter only parts

			// build diff-hash:
			//   if (diff hash != normal hash):
			//       loop chars, fold leading delimiter part

			int calcMode = 0; // 0: delimiter, 1: space, 2: chars
			var hasher2 = Hasher.Create();
			for( int i = firstSignificant; i < lastSignificantPlusOne; ++i )
			{
				char ch = str[i];
				int newCalcMode;
				if( char.IsWhiteSpace( ch ) )
					newCalcMode = 1;
				else if( delimiters.IndexOf( ch ) == -1 )
					newCalcMode = 2;
				else
					newCalcMode = 0;

				int pos = ((calcMode | (newCalcMode << 2)) << 1);
				calcMode = newCalcMode;

				if( ((0b0010_1011_0001_0001_0011_1011 >> pos) & 1) == 1 )
					hasher2.Add( (ushort)' ' );
				if( ((0b0010_1011_0001_0001_0011_1011 >> (pos + 1)) & 1) == 1 )
				{
					ch = char.ToLower( ch );
					hasher2.Add( (ushort)ch );
				}
			}

			uint hash2 = hasher2.Finalize32();
			if ( firstSignificant == firstSignificantDelimiter || !calcLinesDiffHash )
			{
				linesDiffHash = hash2;
				return hash2;
			}

			ulong seed = 14313749767032793493ul;
			hasher2.Reset( ref seed );

			calcMode = 0;
			// The second pass lowers characters too, so both outputs of this method disregard
			// case.
			for( int i = firstSignificantDelimiter; i < lastSignificantPlusOne; ++i )
			{
				char ch = str[i];
				int newCalcMode;
				if( char.IsWhiteSpace( ch ) )
					newCalcMode = 1;
				else if( delimiters.IndexOf( ch ) == -1 )
					newCalcMode = 2;
				else
					newCalcMode = 0;

				int pos = ((calcMode | (newCalcMode << 2)) << 1);
				calcMode = newCalcMode;

				if( ((0b0010_1011_0001_0001_0011_1011 >> pos) & 1) == 1 )
					hasher2.Add( (ushort)' ' );
				if( ((0b0010_1011_0001_0001_0011_1011 >> (pos + 1)) & 1) == 1 )
				{
					ch = char.ToLower( ch );
					hasher2.Add( (ushort)ch );
				}
			}
			linesDiffHash = hasher2.Finalize32();

			return hash2;
		}
	}
}
