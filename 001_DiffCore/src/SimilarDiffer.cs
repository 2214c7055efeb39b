/*
 * Compares lines for the line-level diff by hash first. Each IsX method reads precomputed exact
 * hashes and asks the shared LineSimilarityCache for a stored score. Only on a miss does the cache
 * score the actual strings, honouring the rules' case setting. The hash arrays can be longer than
 * the line arrays, so each side carries an offset that maps a local line index into its hash
 * array. The exact-equality checks never touch the strings and rely on hash equality alone.
 */
using System.Runtime.CompilerServices;
using Lidgren.Core;

namespace DiffCore;

public sealed class SimilarDiffer : SequenceDiffer<string, SequenceEdit>
{
    private static readonly DiffRules s_similarRules = new DiffRules {
        StringDiffMode = InLineDiffMode.CharacterFull,
        Features = DifferFeatures.RemoveEmptyEdits,
        IgnoreAddedBlankLines = true,
        IgnoreWhitespaceLengthChanges = true,
        Delimiters = ",.|;:!#\"()[]{}*/\\<>=+-"
    };

    /// <summary>
    /// Exact hashes for the left lines, read at m_leftHashesOffset + index, while the strings in
    /// m_left are read at index alone.
    /// </summary>
    private readonly uint[] m_exactLeftHashes;
    private readonly uint[] m_exactRightHashes;

    private readonly int m_leftHashesOffset, m_rightHashesOffset;

    /// <summary>
    /// Shared score store with a fast lookup by hash pair and a slow path that scores the two
    /// strings themselves.
    /// </summary>
    private LineSimilarityCache m_similarityCache;

    public SimilarDiffer(
        TimingBase timing, DiffRules rules, LineSimilarityCache cache,
        string[] left, string[] right,
        uint[] exactLeftHashes, int leftHashesOffset,
        uint[] exactRightHashes, int rightHashesOffset,
        float lcsEqualityThreshold
        ) : base(timing, rules, left, right)
    {
        m_similarityCache = cache;
        m_exactLeftHashes = exactLeftHashes;
        m_exactRightHashes = exactRightHashes;
        m_leftHashesOffset = leftHashesOffset;
        m_rightHashesOffset = rightHashesOffset;
        m_lcsEqualityThreshold = lcsEqualityThreshold;
        // Caps the LCS search at 1600 comparisons, and the square root stored next to it must stay
        // consistent with it: 40 × 40 = 1600.
        m_lcsMaxComparisons = 1600; // 40,40
        m_lcsMaxComparisonsSqrt = 40;
    }

    #region IsSimilar / AreEqual methods

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override float IsLeftRightSimilar(int leftIndex, int rightIndex)
    {
        // With m_leftHashesOffset 100 and leftIndex 3, the hash comes from slot 103 while the slow
        // path still compares m_left[3].
        var leftHash = m_exactLeftHashes[m_leftHashesOffset + leftIndex];
        var rightHash = m_exactRightHashes[m_rightHashesOffset + rightIndex];

        // A cached score for this hash pair avoids comparing the strings; the slow call below
        // scores the two strings and receives the same two hashes.
        if (m_similarityCache.TryGetSimilarityFast(leftHash, rightHash, out var similarity)
        )
            return similarity;

        bool ignoreCase = !m_rules.CaseSensitive;
        return m_similarityCache.GetSimilaritySlow(m_left[leftIndex], m_right[rightIndex], leftHash, rightHash, ignoreCase);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override float IsLeftEqualIgnoreWhitespace(int leftIndex1, int leftIndex2)
    {
        var leftHash = m_exactLeftHashes[m_leftHashesOffset + leftIndex1];
        // Both indexes read the left hash array, so this scores two left lines against each other
        // through the same cache.
        var rightHash = m_exactLeftHashes[m_leftHashesOffset + leftIndex2];

        if (m_similarityCache.TryGetSimilarityFast(leftHash, rightHash, out var similarity)
           )
            return similarity;

        bool ignoreCase = !m_rules.CaseSensitive;
        return m_similarityCache.GetSimilaritySlow(m_left[leftIndex1], m_left[leftIndex2], leftHash, rightHash, ignoreCase);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override bool IsLeftExactlyEqual(int leftIndex1, int leftIndex2)
    {
        uint leftHash1 = m_exactLeftHashes[m_leftHashesOffset + leftIndex1];
        uint leftHash2 = m_exactLeftHashes[m_leftHashesOffset + leftIndex2];
        // Equal hashes count as equal lines; the text itself is not compared.
        return leftHash1 == leftHash2;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override float IsRightEqual(int rightIndex1, int rightIndex2)
    {
        var leftHash = m_exactRightHashes[m_rightHashesOffset + rightIndex1];
        var rightHash = m_exactRightHashes[m_rightHashesOffset + rightIndex2];

        if (m_similarityCache.TryGetSimilarityFast(leftHash, rightHash, out var similarity)
           )
            return similarity;

        bool ignoreCase = !m_rules.CaseSensitive;
        return m_similarityCache.GetSimilaritySlow(m_right[rightIndex1], m_right[rightIndex2], leftHash, rightHash, ignoreCase);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override bool IsRightExactlyEqual(int rightIndex1, int rightIndex2)
    {
        uint rightHash1 = m_exactRightHashes[m_rightHashesOffset + rightIndex1];
        uint rightHash2 = m_exactRightHashes[m_rightHashesOffset + rightIndex2];
        return rightHash1 == rightHash2;
    }

    #endregion

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected override FastList<SequenceEdit> MergeChange(TimingBase timing, IDiffProgress progress, DiffRules similarDifferRules,
        SequenceEdit onlyInLeft, SequenceEdit onlyInRight, float threshold
    )
    {
        return null;
    }
}
