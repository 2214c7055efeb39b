/*
 * Tuning constants shared by the diff and merge steps: thresholds for merging lines, penalties for
 * distance when matching renames, the bonus for exact line matches, and limits used while sliding
 * edits.
 */
namespace DiffCore
{
    public static class MagicNumbers
    {
        // if the number of LCS lines divided by the total lines is lower
        // than this number, which is a percentage, then we won't try to
        // merge these lines
        //
        // this is because with open blank lines, we'll always find some
        // and they just make things end up pretty weird
        // The value must be between 0.0f and 1.0f
        internal const float kMergeLinesLCSThreshold = 0.34f;

        /// <summary>
        /// Ratio used as a merge threshold; like the value above, it is a fraction between 0 and 1.
        /// </summary>
        internal const float kSimpleMergeThreshold = 0.35f;

        // distance between rename is penalized this much
        public const float kRelativeDistancePenaltyPerLine = 0.005f;
        /// <summary>
        /// Fixed penalty per line of distance, much smaller than the relative one above.
        /// </summary>
        public const float kAbsoluteDistancePenaltyPerLine = 0.0001f;

        // this is because we don't want to force a "new" file to be matched to an old
        // one that is far away
        public const float kDefaultMaxPercentageDistancePenalty = 0.06f;
        /// <summary>
        /// Not const, so the cap can be changed at runtime; it starts at the default above.
        /// </summary>
        public static float kMaxPercentageDistancePenalty = kDefaultMaxPercentageDistancePenalty;

        // line LCS is a +1.02f multiplier per line
        internal const float kExactMatchLCSBonus = 0.02f;
        /// <summary>
        /// Works out to 1.02, and its inverse below to about 0.980, so a score can be scaled by the
        /// bonus and then back without dividing again.
        /// </summary>
        internal const float kExactMatchLCSBonusPlusOne = 1.0f + kExactMatchLCSBonus;
        internal const float kInvExactMatchLCSBonusPlusOne = 1.0f / kExactMatchLCSBonusPlusOne;

        /// <summary>
        /// Minimum number of lines for an LCS start; also not a fraction.
        /// </summary>
        internal const int kLCSMinLinesPerStarts = 4;

        // minimum number of lines matching hash all across
        // the lines, this makes it so that there's a better
        // threshold for stuff like bracket matching
        internal const int kMinHashSumTestCount = 4;

        // maximum number of rows to slide an edit
        internal const int kMaxNodeSlidingRows = 12;

        // matching lines through diffing and the net equality of both lines
        // (how many lines are equal locally for added/removed lines) is summed
        // and used as a score (see how much better/worse it does when you slide
        // up/down) -- this score is higher for even sides (0.5 net bonus per row)
        // for slide optimal placement
        internal const float kNodeSlidingEqualityBonus = 0.5f;
    }
}
