/*
 * Scores how alike two lines are and remembers the score under a key built from both line hashes,
 * so the pair gives the same key in either order. GetSimilaritySlow tries cheap answers first:
 * blank lines, exact or trimmed equality, equality once a leading `//` is removed, and lines too
 * long to diff. Otherwise it scores the character edits from FastStringDiffer, weighing matched
 * runs against inserted, removed and changed runs by their position, whether they sit in a
 * comment, and whether only digits changed. Most results go into the dictionary that
 * TryGetSimilarityFast reads. Scores are not limited to 0..1, and identical lines score far above
 * any computed ratio.
 */
using Lidgren.Core;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace DiffCore
{
    public sealed class LineSimilarityCache
    {
        // maps an ordered 64-bit (two 32-bit line hashes combined) lookup
        // key to a similarity between two lines (float)
        private readonly Dictionary<ulong, float> m_cache = new(4096);

        /// <summary>
        /// Totals from which GetStatistics works out hits as requests minus misses; ResetStatistics
        /// sets both back to zero.
        /// </summary>
        private long m_requests;
        private long m_misses;

        public void GetStatistics(out long hits, out long misses)
        {
            hits = m_requests - m_misses;
            misses = m_misses;
        }

        public void ResetStatistics()
        {
            m_requests = 0;
            m_misses = 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryGetSimilarityFast(uint leftHash, uint rightHash, out float similarity)
        {
            // Order-independent key: the smaller hash goes in the low 32 bits, so hashes 5 and 3
            // in either order give 3 | (5 << 32). The key must be built exactly as in
            // GetSimilaritySlow, or cached scores are never found.
            ulong lookupKey = leftHash < rightHash ? ((ulong)leftHash | ((ulong)rightHash << 32)) : ((ulong)rightHash | ((ulong)leftHash << 32));
            m_requests++;
            if (m_cache.TryGetValue(lookupKey, out similarity))
                return true;
            m_misses++;
            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsSuperLargeStrings(int leftLength, int rightLength)
        {
            // Tests the product of the two lengths, which tracks how much work the string diff
            // would do: 1000 by 2250 gives 2,250,000 and counts as super large, while 1000 by 2249
            // does not.
            return leftLength * rightLength >= 1500 * 1500; // about the limit
        }

        public float GetSimilaritySlow(string leftStr, string rightStr, uint leftHash, uint rightHash, bool ignoreCase)
        {
            // A blank side is scored by how much the other side looks blank too; these results are
            // not cached.
            if (string.IsNullOrWhiteSpace(leftStr))
                return CompareToEmptyLine(rightStr);
            if (string.IsNullOrWhiteSpace(rightStr))
                return CompareToEmptyLine(leftStr);

            // same line?
            if (leftStr == rightStr)
                return 1_000.0f + leftStr.Length; // overkill

            // Spans let the following trims and slices work without allocating new strings.
            ReadOnlySpan<char> leftSpan = leftStr.AsSpan();
            ReadOnlySpan<char> rightSpan = rightStr.AsSpan();

            // trim strings
            leftSpan = leftSpan.Trim();
            rightSpan = rightSpan.Trim();

            // The untrimmed equal case above returns before this point, so it never reaches the
            // cache.
            ulong lookupKey = leftHash < rightHash ? ((ulong)leftHash | ((ulong)rightHash << 32)) : ((ulong)rightHash | ((ulong)leftHash << 32));

            // trimmed the same?
            if (leftSpan.SequenceEqual(rightSpan))
            {
                // Fixed tiers keep exact equality (1000+) above trimmed equality (900+) above
                // comment-only equality (800+), and all of them above any ratio computed further
                // down.
                float res = 900.0f + leftSpan.Length; // more overkill
                m_cache[lookupKey] = res;
                return res;
            }
            // comments exactly the same?
            if (leftSpan.StartsWith("//".AsSpan(), StringComparison.Ordinal))
            {
                leftSpan = leftSpan.Slice(2); // cut off rest of the '//'
                // From here on leftSpan stays without its `//` and with its whitespace reduced,
                // also for the scoring below when this test fails.
                leftSpan = WhitespaceReduce.Perform(leftSpan);
                if (leftSpan.SequenceEqual(rightSpan))
                {
                    float res = 800.0f + leftSpan.Length; // more overkill
                    m_cache[lookupKey] = res;
                    return res;
                }
            }
            if (rightSpan.StartsWith("//".AsSpan(), StringComparison.Ordinal))
            {
                rightSpan = rightSpan.Slice(2); // cut off rest of the '//'
                // Compares with the possibly reduced leftSpan from the step above, so a line that
                // is commented on both sides only matches here if the remaining text lines up.
                rightSpan = rightSpan.TrimStart(); // only trim the start of the string, the end already was trimmed
                if (leftSpan.SequenceEqual(rightSpan))
                {
                    float res = 800.0f + leftSpan.Length; // more overkill
                    m_cache[lookupKey] = res;
                    return res;
                }
            }

            // early out if strings are too long, which
            // can trigger a very long runtime of the string diff
            if (IsSuperLargeStrings(leftSpan.Length, rightSpan.Length))
            {
                // Returned without caching, so the length test runs again on the next request for
                // this pair.
                return 0.0f; // no similarity, but doesn't disrupt anything
            }

            // The scoring below walks this list of character runs in order; each run is a match, a
            // left-only, right-only, or changed/edited span with indices into the trimmed spans.
            FastList<StringEdit> sedits = FastStringDiffer.Perform(leftSpan, rightSpan, ignoreCase);

            // don't reward whitespace matching
            // and penalize changes at the start of a the line
            float matches = 1.0f - sedits.Count;
            float whitespaceAdjusted = 0.0f;
            float whitespaceDismissed = 0.0f;

            // edits near the start and at the end of the line weigh more
            // than edits in the middle, and later edits are dampened
            int centerPenaltyThreshold = (int)(sedits.Count / 5.0f);
            centerPenaltyThreshold = MathUtils.Clamp(centerPenaltyThreshold, min: 1, max: 3);
            // Only true with at least three runs, where both the first and the last run are
            // matches; then those two runs are weighed 1.65 times more.
            bool startAndEndMatch = sedits.Count > 2 && sedits[0].DiffType == SequenceEditType.Match && sedits[sedits.Count - 1].DiffType == SequenceEditType.Match;

            // The comment position is looked up only in the left line, and only runs starting at
            // or after it are halved.
            int commentStart = leftSpan.IndexOf("//".AsSpan());

            for (int i = 0; i < sedits.Count; ++i)
            {
                // Each later run counts a little less: run 0 counts fully and run 10 counts 0.9.
                float dampeningPerNode = 1.0f - i * 0.01f;

                // significantly less score if in a comment
                StringEdit cedit = sedits[i];
                if (commentStart != -1 && cedit.LeftIndex >= commentStart)
                    dampeningPerNode *= 0.5f;

                bool atEnd = i == sedits.Count - 1;

                // A run in the first centerPenaltyThreshold positions or in the last position gets
                // 1.25; if startAndEndMatch also holds, the first and last run get 1.25 × 1.65 ≈
                // 2.06.
                float positionPenalty = (i < centerPenaltyThreshold | atEnd) ? 1.25f : 1.0f;
                positionPenalty *= (startAndEndMatch && (i == 0 | atEnd)) ? 1.65f : 1.0f;

                // Left-only and right-only runs cost 0.55 per character, or 0.25 when they sit at
                // the very start or end next to a matching run.
                float smallPenalty = 0.55f;
                if (i == 0)
                {
                    // ignore mismatching at start and end
                    if (sedits.Count == 1 || sedits[i + 1].DiffType == SequenceEditType.Match)
                        smallPenalty = 0.25f;
                }
                else if (atEnd)
                {
                    if (sedits.Count == 1 || sedits[sedits.Count - 2].DiffType == SequenceEditType.Match)
                        smallPenalty = 0.25f;
                }

                // Matches add to the positive total; every other run type adds to the penalty
                // total that is subtracted below.
                switch (cedit.DiffType)
                {
                    case SequenceEditType.Match:
                        {
                            whitespaceAdjusted += cedit.LeftLength * positionPenalty * dampeningPerNode;
                            break;
                        }
                    case SequenceEditType.OnlyInLeft:
                        {
                            whitespaceDismissed += cedit.LeftLength * smallPenalty * dampeningPerNode;
                            break;
                        }
                    case SequenceEditType.OnlyInRight:
                        {
                            whitespaceDismissed += cedit.RightLength * smallPenalty * dampeningPerNode;
                            break;
                        }
                    case SequenceEditType.Changed:
                    case SequenceEditType.Edited:
                        {
                            float damp = dampeningPerNode;

                            // slightly less penalty if the lengths are the same
                            if (cedit.LeftLength == cedit.RightLength)
                                damp *= 0.9f;

                            // if only digits are changed, subtract a smaller amount
                            // of score
                            bool onlyDigitChange = true;
                            // The span counts as digit-only if every character on both sides is a
                            // digit; an empty side does not break this.
                            for (int j = 0; j < cedit.LeftLength; ++j)
                                onlyDigitChange &= char.IsDigit(leftSpan[cedit.LeftIndex + j]);
                            for (int j = 0; j < cedit.RightLength; ++j)
                                onlyDigitChange &= char.IsDigit(rightSpan[cedit.RightIndex + j]);
                            if (onlyDigitChange)
                                damp *= 0.5f;

                            whitespaceDismissed += cedit.LeftLength * positionPenalty * damp;
                            whitespaceDismissed += cedit.RightLength * positionPenalty * damp;
                            break;
                        }
                    default:
                        // Any other run type is treated as an error here.
                        CoreException.Throw("unexpected difftype in similar diff!", null);
                        break;
                }
            }

            // matching 'return' keyword means almost certain similarity
            if (WhitespaceReduce.StartsWithDisregardingWhitespace(leftSpan, "return".AsSpan()) && WhitespaceReduce.StartsWithDisregardingWhitespace(rightSpan, "return".AsSpan()))
            {
                whitespaceAdjusted += 2;
                whitespaceDismissed *= 0.25f; // almost don't care about the rest
            }

            // same length
            if (leftSpan.Length == rightSpan.Length)
                whitespaceDismissed *= 0.75f;

            // The penalty is scaled by 0.85, after the return and equal-length reductions above.
            matches -= whitespaceDismissed * 0.85f;

            matches += whitespaceAdjusted;

            float divider = MathUtils.Min(leftSpan.Length, rightSpan.Length);
            // Normalizes by the shorter trimmed length: matches 10 and shorter length 10 give (50
            // + 20) / 40 = 1.75; matches 0 gives 0.5.
            float similarity = (matches * 5.0f + divider * 2.0f) / (divider * 4.0f);

            m_cache[lookupKey] = similarity;
            return similarity;
        }

        /// <summary>
        /// Returns 0.75 when the line holds only whitespace and `//` comment pairs, and 0.01 as
        /// soon as any other character, or a single `/`, appears.
        /// </summary>
        private float CompareToEmptyLine(ReadOnlySpan<char> str)
        {
            for (int i = 0; i < str.Length; ++i)
            {
                char c = str[i];
                if (c == '/')
                {
                    // A `/` counts only as part of a `//` pair; a lone slash ends the scan as a
                    // non-blank line.
                    int nextIndex = i + 1;
                    if (nextIndex < str.Length && str[nextIndex] == '/')
                    {
                        i += 1; // skip the second '/'
                        continue;
                    }
                    else
                    {
                        return 0.01f; // almost a match, but not quite
                    }
                }
                if (!char.IsWhiteSpace(c))
                    return 0.01f; // almost a match, but not quite
            }
            return 0.75f; // matched everything
        }
    }
}
