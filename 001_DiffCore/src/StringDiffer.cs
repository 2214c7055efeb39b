/*
 * Diffs two strings token by token, where each token is a span of its source string. The
 * constructor precomputes one whitespace-ignoring hash per token, lowercased when the rules are
 * case-insensitive. Every equality and similarity check then reduces to comparing two of these
 * hashes, giving 1 or 0 rather than a graded score. MergeChange turns an only-in-left run and an
 * only-in-right run into per-token edits by comparing the raw text. Defining DEVMODE here keeps
 * the Conditional timing calls in Perform compiled in for this file.
 */
#define DEVMODE
using System.Runtime.CompilerServices;
using Lidgren.Core;

namespace DiffCore;

public sealed class StringDiffer : SequenceDiffer<StringToken, StringEdit>
{
    private readonly string m_leftString, m_rightString;
    private readonly uint[] m_leftHashesIgnoreWhitespace;
    private readonly uint[] m_rightHashesIgnoreWhitespace;

    public StringDiffer(TimingBase timing, DiffRules rules, string left, StringToken[] leftTokens, string right, StringToken[] rightTokens) : base(timing, rules, leftTokens, rightTokens)
    {
        m_leftString = left;
        m_rightString = right;
        string delimiters = rules.Delimiters;
        bool ignoreCase = !rules.CaseSensitive;
        // Each hash covers only its token's span of the source string, so the array lines up index
        // for index with leftTokens.
        m_leftHashesIgnoreWhitespace = new uint[leftTokens.Length];
        for (int i = 0; i < m_leftHashesIgnoreWhitespace.Length; i++)
        {
            var token = leftTokens[i];
            if (ignoreCase)
                m_leftHashesIgnoreWhitespace[i] = HashHelper.HashLowerIgnoreWhitespace(left.AsSpan(token.Index, token.Length), rules.IgnoreWhitespaceLengthChanges, delimiters, false, out _);
            else
                m_leftHashesIgnoreWhitespace[i] = HashHelper.HashIgnoreWhitespace(left.AsSpan(token.Index, token.Length), rules.IgnoreWhitespaceLengthChanges, delimiters, false, out _);
        }

        m_rightHashesIgnoreWhitespace = new uint[rightTokens.Length];
        for (int i = 0; i < m_rightHashesIgnoreWhitespace.Length; i++)
        {
            var token = rightTokens[i];
            if (ignoreCase)
                m_rightHashesIgnoreWhitespace[i] = HashHelper.HashLowerIgnoreWhitespace(right.AsSpan(token.Index, token.Length), rules.IgnoreWhitespaceLengthChanges, delimiters, false, out _);
            else
                m_rightHashesIgnoreWhitespace[i] = HashHelper.HashIgnoreWhitespace(right.AsSpan(token.Index, token.Length), rules.IgnoreWhitespaceLengthChanges, delimiters, false, out _);
        }
    }

    public override FastList<StringEdit> Perform(TimingBase timing, IDiffProgress progress, PerformDiffFlags performFlags, FastList<StringEdit> initialEdits = null)
    {
        // Wraps the base diff in a "stringDiffer" timing scope; Enter and Exit must stay paired
        // around it.
        timing.Enter("stringDiffer");
        var result = base.Perform(timing, progress, performFlags, initialEdits);
        timing.Exit();
        return result;
    }

    /// <summary>
    /// Scores two per token minus a distance penalty of 0.0075 per index of offset, capped at 0.99,
    /// so a longer run always outweighs a shorter one. Example: length 3 at left 10 and right 50
    /// gives 6 − 40 × 0.0075 = 5.7, and the cap is reached at an offset of 132.
    /// </summary>
    public override float WeighTokensForLCS(int leftIndex, int rightIndex, int length, int leftRelativeIndex, int rightRelativeIndex, float leftPercentIndex, float rightPercentIndex)
    {
        return length + length - MathUtils.Min(0.99f, (float)Math.Abs(leftIndex - rightIndex) * 0.0075f);
    }

    #region IsSimilar / AreEqual methods
#pragma warning disable CS8509

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override float IsLeftRightSimilar(int leftIndex, int rightIndex)
    {
        uint leftHash = m_leftHashesIgnoreWhitespace[leftIndex];
        uint rightHash = m_rightHashesIgnoreWhitespace[rightIndex];

        // All-or-nothing: tokens whose whitespace-ignoring hashes match count as fully similar,
        // and anything else as not similar at all.
        if (leftHash != rightHash)
            return 0f;

        return 1f;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override float IsLeftEqualIgnoreWhitespace(int leftIndex1, int leftIndex2)
    {
        uint leftHash1 = m_leftHashesIgnoreWhitespace[leftIndex1];
        uint leftHash2 = m_leftHashesIgnoreWhitespace[leftIndex2];

        if (leftHash1 != leftHash2)
            return 0f;

        return 1f;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override float IsRightEqual(int rightIndex1, int rightIndex2)
    {
        uint rightHash1 = m_rightHashesIgnoreWhitespace[rightIndex1];
        uint rightHash2 = m_rightHashesIgnoreWhitespace[rightIndex2];

        if (rightHash1 != rightHash2)
            return 0f;

        return 1f;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override bool IsLeftExactlyEqual(int leftIndex1, int leftIndex2)
    {
        // Uses the same whitespace-ignoring hashes as the similarity checks, so here exact
        // equality and similarity agree.
        uint leftHash1 = m_leftHashesIgnoreWhitespace[leftIndex1];
        uint leftHash2 = m_leftHashesIgnoreWhitespace[leftIndex2];
        return leftHash1 == leftHash2;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override bool IsRightExactlyEqual(int rightIndex1, int rightIndex2)
    {
        uint rightHash1 = m_rightHashesIgnoreWhitespace[rightIndex1];
        uint rightHash2 = m_rightHashesIgnoreWhitespace[rightIndex2];
        return rightHash1 == rightHash2;
#pragma warning restore CS8509
    }

    #endregion

    protected override FastList<StringEdit> MergeChange(
        TimingBase timing, IDiffProgress progress, DiffRules similarDifferRules,
        StringEdit onlyInLeft, StringEdit onlyInRight, float threshold
    )
    {
        bool ignoreCase = !similarDifferRules.CaseSensitive;
        // Tokens are paired by position, and whichever run is longer supplies the leftover tokens,
        // each as its own one-token edit. Example: 3 left tokens and 1 right token give one paired
        // edit followed by two OnlyInLeft edits.
        var bigger = Math.Max(onlyInLeft.LeftLength, onlyInRight.RightLength);
        var result = new FastList<StringEdit>(Math.Min(bigger, 16));
        for (int i = 0; i < bigger; i++)
        {
            if (i < onlyInLeft.LeftLength && i < onlyInRight.RightLength)
            {
                var l = m_left[onlyInLeft.LeftIndex + i];
                var r = m_right[onlyInRight.RightIndex + i];
                StringEdit e = new StringEdit() {LeftIndex = onlyInLeft.LeftIndex + i, LeftLength = 1, RightIndex = onlyInRight.RightIndex + i, RightLength = 1};


                // Different lengths cannot match. Equal lengths are compared on the raw text with
                // the rules' case setting, so differing whitespace of equal length makes a pair
                // Changed.
                if (l.Length != r.Length)
                    e.DiffType = SequenceEditType.Changed;
                else if (string.Compare(m_leftString, l.Index, m_rightString, r.Index, l.Length, ignoreCase) == 0)
                    e.DiffType = SequenceEditType.Match;
                else
                    e.DiffType = SequenceEditType.Changed;

                result.Add(ref e);
                continue;
            }

            if (i < onlyInLeft.LeftLength)
            {
                // A left-only edit gets right index 0 and right length 0.
                StringEdit e = new StringEdit() {DiffType = SequenceEditType.OnlyInLeft, LeftIndex = onlyInLeft.LeftIndex + i, LeftLength = 1, RightIndex = 0, RightLength = 0};
                result.Add(ref e);
                continue;
            }
            else
            {
                StringEdit e = new StringEdit() {DiffType = SequenceEditType.OnlyInRight, LeftIndex = 0, LeftLength = 0, RightIndex = onlyInRight.RightIndex + i, RightLength = 1};
                result.Add(ref e);
            }
        }

        return result;
    }
}
