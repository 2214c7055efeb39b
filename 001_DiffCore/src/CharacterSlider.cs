/*
 * Slides each one-sided run of characters between two Match edits to the position that the
 * SlideScores weights rate highest: "foo(a, b)" against "foo(a, x, b)" shows " x," as added, a
 * whole token with its whitespace kept to the left, rather than the "x, " the raw diff finds. A
 * run may only move where the characters it leaves and takes are equal; a neighbouring Match
 * emptied by the slide is removed.
 */
using Lidgren.Core;

namespace DiffCore;

public static class CharacterSlider
{
    private const string SpecialDelimiters = "()[]{}<>\"';,";

    /// <summary>
    /// Index 0 and the last edit are never slid, as each needs a Match on both sides. Example:
    /// right "foo(a, x, b)" with "x, " added at 7: sliding up passes two steps (text[9]==text[6],
    /// text[8]==text[5]) and gives candidates " x," at 6 and ", x" at 5; sliding down stops at
    /// once, since 'x' differs from 'b'.
    /// </summary>
    public static void Run(string left, string right, FastList<StringEdit> edits)
    {
        for (int i = 1; i < edits.Count - 1; i++)
        {
            StringEdit edit = edits[i];
            StringEdit prev = edits[i - 1];
            StringEdit next = edits[i + 1];
            if (prev.DiffType != SequenceEditType.Match || next.DiffType != SequenceEditType.Match)
                continue;
            bool isLeft = edit.DiffType == SequenceEditType.OnlyInLeft;
            if (!isLeft && edit.DiffType != SequenceEditType.OnlyInRight)
                continue;
            string text = isLeft ? left : right;
            int start = isLeft ? edit.LeftIndex : edit.RightIndex;
            int length = isLeft ? edit.LeftLength : edit.RightLength;
            // Moving the run across the whole neighbouring Match only makes it touch another edit
            // when that Match is not the first (or last) edit.
            bool prevTouchesEdit = i > 1;
            bool nextTouchesEdit = i < edits.Count - 2;

            int best = 0;
            // The unmoved position is the baseline; a move must beat it by more than
            // BestScoreThreshold, so near-ties keep the run where the diff put it.
            float bestScore = Score(text, start, length, false);
            // One step up is allowed when the run's last character equals the one just before it,
            // so the text it leaves and takes are the same character. The bound is the Match's
            // length.
            for (int up = 1; up <= prev.LeftLength && text[start + length - up] == text[start - up]; up++)
            {
                float score = Score(text, start - up, length, up == prev.LeftLength && prevTouchesEdit) + up * SlideScores.SequenceSplitPenalty;
                if (score > bestScore + SlideScores.BestScoreThreshold)
                {
                    best = -up;
                    bestScore = score;
                }
            }
            // One step down needs the run's first character to equal the character just after it.
            for (int down = 1; down <= next.LeftLength && text[start + down - 1] == text[start + length + down - 1]; down++)
            {
                float score = Score(text, start + down, length, down == next.LeftLength && nextTouchesEdit) + down * SlideScores.SequenceSplitPenalty;
                if (score > bestScore + SlideScores.BestScoreThreshold)
                {
                    best = down;
                    bestScore = score;
                }
            }
            if (best == 0)
                continue;
            // best is a signed shift; both sides' indices move because the Match before grows and
            // the Match after shrinks by the same amount.
            edit.LeftIndex += best;
            edit.RightIndex += best;
            prev.LeftLength += best;
            prev.RightLength += best;
            next.LeftIndex += best;
            next.RightIndex += best;
            next.LeftLength -= best;
            next.RightLength -= best;
            // The emptied next edit is removed first so index i - 1 still points at prev.
            if (next.LeftLength == 0)
                edits.RemoveAt(i + 1);
            if (prev.LeftLength == 0)
            {
                edits.RemoveAt(i - 1);
                // After prev is removed the run sits at i - 1, so the loop's increment lands on
                // the edit after it.
                --i;
            }
        }
    }

    /// <summary>
    /// Digits count as Letter; anything neither whitespace nor letter/digit is Other.
    /// </summary>
    private static CharType GetCharType(char c)
    {
        if (char.IsWhiteSpace(c))
            return CharType.Whitespace;
        return char.IsLetterOrDigit(c) ? CharType.Letter : CharType.Other;
    }

    private static float Score(string text, int start, int length, bool touchesOtherEdit)
    {
        int end = start + length;
        char first = text[start];
        char last = text[end - 1];
        float score = touchesOtherEdit ? SlideScores.EditNextToOtherEdit : 0f;
        if (end == text.Length)
            score += SlideScores.EditAtEndOfLine;
        if (GetCharType(first) == CharType.Whitespace)
            score += SlideScores.KeepFirstWhitespaceToTheLeft;
        if (char.IsUpper(first))
            score += SlideScores.FirstCharIsUpperCase;
        if (length > 1 && (first == '&' || first == '|') && text[start + 1] == first)
            score += SlideScores.StartsWithLogicalOperator;
        // For the run's own first and last characters a dot scores as a plain delimiter.
        score += DelimiterScore(first, SlideScores.FirstCharIsSpecialDelimiter, SlideScores.FirstCharIsDelimiter, SlideScores.FirstCharIsDelimiter);
        score += DelimiterScore(last, SlideScores.LastCharIsSpecialDelimiter, SlideScores.LastCharIsDelimiter, SlideScores.LastCharIsDelimiter);
        // A split means a letter or digit on both sides of the boundary, cutting a word.
        bool splitsStart = start > 0 && GetCharType(text[start - 1]) == CharType.Letter && GetCharType(first) == CharType.Letter;
        bool splitsEnd = end < text.Length && GetCharType(text[end]) == CharType.Letter && GetCharType(last) == CharType.Letter;
        if (start > 0)
            score += DelimiterScore(text[start - 1], SlideScores.CharBeforeEditIsSpecialDelimiter, SlideScores.CharBeforeEditIsDelimiter, SlideScores.CharBeforeEditIsDot);
        if (end < text.Length)
            score += DelimiterScore(text[end], SlideScores.CharAfterEditIsSpecialDelimiter, SlideScores.CharAfterEditIsDelimiter, SlideScores.CharAfterEditIsDot);
        if (splitsStart)
            score += SlideScores.WordSplitPenalty;
        if (splitsEnd)
            score += SlideScores.WordSplitPenalty;
        if (!splitsStart && !splitsEnd)
            score += SlideScores.KeepNodesTogether;
        return score;
    }

    /// <summary>
    /// A dot is checked before the set, letters and digits score 0, and whitespace and all other
    /// characters take the delimiter weight.
    /// </summary>
    private static float DelimiterScore(char c, float special, float delimiter, float dot)
    {
        if (c == '.')
            return dot;
        if (SpecialDelimiters.IndexOf(c) != -1)
            return special;
        return GetCharType(c) == CharType.Letter ? 0f : delimiter;
    }
}
