/*
 * Slides each one-sided run of characters between two Match edits to the position where it lines
 * up best with word boundaries, for example "a_b_c" against "a_b_b_c" marks "_b" or "b_" as
 * added depending on which ends on a boundary. A run may only move where the characters it leaves
 * and takes are equal, and never empties a neighbouring Match.
 */
using Lidgren.Core;

namespace DiffCore;

public static class CharacterSlider
{
    public static void Run(string left, string right, FastList<StringEdit> edits)
    {
        if (edits == null)
            return;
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

            int best = 0;
            int bestScore = BoundaryScore(text, start, length);
            for (int up = 1; up < prev.LeftLength && text[start + length - up] == text[start - up]; up++)
            {
                int score = BoundaryScore(text, start - up, length);
                if (score > bestScore)
                {
                    best = -up;
                    bestScore = score;
                }
            }
            for (int down = 1; down < next.LeftLength && text[start + down - 1] == text[start + length + down - 1]; down++)
            {
                int score = BoundaryScore(text, start + down, length);
                if (score > bestScore)
                {
                    best = down;
                    bestScore = score;
                }
            }
            if (best == 0)
                continue;
            edit.LeftIndex += best;
            edit.RightIndex += best;
            prev.LeftLength += best;
            prev.RightLength += best;
            next.LeftIndex += best;
            next.RightIndex += best;
            next.LeftLength -= best;
            next.RightLength -= best;
        }
    }

    private static CharType GetCharType(char c)
    {
        if (char.IsWhiteSpace(c))
            return CharType.Whitespace;
        return char.IsLetterOrDigit(c) ? CharType.Letter : CharType.Other;
    }

    /// <summary>
    /// One point for each end of the run that sits on a change of character type, and one more
    /// for a run that ends in whitespace rather than starting with it.
    /// </summary>
    private static int BoundaryScore(string text, int start, int length)
    {
        int end = start + length;
        int score = 0;
        if (start == 0 || GetCharType(text[start - 1]) != GetCharType(text[start]))
            score++;
        if (end == text.Length || GetCharType(text[end - 1]) != GetCharType(text[end]))
            score++;
        if (GetCharType(text[end - 1]) == CharType.Whitespace && GetCharType(text[start]) != CharType.Whitespace)
            score++;
        return score;
    }
}
