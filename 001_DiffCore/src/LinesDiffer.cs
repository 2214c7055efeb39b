/*
 * Computes a line-level diff between two string arrays on top of a generic sequence differ. The
 * constructor hashes every line three ways in parallel. Perform builds right-side hash indexes
 * with PrepareLCS, then runs the base algorithm, which calls back into FindLCS, FindSingleLineLCS,
 * the comparison methods, GetMergeThreshold and MergeChange. After that it runs a chain of
 * optional passes; any pass that reports a change is followed by MergeConsecutive and
 * FixupZeroLengthIndices. The hash arrays are fixed after construction, but the lookup tables must
 * be filled by PrepareLCS before FindLCS reads them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Lidgren.Core;

namespace DiffCore;


/// <summary>
/// Every per-line array here is indexed by line number, so left arrays have left.Length entries and
/// right arrays have right.Length entries.
/// </summary>
public sealed class LinesDiffer : SequenceDiffer<string, LineEdit>
{
	/// <summary>
	/// Hashes from the whitespace-ignoring hash call, lowercased when the rules are
	/// case-insensitive; they drive similarity and blank-line checks.
	/// </summary>
	private readonly uint[] m_noWhiteSpaceLeftHashes;
	private readonly uint[] m_noWhiteSpaceRightHashes;
	/// <summary>
	/// The out value of that same whitespace-ignoring call; FindLCS uses it as the key for runs and
	/// PrepareLCS uses it for its indexes and running sums.
	/// </summary>
	private readonly uint[] m_lineMatchingLeftHashes;
	private readonly uint[] m_lineMatchingRightHashes;
	/// <summary>
	/// Whole-line hashes, lowercased when case-insensitive; they are a fast pre-check before any
	/// string comparison.
	/// </summary>
	private readonly uint[] m_exactLeftHashes;
	private readonly uint[] m_exactRightHashes;
	/// <summary>
	/// Base LCS weight of each left line from GetBaseWeight; only the left side needs one because
	/// LinesWeighTokensForLCS sums left weights.
	/// </summary>
	private readonly float[] m_leftWeights;
	private LineSimilarityCache m_similarityCache;

	#region PrepareLCS Variables
	/// <summary>
	/// Set from the rules on every FindLCS call and read by LinesWeighTokensForLCS, so
	/// FindSingleLineLCS scores with whatever the last FindLCS left here, which is false before any
	/// call.
	/// </summary>
	private bool m_linesLCSDistanceHintEnabled = false;
	/// <summary>
	/// Each lookup maps a hash to an offset in its data array; the slot at that offset holds a
	/// count, followed by that many ascending right line indices.
	/// </summary>
	private LookupUInt32<int> m_lookupEntries;
	private LookupUInt32<int> m_quadLookupEntries;
	private int[] m_lookupData;
	private int[] m_quadLookupData;
	/// <summary>
	/// Running sums of the line-matching hashes, one entry longer than the line count, so any range
	/// sum is sums[end] - sums[start].
	/// </summary>
	private uint[] m_leftSums;
	private uint[] m_rightSums;
	#endregion

	/// <summary>
	/// Fills all hash arrays before anything else runs; nothing in the differ recomputes them.
	/// </summary>
	public LinesDiffer(TimingBase timing, DiffRules rules, LineSimilarityCache similarityCache, string[] left, string[] right) : base(timing, rules, left, right)
	{
		timing.Enter("setupHashes");
		m_left = left;
		m_right = right;
		m_noWhiteSpaceLeftHashes = new uint[left.Length];
		m_exactLeftHashes = new uint[left.Length];
		m_lineMatchingLeftHashes = new uint[left.Length];
		m_leftWeights = new float[left.Length];
		m_noWhiteSpaceRightHashes = new uint[right.Length];
		m_lineMatchingRightHashes = new uint[right.Length];
		m_exactRightHashes = new uint[right.Length];
		m_similarityCache = similarityCache;
		string delims = rules.Delimiters;
		bool ignoreCase = !rules.CaseSensitive;

		// Each iteration writes only slot i of each array, so the iterations never share a slot.
		Parallel.For(0, m_noWhiteSpaceLeftHashes.Length, (i) =>
		{
			string str = left[i];
			uint noWhiteSpaceHash;
			uint lineMatchingHash;
			uint exactHash;
			if (!ignoreCase)
			{
				noWhiteSpaceHash = HashHelper.HashIgnoreWhitespace(str.AsSpan(), true, delims, true, out lineMatchingHash);
			}
			else
			{
				noWhiteSpaceHash = HashHelper.HashLowerIgnoreWhitespace(str.AsSpan(), true, delims, true, out lineMatchingHash);
			}
			// Case-insensitive mode uses lowercase hashes here; IsLeftRightExactlyEqual pairs this
			// with an ignore-case string compare.
			exactHash = (ignoreCase ? HashHelper.HashLowercase(str) : HashHelper.HashExact(str));
			m_exactLeftHashes[i] = exactHash;
			m_noWhiteSpaceLeftHashes[i] = noWhiteSpaceHash;
			m_lineMatchingLeftHashes[i] = lineMatchingHash;
			m_leftWeights[i] = GetBaseWeight(str);
		});

		// Same hashing as the left loop, but with no weight, since weights are read only by line
		// index on the left.
		Parallel.For(0, m_noWhiteSpaceRightHashes.Length, (i) =>
		{
			string str = right[i];
			uint noWhiteSpaceHash;
			uint lineMatchingHash;
			uint exactHash;
			if (!ignoreCase)
			{
				noWhiteSpaceHash = HashHelper.HashIgnoreWhitespace(str.AsSpan(), true, delims, true, out lineMatchingHash);
			}
			else
			{
				noWhiteSpaceHash = HashHelper.HashLowerIgnoreWhitespace(str.AsSpan(), true, delims, true, out lineMatchingHash);
			}
			exactHash = (ignoreCase ? HashHelper.HashLowercase(str) : HashHelper.HashExact(str));
			m_exactRightHashes[i] = exactHash;
			m_noWhiteSpaceRightHashes[i] = noWhiteSpaceHash;
			m_lineMatchingRightHashes[i] = lineMatchingHash;
		});
		timing.Exit();
	}
	/// <summary>
	/// Pass order matters: each pass sees the edits left by the one before it, and every change is
	/// normalised by merging and index fixup before the next pass runs.
	/// </summary>
	public override FastList<LineEdit> Perform(TimingBase timing, IDiffProgress? progress, PerformDiffFlags performFlags, FastList<LineEdit>? initialEdits = null)
	{
		timing.Enter("PrepareLCS");
		PrepareLCS(progress);
		timing.Exit();
		// PrepareLCS may have stopped early and left its tables unset, so it must not reach
		// base.Perform.
		if (progress?.IsCancelled == true)
		{
			return new FastList<LineEdit>(0);
		}
		timing.Enter("base");
		FastList<LineEdit> edits = base.Perform(timing, progress, performFlags, initialEdits);
		timing.Exit();
		// Cancellation here returns the base edits as they stand, while every later cancellation
		// check returns an empty list.
		if (progress?.IsCancelled == true)
		{
			return edits;
		}
		bool changedNodeSlide = false;
		if ((m_rules.Features & DifferFeatures.UseNodeSliding) == DifferFeatures.UseNodeSliding)
		{
			timing.Enter("nodeSliding");
			LinesNodeSlider nodeSlider = new LinesNodeSlider(this, m_rules.SpacesPerTab);
			changedNodeSlide = nodeSlider.Perform(m_left, m_right, edits);
			timing.Exit();
		}
		// Both calls run only when slides or removals could have left adjacent edits of one type
		// or stale zero-length indices.
		if (RemoveEmptyEdits(edits) > 0 || changedNodeSlide)
		{
			MergeConsecutive(edits);
			FixupZeroLengthIndices(edits);
		}
		if ((m_rules.Features & DifferFeatures.PostCreateChangedEdits) == DifferFeatures.PostCreateChangedEdits)
		{
			timing.Enter("postCreateChanged");
			bool changedPCC = false;
			// Splits Match edits whose lines are hash-matched but not textually identical into
			// Match and Changed runs; the pieces inserted as Match are exact, so rechecking them
			// returns null.
			for (int editIndex = 0; editIndex < edits.Count; editIndex++)
			{
				LineEdit edit = edits[editIndex];
				if (edit.DiffType == SequenceEditType.Match)
				{
					FastList<LineEdit>? changes = MakeChangeFromMatch(edit);
					if (changes != null)
					{
						edits.RemoveAt(editIndex);
						for (int changedEdit = 0; changedEdit < changes.Count; changedEdit++)
						{
							// Pieces are inserted in order at the removed slot, so the list stays
							// sorted by position.
							edits.Insert(editIndex + changedEdit, ref changes[changedEdit]);
						}
						changedPCC = true;
					}
				}
			}
			if (changedPCC)
			{
				MergeConsecutive(edits);
				FixupZeroLengthIndices(edits);
			}
			timing.Exit();
		}
		if (progress?.IsCancelled == true)
		{
			return new FastList<LineEdit>(0);
		}
		// Swaps split insert and delete runs together so the merge below can join them.
		if ((m_rules.Features & DifferFeatures.FixLineSplitters) == DifferFeatures.FixLineSplitters)
		{
			timing.Enter("fixSplitEdits");
			if (FixSplitEdits(edits) > 0)
			{
				MergeConsecutive(edits);
				FixupZeroLengthIndices(edits);
			}
			timing.Exit();
		}
		if (progress?.IsCancelled == true)
		{
			return new FastList<LineEdit>(0);
		}
		if ((m_rules.Features & DifferFeatures.PostCreateChangedEdits) == DifferFeatures.PostCreateChangedEdits)
		{
			timing.Enter("createChanged");
			if (CreateChanged(timing, progress, edits) > 0)
			{
				MergeConsecutive(edits);
				FixupZeroLengthIndices(edits);
			}
			timing.Exit();
		}
		if (progress?.IsCancelled == true)
		{
			return new FastList<LineEdit>(0);
		}
		timing.Enter("mergeConsecutive");
		// Applied last so whole-line equal lines inside Changed blocks are shown as matches after
		// all other merging is done.
		if (FindExactMatchesInChanged(edits) > 0)
		{
			MergeConsecutive(edits);
			FixupZeroLengthIndices(edits);
		}
		timing.Exit();
		timing.Enter("removeLockedEdits");
		RemoveLockedEdits(edits);
		timing.Exit();
		return edits;
	}

	/// <summary>
	/// Splits each Changed edit into alternating Changed and Match pieces where paired lines are
	/// equal, and returns how many edits were split. E.g. a three-line change where only the middle
	/// pair is equal becomes Changed(1), Match(1), Changed(1). Lines past the shorter side's length
	/// end the pieces as one OnlyInLeft or OnlyInRight.
	/// </summary>
	private int FindExactMatchesInChanged(FastList<LineEdit> edits)
	{
		bool whiteSpaceLengthsDoNotMatter = m_rules.IgnoreWhitespaceLengthChanges;
		int fixedLockChange = 0;
		for (int i = 0; i < edits.Count; i++)
		{
			LineEdit edit = edits[i];
			if (edit.DiffType == SequenceEditType.Changed)
			{
				int commonLength = MathUtils.Min(edit.LeftLength, edit.RightLength);
				List<LineEdit>? matches = null;
				for (int changedIndex = 0; changedIndex < commonLength; changedIndex++)
				{
					bool isExact = false;
					// With whitespace lengths ignored, equality uses the whitespace-insensitive
					// hash, which IsLeftRightSimilar returns as 1 or 0.
					if (whiteSpaceLengthsDoNotMatter)
					{
						isExact = IsLeftRightSimilar(edit.LeftIndex + changedIndex, edit.RightIndex + changedIndex) >= 1.0f;
					}
					else
					{
						isExact = IsLeftRightExactlyEqual(edit.LeftIndex + changedIndex, edit.RightIndex + changedIndex);
					}
					if (isExact)
					{
						// The list starts at the first equal pair; unequal lines before it are
						// covered by one Changed prefix of length changedIndex.
						if (matches == null)
						{
							matches = new List<LineEdit>(4);
							if (changedIndex > 0)
							{
								LineEdit partialChanged = new LineEdit();
								partialChanged.LeftIndex = edit.LeftIndex;
								partialChanged.LeftLength = changedIndex;
								partialChanged.RightIndex = edit.RightIndex;
								partialChanged.RightLength = changedIndex;
								partialChanged.DiffType = SequenceEditType.Changed;
								partialChanged.DisplayType = SequenceEditType.Changed;
								matches.Add(partialChanged);
							}
						}
						// LineEdit is a reference type here, so growing prevEdit's lengths extends
						// the piece already in the list.
						LineEdit? prevEdit = matches.Count == 0 ? null : matches[matches.Count - 1];
						if (prevEdit != null && prevEdit.DiffType == SequenceEditType.Match)
						{
							prevEdit.LeftLength++;
							prevEdit.RightLength++;
						}
						else
						{
							LineEdit exactMatch = new LineEdit();
							exactMatch.LeftIndex = edit.LeftIndex + changedIndex;
							exactMatch.LeftLength = 1;
							exactMatch.RightIndex = edit.RightIndex + changedIndex;
							exactMatch.RightLength = 1;
							exactMatch.DiffType = SequenceEditType.Match;
							exactMatch.DisplayType = SequenceEditType.Match;
							matches.Add(exactMatch);
						}
					}
					else
					{
						// Unequal lines seen before the first equal pair are skipped here because
						// the prefix created later already covers them.
						if (matches != null)
						{
							LineEdit? prevEdit = matches[matches.Count - 1];
							if (prevEdit.DiffType == SequenceEditType.Changed)
							{
								prevEdit.LeftLength++;
								prevEdit.RightLength++;
							}
							else
							{
								LineEdit partialChange = new LineEdit();
								partialChange.LeftIndex = edit.LeftIndex + changedIndex;
								partialChange.LeftLength = 1;
								partialChange.RightIndex = edit.RightIndex + changedIndex;
								partialChange.RightLength = 1;
								partialChange.DiffType = SequenceEditType.Changed;
								partialChange.DisplayType = SequenceEditType.Changed;
								matches.Add(partialChange);
							}
						}
					}
				}
				if (matches != null)
				{
					if (edit.LeftLength != edit.RightLength)
					{
						SequenceEditType restType = edit.LeftLength > commonLength ? SequenceEditType.OnlyInLeft : SequenceEditType.OnlyInRight;
						matches.Add(new LineEdit() { DiffType = restType, DisplayType = restType, LeftIndex = edit.LeftIndex + commonLength, LeftLength = edit.LeftLength - commonLength, RightIndex = edit.RightIndex + commonLength, RightLength = edit.RightLength - commonLength });
					}
					// Pieces are inserted back to front at i so they end up in order, and i then
					// moves past them, so the pieces are not split again.
					edits.RemoveAt(i);
					for (int matchIndex = matches.Count - 1; matchIndex >= 0; matchIndex--)
					{
						LineEdit match = matches[matchIndex];
						edits.Insert(i, ref match);
					}
					// re-examine matches with next entry in loop
					i = i + matches.Count - 1;
					fixedLockChange = fixedLockChange + 1;
				}
			}
		}
		return fixedLockChange;
	}

	/// <summary>
	/// Looks for delete, insert, delete (or insert, delete, insert) triples and swaps the last two,
	/// so the like-typed edits become neighbours for MergeConsecutive. Returns the number of swaps.
	/// </summary>
	private int FixSplitEdits(FastList<LineEdit> edits)
	{
		int fixedLockChange = 0;
		for (int i = 0; i < edits.Count - 2; i++)
		{
			LineEdit firstEdit = edits[i];
			LineEdit secondEdit = edits[i + 1];
			LineEdit thirdEdit = edits[i + 2];
			// Switch/match or unmatch
			if (firstEdit.DiffType == thirdEdit.DiffType)
			{
				// E.g. left [2,4) at right 5, then right [5,7) at left 4, then left [4,6) at right
				// 7 become left [4,6) at right 5, then right [5,7) at left 6.
				if (firstEdit.DiffType == SequenceEditType.OnlyInLeft && secondEdit.DiffType == SequenceEditType.OnlyInRight)
				{
					secondEdit.LeftIndex = thirdEdit.LeftIndex + thirdEdit.LeftLength;
					thirdEdit.RightIndex = firstEdit.RightIndex;
					edits[i + 1] = thirdEdit;
					edits[i + 2] = secondEdit;
					fixedLockChange++;
				}
				else if (firstEdit.DiffType == SequenceEditType.OnlyInRight && secondEdit.DiffType == SequenceEditType.OnlyInLeft)
				{
					secondEdit.RightIndex = thirdEdit.RightIndex + thirdEdit.RightLength;
					thirdEdit.LeftIndex = firstEdit.LeftIndex;
					edits[i + 1] = thirdEdit;
					edits[i + 2] = secondEdit;
					fixedLockChange++;
				}
			}
		}
		return fixedLockChange;
	}

	/// <summary>
	/// Returns null when every pair in the match is exactly equal, otherwise Match and Changed runs
	/// that together cover the edit. E.g. pairs equal, equal, unequal, unequal, equal give
	/// Match(2), Changed(2), Match(1). Only LeftLength is scanned, because a Match pairs lines one
	/// to one.
	/// </summary>
	private FastList<LineEdit>? MakeChangeFromMatch(LineEdit edit)
	{
		int firstChangeIndex = -1;
		for (int i = 0; i < edit.LeftLength; i++)
		{
			if (!IsLeftRightExactlyEqual(edit.LeftIndex + i, edit.RightIndex + i))
			{
				firstChangeIndex = i;
				break;
			}
		}
		if (firstChangeIndex == -1)
		{
			// exact match.
			return null;
		}
		FastList<LineEdit> changes = new FastList<LineEdit>(3);
		if (firstChangeIndex > 0)
		{
			LineEdit firstMatch = new LineEdit();
			firstMatch.DiffType = SequenceEditType.Match;
			firstMatch.LeftIndex = edit.LeftIndex;
			firstMatch.LeftLength = firstChangeIndex;
			firstMatch.RightIndex = edit.RightIndex;
			firstMatch.RightLength = firstChangeIndex;
			changes.Add(ref firstMatch);
		}

		// Each round takes an unequal run and then an equal run; an empty run means the end was
		// reached, which ends the loop.
		do
		{
			// find next match
			int lastIndex = firstChangeIndex;
			for (int i = firstChangeIndex; i < edit.LeftLength; i++)
			{
				if (IsLeftRightExactlyEqual(edit.LeftIndex + i, edit.RightIndex + i))
				{
					break;
				}
				lastIndex = i + 1;
			}
			if (lastIndex != firstChangeIndex)
			{
				LineEdit change = new LineEdit();
				change.DiffType = SequenceEditType.Changed;
				change.DisplayType = SequenceEditType.Changed;
				change.LeftIndex = edit.LeftIndex + firstChangeIndex;
				change.LeftLength = lastIndex - firstChangeIndex;
				change.RightIndex = edit.RightIndex + firstChangeIndex;
				change.RightLength = lastIndex - firstChangeIndex;
				changes.Add(ref change);
			}
			else
			{
				break;
			}
			firstChangeIndex = lastIndex;
			for (int i = lastIndex; i < edit.LeftLength; i++)
			{
				if (!IsLeftRightExactlyEqual(edit.LeftIndex + i, edit.RightIndex + i))
				{
					break;
				}
				lastIndex = i + 1;
			}
			if (lastIndex != firstChangeIndex)
			{
				LineEdit change = new LineEdit();
				change.DiffType = SequenceEditType.Match;
				change.DisplayType = SequenceEditType.Match;
				change.LeftIndex = edit.LeftIndex + firstChangeIndex;
				change.LeftLength = lastIndex - firstChangeIndex;
				change.RightIndex = edit.RightIndex + firstChangeIndex;
				change.RightLength = lastIndex - firstChangeIndex;
				changes.Add(ref change);
			}
			else
			{
				break;
			}
			firstChangeIndex = lastIndex;
		} while (firstChangeIndex < edit.LeftLength);
		return changes;
	}

	/// <summary>
	/// Check left-right hashes to determine equal-ness.  This ignores whitespace lengths.  i.e. 5 spaces == 1 space.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public bool IsLeftRightExactlyEqual(int leftIndex, int rightIndex)
	{
		// A hash mismatch rejects at once; equal hashes still go through a full string compare, so
		// a hash collision cannot report equality.
		if (m_exactLeftHashes[leftIndex] != m_exactRightHashes[rightIndex])
		{
			return false;
		}

		if (!m_rules.CaseSensitive)
		{
			return m_left[leftIndex].Equals(m_right[rightIndex], StringComparison.CurrentCultureIgnoreCase);
		}
		else
		{
			return m_left[leftIndex].Equals(m_right[rightIndex]);
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public override float IsLeftRightSimilar(int leftIndex, int rightIndex)
	{
		// Returns only 1 or 0, although callers treat it as a score.
		bool similar = m_noWhiteSpaceLeftHashes[leftIndex] == m_noWhiteSpaceRightHashes[rightIndex];
		return similar ? 1.0f : 0.0f;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public override float IsLeftEqualIgnoreWhitespace(int leftIndex1, int leftIndex2)
	{
		bool similar = m_noWhiteSpaceLeftHashes[leftIndex1] == m_noWhiteSpaceLeftHashes[leftIndex2];
		return similar ? 1.0f : 0.0f;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public override bool IsLeftExactlyEqual(int leftIndex1, int leftIndex2)
	{
		return m_exactLeftHashes[leftIndex1] == m_exactLeftHashes[leftIndex2];
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public override float IsRightEqual(int rightIndex1, int rightIndex2)
	{
		bool similar = m_noWhiteSpaceRightHashes[rightIndex1] == m_noWhiteSpaceRightHashes[rightIndex2];
		return similar ? 1.0f : 0.0f;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public override bool IsRightExactlyEqual(int rightIndex1, int rightIndex2)
	{
		return m_exactRightHashes[rightIndex1] == m_exactRightHashes[rightIndex2];
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public override bool IsLeftEmptyOrWhitespace(int index)
	{
		// Relies on the whitespace-insensitive hash being zero for a line; the same test drops
		// such lines from the exact bonus in LinesWeighTokensForLCS.
		return m_noWhiteSpaceLeftHashes[index] == 0;
	}

	public override bool IsRightEmptyOrWhitespace(int index)
	{
		return m_noWhiteSpaceRightHashes[index] == 0;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	private float GetBaseWeight(string str)
	{
		if (string.IsNullOrWhiteSpace(str))
		{
			return 0.1f;
		}
		if (!HasAlphaNumerical(str))
		{
			return 0.99f;
		}
		// Length adds at most 0.49, so an 80-character line weighs 1.00008, and the cap is reached
		// only at 490000 characters.
		return 1.0f + MathUtils.Min(0.49f, (str.Length * 0.000001f));
	}

	public override float WeighTokensForLCS(int leftIndex, int rightIndex, int length, int leftRelativeIndex, int rightRelativeIndex, float leftPercentIndex, float rightPercentIndex)
	{
		CoreException.Throw("unused! we call non-virtual LinesWeighTokensForLCS instead");
		return 0;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public float LinesWeighTokensForLCS(int leftIndex, int rightIndex, int length, int leftRelativeIndex, int rightRelativeIndex, int leftMaxIndex, int rightMaxIndex)
	{
		float[] weights = m_leftWeights;
		uint[] noWs = m_noWhiteSpaceLeftHashes;
		uint[] exactLeft = m_exactLeftHashes;
		uint[] exactRight = m_exactRightHashes;
		float total = 0f;
		int toLength = leftIndex + length;
		for (int ind = leftIndex; ind < toLength; ind = ind + 1)
		{
			total = total + weights[ind];
			if (noWs[ind] != 0 && exactLeft[ind] == exactRight[rightIndex + ind - leftIndex])
			{ // if exact equals, kv. weight != 1
				total = total + MagicNumbers.kExactMatchLCSBonus;
			}
		}
		// A run that starts at both range starts gets a 0.1 bonus, and a run that reaches the tail
		// of the arrays gets the same bonus instead.
		if (leftRelativeIndex == 0 && rightRelativeIndex == 0)
		{
			total = total + 0.1f;
		}
		else if (leftIndex + length >= weights.Length - 1 && rightIndex + length >= exactRight.Length - 1)
		{
			total = total + 0.1f;
		}
		// closer the check to both being equivalent in relative readable values (character blocks aka no i++, i++, i++), more weight
		if (m_linesLCSDistanceHintEnabled)
		{ 
			// Each penalty is capped at 0.49; e.g. relative offsets of 10 and 30 cost 20 * 0.005 =
			// 0.1. leftMaxIndex and rightMaxIndex must be nonzero for the percentages.
			total = total - MathUtils.Min(0.49f, (MathF.Abs(leftRelativeIndex - rightRelativeIndex) * MagicNumbers.kRelativeDistancePenaltyPerLine));
			float leftPercentIndex = ((float)leftIndex) / leftMaxIndex;
			float rightPercentIndex = ((float)rightIndex) / rightMaxIndex;
			total = total - MathUtils.Min(0.49f, (MathF.Abs(leftPercentIndex - rightPercentIndex) * MagicNumbers.kMaxPercentageDistancePenalty));
		}
		return total;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static bool HasAlphaNumerical(string str)
	{
		for (int i = 0; i < str.Length; i++)
		{
			// char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII.
			if (char.IsLetterOrDigit(str[i]))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// edits[editIndex] and edits[editIndex + 1] are the pair under test; if either spans more than
	/// one line, the result is 0.34 regardless of its neighbours.
	/// </summary>
	protected override float GetMergeThreshold(ReadOnlySpan<LineEdit> edits, int editIndex)
	{
		LineEdit mergeEndEdit = edits[editIndex];
		LineEdit mergeStartEdit = edits[editIndex + 1];
		if (MathUtils.Max(MathUtils.Max(mergeEndEdit.LeftLength, mergeEndEdit.RightLength), MathUtils.Max(mergeStartEdit.LeftLength, mergeStartEdit.RightLength)) > 1)
		{
			return 0.34f;
		}
		int leftValue = 0;
		int rightValue = 0;
		// Each neighbour scores 1 when it is missing, Match or Locked, 2 when it is Changed, and 0
		// otherwise; e.g. Match before and Changed after sum to 3.
		if (editIndex - 1 < 0 || edits[editIndex - 1].DiffType == SequenceEditType.Match || edits[editIndex - 1].DiffType == SequenceEditType.Locked)
		{
			leftValue = 1;
		}
		else if (edits[editIndex - 1].DiffType == SequenceEditType.Changed)
		{
			leftValue = 2;
		}
		if (editIndex + 2 >= edits.Length || edits[editIndex + 2].DiffType == SequenceEditType.Match || edits[editIndex + 2].DiffType == SequenceEditType.Locked)
		{
			rightValue = 1;
		}
		else if (edits[editIndex + 2].DiffType == SequenceEditType.Changed)
		{
			rightValue = 2;
		}

		// Each neighbour scores 0 to 2, so the sum is 0 to 4 and the default branch cannot be
		// reached.
		switch (leftValue + rightValue)
		{
			case 0:
			case 1:
				return 0.34f; // any merge matches (including match on match) is below this value, if between edits
			case 2:
				return -0.83f; // 2nd best match option, support to merge if match on other match (ie. PUT * matches/on GET)
			case 3:
				return -0.32999998f; // not sure..., which possibilities get here
			case 4:
				return -1.915f; // 3 changes in a row, suport merges up until here
			default:
				CoreException.Throw("Never get here");
				break;
		}
		return 0f;
	}

	/// <summary>
	/// Pairs a deleted block with an inserted block using SimilarDiffer on just those lines. It
	/// returns null when cancelled or when nothing pairs up, otherwise edits in absolute line
	/// indices.
	/// </summary>
	protected override FastList<LineEdit>? MergeChange(TimingBase timing, IDiffProgress? progress, DiffRules similarDifferRules, LineEdit onlyInLeft, LineEdit onlyInRight, float threshold)
	{
		// timing is dummy here!
		// try to compare each left space with each right entry, when left == same nws, and left == same nws (for left in right)
		string[] leftArray;
		int leftOffset;
		// A block that covers the whole side reuses the array; otherwise the lines are copied, and
		// the offset lets SimilarDiffer index the full exact-hash arrays.
		if (onlyInLeft.LeftIndex == 0 && m_left.Length == onlyInLeft.LeftLength)
		{
			leftOffset = 0;
			leftArray = m_left;
		}
		else
		{
			leftOffset = onlyInLeft.LeftIndex;
			leftArray = new string[onlyInLeft.LeftLength];
			for (int i = 0; i < onlyInLeft.LeftLength; i++)
			{
				leftArray[i] = m_left[onlyInLeft.LeftIndex + i];
			}
		}
		string[] rightArray;
		int rightOffset;
		if (onlyInRight.RightIndex == 0 && onlyInRight.RightLength == m_right.Length)
		{
			rightOffset = 0;
			rightArray = m_right;
		}
		else
		{
			rightOffset = onlyInRight.RightIndex;
			rightArray = new string[onlyInRight.RightLength];
			for (int i = 0; i < onlyInRight.RightLength; i++)
			{
				rightArray[i] = m_right[onlyInRight.RightIndex + i];
			}
		}
		// A single line facing a single line where either side is blank becomes one Changed edit
		// at once, without running SimilarDiffer.
		if (onlyInLeft.LeftLength == 1 && onlyInRight.RightLength == 1)
		{
			if (string.IsNullOrWhiteSpace(leftArray[0]) || string.IsNullOrWhiteSpace(rightArray[0]))
			{
				LineEdit changedEdit = new LineEdit()
				{
					DiffType = SequenceEditType.Changed,
					LeftIndex = onlyInLeft.LeftIndex,
					LeftLength = 1,
					RightIndex = onlyInRight.RightIndex,
					RightLength = 1,
				};
				FastList<LineEdit> changedList = new FastList<LineEdit>(1);
				changedList.Add(ref changedEdit);
				return changedList;
			}
		}
		// The timing passed in is not used; SimilarDiffer always gets DummyTiming.
		SimilarDiffer similarDiffer = new SimilarDiffer(DummyTiming.Instance, similarDifferRules, m_similarityCache, leftArray, rightArray, m_exactLeftHashes, leftOffset, m_exactRightHashes, rightOffset, threshold);
		FastList<SequenceEdit> differEdits = similarDiffer.Perform(DummyTiming.Instance, progress, PerformDiffFlags.None);
		if (progress?.IsCancelled == true)
		{
			return null;
		}
		if (differEdits.Count == 2 && differEdits[0].DiffType == SequenceEditType.OnlyInLeft && differEdits[1].DiffType == SequenceEditType.OnlyInRight)
		{
			// these are the same as what the change is, just return null, and avoid all the list copying
			return null;
		}
		FastList<LineEdit> edits = new FastList<LineEdit>(differEdits.Count);
		foreach (SequenceEdit edit in differEdits)
		{
			// Local indices are shifted back by the block starts, and pairs that SimilarDiffer
			// calls Match are reported as Changed.
			LineEdit lineEdit = new LineEdit()
			{
				DiffType = edit.DiffType == SequenceEditType.Match ? SequenceEditType.Changed : edit.DiffType,
				LeftIndex = edit.LeftIndex + onlyInLeft.LeftIndex,
				LeftLength = edit.LeftLength,
				RightIndex = edit.RightIndex + onlyInRight.RightIndex,
				RightLength = edit.RightLength
			};
			edits.Add(ref lineEdit);
		}
		return edits;
	}

	/// <summary>
	/// Fill out m_lookupEntries, m_lookupData, m_quadLookupEntries, m_quadLookupData, m_leftSums and m_rightSums
	/// </summary>
	/// <param name="progress"></param>
	private void PrepareLCS(IDiffProgress? progress)
	{
		// Index lists grow in ascending i order, which FindLCS relies on when it stops at the
		// first index past its window.
		uint[] rightHashArray = m_lineMatchingRightHashes;
		var rightHashToIndex = new Dictionary<uint, FastList<int>>(rightHashArray.Length);
		// quad data
		var rightNeighborHashToIndex = new Dictionary<uint, FastList<int>>(rightHashArray.Length);
		for (int i = 0; i < rightHashArray.Length; ++i)
		{
			uint hash = rightHashArray[i];
			// single data
			if (!rightHashToIndex.TryGetValue(hash, out FastList<int>? indexList))
			{
				indexList = new FastList<int>(4);
				rightHashToIndex[hash] = indexList;
			}
			// The quad index keys each start i by the combined hash of lines i to i+3, so only
			// starts with three following lines are stored.
			indexList.Add(ref i);
			// quad data
			// no need to check for i + 3 >= rightHashArray.Length, since we count only when i + offset < string length
			// if length is between 1 and 3 it will never get added.
			if (i + 3 < rightHashArray.Length)
			{
				// quad data
				hash = HashHelper.HashFour32(rightHashArray[i + 0], rightHashArray[i + 1], rightHashArray[i + 2], rightHashArray[i + 3]);
				if (!rightNeighborHashToIndex.TryGetValue(hash, out indexList))
				{
					indexList = new FastList<int>(4);
					rightNeighborHashToIndex[hash] = indexList;
				}
				indexList.Add(ref i);
			}
		}

		// An early return leaves the later tables unset; Perform checks cancellation before
		// anything reads them.
		if (progress?.IsCancelled == true)
		{
			return;
		}

		// process rightHashToIndex into hashtable
		var otherFastLookupDictionary = new LookupUInt32<int>(rightHashToIndex.Count);
		// Sized as the number of indices plus one count slot per key. E.g. hashes [A, B, A] need
		// five slots: count 2 with 0 and 2, then count 1 with 1, in dictionary order.
		var arrayToPopulate = new int[m_lineMatchingRightHashes.Length + rightHashToIndex.Count];
		int nextEmptyIndex = 0;
		foreach (var item in rightHashToIndex)
		{
			FastList<int> indexList = item.Value;
			otherFastLookupDictionary.Set(item.Key, nextEmptyIndex);
			arrayToPopulate[nextEmptyIndex++] = indexList.Count;
			indexList.CopyTo(arrayToPopulate.AsSpan(nextEmptyIndex));
			nextEmptyIndex += indexList.Count;
		}
		m_lookupEntries = otherFastLookupDictionary;
		m_lookupData = arrayToPopulate;

		if (progress?.IsCancelled == true)
		{
			return;
		}

		// process rightNeighborHashToIndex into hashtable
		m_quadLookupEntries = new LookupUInt32<int>(rightNeighborHashToIndex.Count);
		// Fewer than Length quad entries exist, so Length plus one count slot per key is always
		// enough.
		m_quadLookupData = new int[m_lineMatchingRightHashes.Length + rightNeighborHashToIndex.Count];
		nextEmptyIndex = 0;
		foreach (var item in rightNeighborHashToIndex)
		{
			FastList<int> indexList = item.Value;
			m_quadLookupEntries.Set(item.Key, nextEmptyIndex);
			m_quadLookupData[nextEmptyIndex++] = indexList.Count;
			indexList.CopyTo(m_quadLookupData.AsSpan(nextEmptyIndex));
			nextEmptyIndex += indexList.Count;
		}

		if (progress?.IsCancelled == true)
		{
			return;
		}

		// convert left hashes to a running total, so any matches can test if they are > ..
		uint runningLength = 0;
		uint[] lineHashes = m_lineMatchingLeftHashes;
		// Sums wrap on uint overflow, but the difference of two sums still gives the range sum
		// modulo 2^32.
		uint[] leftSums = new uint[lineHashes.Length + 1];
		for (int i = 0; i < lineHashes.Length; i++)
		{
			leftSums[i] = runningLength;
			runningLength += lineHashes[i];
		}
		leftSums[lineHashes.Length] = runningLength;
		m_leftSums = leftSums;

		runningLength = 0;
		lineHashes = m_lineMatchingRightHashes;
		uint[] rightSums = new uint[lineHashes.Length + 1];
		for (int i = 0; i < lineHashes.Length; i++)
		{
			rightSums[i] = runningLength;
			runningLength += lineHashes[i];
		}
		rightSums[lineHashes.Length] = runningLength;
		m_rightSums = rightSums;
	}
	/// <summary>
	/// Finds the best-scoring run of equal line-matching hashes inside the given left and right
	/// ranges. It returns the run length, or 0 with both indices -1 when no hash from the left
	/// range occurs in the right range.
	/// </summary>
	public override int FindLCS( IDiffProgress? progress, int leftMaxIndex, int rightMaxIndex, int leftIndex, int leftLength, int rightIndex,
		int rightLength, out int lcsLeftIndex, out int lcsRightIndex)
	{
		// Clamped to at least 1 so LinesWeighTokensForLCS never divides by zero.
		leftMaxIndex = leftMaxIndex > 1 ? leftMaxIndex : 1;
		rightMaxIndex = rightMaxIndex > 1 ? rightMaxIndex : 1;
		m_linesLCSDistanceHintEnabled = m_rules.LinesLCSDistanceHint;

		// standard match hashes
		var leftHashArray = m_lineMatchingLeftHashes;
		var rightHashArray = m_lineMatchingRightHashes;
		var hashToIndexRight = m_lookupEntries;
		var quadHashToIndexRight = m_quadLookupEntries;
		var quadHashes = m_quadLookupData;

		int bestLength = 0;
		lcsLeftIndex = -1;
		lcsRightIndex = -1;
		// Raised after each accepted run, so later candidates must be nearly as long as the best
		// run to be scored.
		int localMinMatchLength = 0;
		double bestNearMatchPercent = double.MinValue;
		int leftRelativeIndex = leftIndex;
		int toLeftLength = leftIndex + leftLength;
		int toRightLength = rightIndex + rightLength;
		while (leftRelativeIndex < toLeftLength)
		{
			var leftHash = leftHashArray[leftRelativeIndex];
			int rightIndexListIndex;
			int[] currentHashLookup;
			// try to detect blocks of 4 neighboring lines
			if (bestLength >= 4 && leftRelativeIndex + 4 < toLeftLength)
			{
				// After a run of at least four is found, only right starts whose next four hashes
				// combine to the same value are tried, and left starts with no such entry are
				// skipped.
				var leftQuadHash = HashHelper.HashFour32(leftHash, leftHashArray[leftRelativeIndex + 1],
					leftHashArray[leftRelativeIndex + 2], leftHashArray[leftRelativeIndex + 3]);
				if (!quadHashToIndexRight.TryGetValue(leftQuadHash, out rightIndexListIndex))
				{
					leftRelativeIndex++;
					continue;
				}
				currentHashLookup = quadHashes;
			}
			else if (hashToIndexRight.TryGetValue(leftHash, out rightIndexListIndex))
			{
				currentHashLookup = m_lookupData;
			}
			else
			{
				leftRelativeIndex++;
				continue;
			}
			// Reads the count slot; the right indices follow it directly.
			int nextListIndex = currentHashLookup[rightIndexListIndex++];
			var leftSum = m_leftSums;
			var rightSum = m_rightSums;
			// Only right starts within 25000 lines of the left position are tried.
			int minMatch = MathUtils.Max(leftRelativeIndex - 25000, rightIndex);
			// Right starts too close to the end to fit localMinMatchLength lines are excluded.
			int maxMatch = MathUtils.Min(leftRelativeIndex + 25000, toRightLength - MathUtils.Max(0, localMinMatchLength - 1));
			for (int indexListIndex = 0; indexListIndex < nextListIndex; ++indexListIndex)
			{
				int rightRelativeIndex = currentHashLookup[rightIndexListIndex + indexListIndex];
				if (rightRelativeIndex < minMatch)
				{
					continue;
				}
				if (rightRelativeIndex > maxMatch)
				{
					// no need to check this stuff out, since its outside of our window
					break;
				}
				
				// super fast sum compare. if sum of all the strings between left and the match point != sum of all strings from right to match point
				// they will never match.
				if (bestLength > 3 && leftRelativeIndex + bestLength < toLeftLength && rightRelativeIndex + bestLength < toRightLength)
				{
					// Different range sums prove the candidate cannot match for bestLength lines.
					// Equal sums prove nothing, so the hash walk below still runs.
					uint leftCheckSum = leftSum[leftRelativeIndex + bestLength] - leftSum[leftRelativeIndex];
					uint rightCheckSum = rightSum[rightRelativeIndex + bestLength] - rightSum[rightRelativeIndex];
					if (leftCheckSum != rightCheckSum)
					{
						continue;
					}
				}
				int numberOfMatches = 0;
				int maxNextIndex = MathUtils.Min(toLeftLength - leftRelativeIndex, toRightLength - rightRelativeIndex);
				while (numberOfMatches < maxNextIndex && leftHashArray[leftRelativeIndex + numberOfMatches] == rightHashArray[rightRelativeIndex + numberOfMatches])
				{
					numberOfMatches++;
				}

				// strings match!
				if (numberOfMatches >= localMinMatchLength)
				{
					// Relative offsets are measured from the range starts and feed the distance
					// penalty.
					double nearMatchPercent = LinesWeighTokensForLCS(leftRelativeIndex, rightRelativeIndex, numberOfMatches, leftRelativeIndex - leftIndex, rightRelativeIndex - rightIndex, leftMaxIndex, rightMaxIndex);
					// A candidate must beat the best by more than a tiny margin, so equal scores
					// keep the earlier candidate.
					if (nearMatchPercent - bestNearMatchPercent > 5.605193857299268e-45)
					{
						bestLength = numberOfMatches;
						bestNearMatchPercent = nearMatchPercent;
						lcsLeftIndex = leftRelativeIndex;
						lcsRightIndex = rightRelativeIndex;
						// E.g. a score of 10.3 gives (10.2999 * 0.98039...) = 10.09, so later runs
						// need at least 10 matching lines.
						localMinMatchLength = MathUtils.Max((int)(((nearMatchPercent - 0.0001f) * MagicNumbers.kInvExactMatchLCSBonusPlusOne)), 1);
					}
				}
			}
			leftRelativeIndex++;
		}
		return bestLength;
	}
	/// <summary>
	/// Tries every left and right pair, checking for cancellation at each one, and keeps the first
	/// pair with the highest score. It returns 1 with that pair, or 0 with both indices 0 when no
	/// pair scores above zero.
	/// </summary>
	public override int FindSingleLineLCS(IDiffProgress? progress, int leftMaxIndex, int rightMaxIndex, int leftIndex, int leftLength, 
		int rightIndex, int rightLength, out int lcsLeftIndex, out int lcsRightIndex)
	{
		leftMaxIndex = MathUtils.Max(leftMaxIndex, 1);
		rightMaxIndex = MathUtils.Max(rightMaxIndex, 1);

		// string metadata
		lcsLeftIndex = 0;
		lcsRightIndex = 0;
		float maxSoFar = 0;
		int maxLength = 0;
		for (int leftI = 0; leftI < leftLength; leftI++)
		{
			for (int rightI = 0; rightI < rightLength; rightI++)
			{
				if (progress != null && progress.IsCancelled)
				{
					return 0;
				}
				int leftRelativeIndex = leftIndex + leftI;
				int rightRelativeIndex = rightIndex + rightI;
				float score = IsLeftRightSimilar(leftRelativeIndex, rightRelativeIndex);

				// and this removes the likely matches from showing up in favor of the scattered changing lines to join later
				
				if (score >= m_lcsEqualityThreshold)
				{
					// A pair that reaches the threshold is rescored as a one-line run, with each
					// index plus one used as its max index.
					score = LinesWeighTokensForLCS(leftRelativeIndex, rightRelativeIndex, 1, leftI, rightI, leftRelativeIndex + 1, rightRelativeIndex + 1);
				}

				if (score > maxSoFar)
				{
					maxSoFar = score;
					lcsLeftIndex = leftIndex + leftI;
					lcsRightIndex = rightIndex + rightI;
					maxLength = 1;
				}
			}
		}
		return maxLength;
	}
}
