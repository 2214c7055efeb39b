/*
 * Splits two strings into matching, changed and one-sided runs by repeatedly finding the longest
 * common run in a region and cutting the region around it. Perform builds one
 * character-to-positions map of the right string and seeds the list with a single Processing edit
 * covering both strings. TrySplit then replaces each Processing edit in place with up to three
 * pieces until none remain. The search method must match how the map was built: lowered characters
 * when ignoring case, raw ones otherwise.
 */
using System;
using System.Runtime.CompilerServices;
using Lidgren.Core;

namespace DiffCore
{
	public static class FastStringDiffer
	{
		/// <summary>
		/// Scratch table for FasterFindStringLCS, reused across calls and grown to the largest
		/// LeftLength*RightLength seen.
		/// </summary>
		private static int[] s_lcsTable;

		public static FastList<StringEdit> Perform(ReadOnlySpan<char> left, ReadOnlySpan<char> right, bool ignoreCase)
		{
			var edits = new FastList<StringEdit>(8);

			var initialEdit = new StringEdit()
			{
				DiffType = SequenceEditType.Processing,
				LeftIndex = 0,
				LeftLength = left.Length,
				RightIndex = 0,
				RightLength = right.Length
			};

			var rightDict = MakeDict(right, ignoreCase);

			TrySplit(ignoreCase, rightDict, left, right, initialEdit, edits, 0);

			// Pieces inserted at the current index may still be Processing, so passes repeat until
			// a whole pass finds none.
			bool loop = true;
			while (loop)
			{
				loop = false;
				for (int i = 0; i < edits.Count; i++)
				{
					if (edits[i].DiffType == SequenceEditType.Processing)
					{
						var edit = edits[i];
						edits.RemoveAt(i);
						TrySplit(ignoreCase, rightDict, left, right, edit, edits, i);
						loop = true;
					}
				}
			}

			// The assignment reaches the stored entries because StringEdit is a reference type.
			foreach (var edit in edits.ReadOnlySpan)
			{
				edit.DisplayType = edit.DiffType;
			}

			return edits;
		}

		/// <summary>
		/// Pieces are inserted at editIndex in the order tail, match, head, each pushing the
		/// earlier ones back, so the list reads head, match, tail. A region empty on the left
		/// becomes OnlyInRight even when the right is empty too, as with two empty strings.
		/// </summary>
		private static void TrySplit(bool ignoreCase, System.Collections.Generic.Dictionary<char, FastList<int>> dict, ReadOnlySpan<char> left, ReadOnlySpan<char> right, StringEdit edit, FastList<StringEdit> edits, int editIndex)
		{
			if (edit.LeftLength == 0)
			{
				edit.DiffType = SequenceEditType.OnlyInRight;
				edits.Insert(editIndex, ref edit);
				return;
			}
			else if (edit.RightLength == 0)
			{
				edit.DiffType = SequenceEditType.OnlyInLeft;
				edits.Insert(editIndex, ref edit);
				return;
			}

			int lcsLeftIndex = 0;
			int lcsRightIndex = 0;
			int lcs = 0;

			if (ignoreCase)
			{
				lcs = BruteDictionaryLCSIgnoreCase(dict, left, right, edit, out lcsLeftIndex, out lcsRightIndex);
			}
			else
			{
				lcs = BruteDictionaryLCS(dict, left, right, edit, out lcsLeftIndex, out lcsRightIndex);
			}

			// if LCS not found we just mark the edit as "changed" and move on
			if (lcs == 0)
			{
				edit.DiffType = SequenceEditType.Changed;
				edits.Insert(editIndex, ref edit);
				return;
			}

			// found LCS, we need to split that region in three, and recursively process ones that aren't in the common subsequense

			// section right to the LCS
			int lcsEndLeftIndex = edit.LeftIndex + edit.LeftLength - (lcsLeftIndex + lcs);
			int lcsEndRightIndex = edit.RightIndex + edit.RightLength - (lcsRightIndex + lcs);
			// Tail lengths run from the match's end to the region's end. Example: left region 0 to
			// 10 with a match at 3 of length 4 gives 10 - 7 = 3 characters from 7.
			if (lcsEndLeftIndex > 0 || lcsEndRightIndex > 0)
			{
				var rightEdit = new StringEdit();
				rightEdit.LeftIndex = lcsLeftIndex + lcs;
				rightEdit.LeftLength = MathUtils.Max(0, lcsEndLeftIndex);
				rightEdit.RightIndex = lcsRightIndex + lcs;
				rightEdit.RightLength = MathUtils.Max(0, lcsEndRightIndex);

				if (rightEdit.LeftLength > 0 || rightEdit.RightLength > 0)
				{
					edits.Insert(editIndex, ref rightEdit);
				}

				// DiffType is set after Insert yet still lands in the list, which holds the same
				// object.
				if (rightEdit.LeftLength < 1)
				{
					rightEdit.DiffType = SequenceEditType.OnlyInRight;
				}
				else if (rightEdit.RightLength < 1)
				{
					rightEdit.DiffType = SequenceEditType.OnlyInLeft;
				}
				else
				{
					rightEdit.DiffType = SequenceEditType.Processing;
				}
			}

			// common subsequense edit
			var lcsEdit = new StringEdit();
			lcsEdit.DiffType = SequenceEditType.Match;
			lcsEdit.LeftIndex = lcsLeftIndex;
			lcsEdit.LeftLength = lcs;
			lcsEdit.RightIndex = lcsRightIndex;
			lcsEdit.RightLength = lcs;
			edits.Insert(editIndex, ref lcsEdit);

			// section left to the LCS
			if (lcsLeftIndex > edit.LeftIndex || lcsRightIndex > edit.RightIndex)
			{
				var leftEdit = new StringEdit();
				leftEdit.LeftIndex = edit.LeftIndex;
				leftEdit.LeftLength = lcsLeftIndex - edit.LeftIndex;
				leftEdit.RightIndex = edit.RightIndex;
				leftEdit.RightLength = lcsRightIndex - edit.RightIndex;

				if (leftEdit.LeftLength > 0 || leftEdit.RightLength > 0)
				{
					edits.Insert(editIndex, ref leftEdit);
				}

				if (leftEdit.LeftLength < 1)
				{
					leftEdit.DiffType = SequenceEditType.OnlyInRight;
				}
				else if (leftEdit.RightLength < 1)
				{
					leftEdit.DiffType = SequenceEditType.OnlyInLeft;
				}
				else
				{
					leftEdit.DiffType = SequenceEditType.Processing;
				}
			}
		}

		/// <summary>
		/// Dynamic-programming longest common substring over the edit's region. s_lcsTable holds a
		/// LeftLength by RightLength table row by row, where each cell is the length of the common
		/// run ending at those two positions. Only a strictly longer run replaces best, so ties
		/// keep the earlier one; the start is end minus length plus 1, offset by the region.
		/// </summary>
		public static int FasterFindStringLCS(ReadOnlySpan<char> left, ReadOnlySpan<char> right, SequenceEdit edit, out int lcsLeftIndex, out int lcsRightIndex)
		{
			lcsLeftIndex = 0;
			lcsRightIndex = 0;

			int lleft = edit.LeftLength;
			int lright = edit.RightLength;

			int len = lleft * lright;
			if (s_lcsTable == null || s_lcsTable.Length < len)
			{
				s_lcsTable = new int[len];
			}

			int best = 0;
			int si = 0;
			int secondIndex = lright + 1;
			int jstart = 0;

			{
				int index = 0;
				int i = 0;
				int j = 0;

				for (j = 0; j < lright; j++)
				{
					if (left[edit.LeftIndex] != right[edit.RightIndex + j])
					{
						s_lcsTable[j] = 0;
						continue;
					}
					else
					{
						if (best < 1)
							jstart = j;
						s_lcsTable[j] = 1;
						best = 1;
						continue;
					}
				}

				index = lright;

				// for all the left side we are currently matching
				for (i = 1; i < lleft; ++i)
				{
					j = 0;

					// if in current row we don't match the first j position
					if (left[edit.LeftIndex + i] != right[edit.RightIndex])
					{
						s_lcsTable[index] = 0;
						index++;
					}
					else
					{
						// a match in the first column starts a run of length 1
						if (best < 1)
						{
							best = 1;
							jstart = 0;
							si = i;
						}

						s_lcsTable[index] = 1;
						index++;
					}

					// for the remaining columns
					for (j = 1; j < lright; ++j)
					{
						// if we don't match at this column
						if (left[edit.LeftIndex + i] != right[edit.RightIndex + j])
						{
							s_lcsTable[index] = 0;
							index++;
							continue;
						}
						else
						{
							// add to the net match count, if its longer than best
							// record the left index and right index j
							int runLength = s_lcsTable[index - secondIndex] + 1;
							if (runLength > best)
							{
								jstart = j - runLength + 1;
								best = runLength;
								si = i - runLength + 1;
							}

							s_lcsTable[index] = runLength;
						}

						index++;
					}
				}
			}

			if (best == 0)
			{
				lcsLeftIndex = 0;
				lcsRightIndex = 0;

				return 0;
			}

			lcsLeftIndex = si + edit.LeftIndex;
			lcsRightIndex = jstart + edit.RightIndex;

			return best;
		}

		/// <summary>
		/// Positions are absolute indexes into str, listed in ascending order.
		/// </summary>
		public static System.Collections.Generic.Dictionary<char, FastList<int>> MakeDict(ReadOnlySpan<char> str, bool ignoreCasing)
		{
			var dict = new System.Collections.Generic.Dictionary<char, FastList<int>>(str.Length);
			for (int i = 0; i < str.Length; i++)
			{
				char c = str[i];
				if (ignoreCasing) { c = char.ToLower(c); }
				if (!dict.TryGetValue(c, out var list))
				{
					list = new FastList<int>(4);
					dict[c] = list;
				}
				list.Add(i);
			}
			return dict;
		}

		/// <summary>
		/// For each left position, finds equal characters through the map, keeps those inside the
		/// region's right range and extends forward while both sides stay in the region. Example:
		/// left "abcd" against right "xbcy" finds b and extends over c, giving length 2 at 1 and 1.
		/// The map must hold raw characters, or uppercase letters find no entry.
		/// </summary>
		public static int BruteDictionaryLCS(
			System.Collections.Generic.Dictionary<char, FastList<int>> rightDict,
			ReadOnlySpan<char> left,
			ReadOnlySpan<char> right,
			SequenceEdit edit,
			out int lcsLeftIndex,
			out int lcsRightIndex)
		{
			lcsLeftIndex = 0;
			lcsRightIndex = 0;
			int longestCommon = 0;

			for (int li = 0; li < edit.LeftLength; li++)
			{
				int lio = li + edit.LeftIndex;

				if (rightDict.TryGetValue(left[lio], out var rl))
				{
					foreach (int rio in rl.ReadOnlySpan)
					{
						if (rio >= edit.RightIndex &&
							rio < (edit.RightIndex + edit.RightLength))
						{
							int length = 1;
							while ((li + length < edit.LeftLength) &&
								((rio + length - edit.RightIndex) < edit.RightLength) &&
								left[lio + length] == right[rio + length])
							{
								++length;
							}
							if (length > longestCommon)
							{
								longestCommon = length;
								lcsLeftIndex = lio;
								lcsRightIndex = rio;
							}
						}
					}
				}
			}

			return longestCommon;
		}

		/// <summary>
		/// Lowers the lookup key to match a map built with ignoreCasing.
		/// </summary>
		public static int BruteDictionaryLCSIgnoreCase(
			System.Collections.Generic.Dictionary<char, FastList<int>> rightDict,
			ReadOnlySpan<char> left,
			ReadOnlySpan<char> right,
			SequenceEdit edit,
			out int lcsLeftIndex,
			out int lcsRightIndex)
		{
			lcsLeftIndex = 0;
			lcsRightIndex = 0;
			int longestCommon = 0;

			for (int li = 0; li < edit.LeftLength; li++)
			{
				int lio = li + edit.LeftIndex;

				if (rightDict.TryGetValue(char.ToLower(left[lio]), out var rl))
				{
					foreach (int rio in rl.ReadOnlySpan)
					{
						if (rio >= edit.RightIndex &&
							rio < (edit.RightIndex + edit.RightLength))
						{
							int length = 1;
							while ((li + length < edit.LeftLength) &&
								((rio + length - edit.RightIndex) < edit.RightLength) &&
								EqualsIgnoreCase(left[lio + length], right[rio + length]))
							{
								++length;
							}
							if (length > longestCommon)
							{
								longestCommon = length;
								lcsLeftIndex = lio;
								lcsRightIndex = rio;
							}
						}
					}
				}
			}

			return longestCommon;
		}

		/// <summary>
		/// Plain equality first, so identical characters skip both culture-sensitive char.ToLower
		/// calls.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static bool EqualsIgnoreCase(char a, char b)
		{
			return a == b || char.ToLower(a) == char.ToLower(b);
		}
	}
}
