/*
 * Scores candidate positions for a block of added or removed lines, so the sliding loop in
 * NodeSliderBase can pick the cleanest one. SlidingScore rewards a block that opens on a bracket
 * or tag line and closes on the matching closing line. It penalizes blank lines and leading
 * whitespace at the block's edges. It also adds the change in matching neighbouring lines compared
 * with not sliding. That change depends on state: the call with slideAmount 0 stores the baseline
 * counts in two fields, and every nonzero call for the same edit subtracts them, so zero must be
 * scored first. IsEditMatchOrChanged sorts the one-line edits created while sliding into matches
 * and changes.
 */
using Lidgren.Core;
using System;

namespace DiffCore
{
    internal class LinesNodeSlider : NodeSliderBase<string, LineEdit>
    {
        /// <summary>
        /// Passed to DiffHelper.GetIndentationAmount so that tab-indented and space-indented lines
        /// are scored on one scale.
        /// </summary>
        private readonly int m_spacesPerTab;

        /// <summary>
        /// Baseline counts written by the slideAmount 0 call of SlidingScore and read by later
        /// nonzero calls for the same edit.
        /// </summary>
        private int m_noSlideMatchingLines;
        private int m_noSlideNonMatchingLines;

        public LinesNodeSlider(LinesDiffer differ, int spacesPerTab)
            : base(differ)
        {
            m_spacesPerTab = spacesPerTab;
        }

        /// <summary>
        /// Adds the equal and unequal line pairs of the edits directly before and after editIndex.
        /// The previous edit is extended at its end by slideAmount, and the next edit is counted
        /// starting slideAmount lines in. A neighbour that does not exist adds nothing.
        /// </summary>
        protected void SumMatchingLines(ReadOnlySpan<string> leftLines, ReadOnlySpan<string> rightLines, ReadOnlySpan<LineEdit> edits, int editIndex, int slideAmount, out int numMatchingLines, out int numNonMatchingLines)
        {
            numMatchingLines = 0;
            numNonMatchingLines = 0;
            if (editIndex > 0)
            {
                CountMatchingLines(leftLines, rightLines, edits[editIndex - 1], out int leftMatching, out int leftNonMatching, pushStart: 0, pushEnd: slideAmount);
                numMatchingLines += leftMatching;
                numNonMatchingLines += leftNonMatching;
            }
            if (editIndex < edits.Length - 1)
            {
                CountMatchingLines(leftLines, rightLines, edits[editIndex + 1], out int rightMatching, out int rightNonMatching, pushStart: slideAmount, pushEnd: 0);
                numMatchingLines += rightMatching;
                numNonMatchingLines += rightNonMatching;
            }
        }

        /// <summary>
        /// Start means the first non-whitespace character opens a scope (`[`, `{`, `&lt;tag`); End
        /// means it closes one (`]`, `}`, `&lt;/`).
        /// </summary>
        private enum TagType
        {
            None,
            Start,
            End
        }

        /// <summary>
        /// Unequal lengths are always Changed. Otherwise every line pair must be similar at 1.0 or
        /// more, or exactly equal, depending on IgnoreWhitespaceLengthChanges; one failing pair
        /// makes the edit Changed.
        /// </summary>
        protected override SequenceEditType IsEditMatchOrChanged(LineEdit edit)
        {
            if (edit.LeftLength != edit.RightLength)
                return SequenceEditType.Changed;

            // The pairwise line tests exist only on LinesDiffer, so this slider works only with
            // that differ.
            LinesDiffer differ = (m_differ as LinesDiffer)!;
            for (int i = 0; i < edit.LeftLength; ++i)
            {
                int leftIndex = edit.LeftIndex + i;
                int rightIndex = edit.RightIndex + i;
                if (m_differ.Rules.IgnoreWhitespaceLengthChanges)
                {
                    if (differ.IsLeftRightSimilar(leftIndex, rightIndex) < 1.0f)
                        return SequenceEditType.Changed;
                }
                else
                {
                    if (!differ.IsLeftRightExactlyEqual(leftIndex, rightIndex))
                        return SequenceEditType.Changed;
                }
            }
            return SequenceEditType.Match;
        }

        /// <summary>
        /// Higher is better. NodeSliderBase takes the highest score, and slideAmount 0 wins ties.
        /// The lines read are those of the side that holds the block, shifted by slideAmount.
        /// </summary>
        protected override float SlidingScore(ReadOnlySpan<string> leftLines, ReadOnlySpan<string> rightLines, ReadOnlySpan<LineEdit> edits, int editIndex, int slideAmount)
        {
            LineEdit thisEdit = edits[editIndex];
            ReadOnlySpan<string> lines;
            int lineStart;
            int numLines;
            // Any type other than OnlyInLeft reads the right side.
            if (thisEdit.DiffType == SequenceEditType.OnlyInLeft)
            {
                lines = leftLines;
                lineStart = thisEdit.LeftIndex;
                numLines = thisEdit.LeftLength;
            }
            else
            {
                lines = rightLines;
                lineStart = thisEdit.RightIndex;
                numLines = thisEdit.RightLength;
            }

            // count whitespace at front, otherwise tabbed lines do better
            float result = slideAmount == 0.0f ? 0.01f : 0.0f;

            // reward entry lines starting closer to
            // tabbed scope level
            // and exit lines ending lower in tab scope level
            float startLineScore = 0.0f;
            // The first line of the slid block is classified; firstLinePenalty receives its
            // leading-whitespace weight for use further down.
            float endLineScore = 0.0f;
            int firstLinePenalty;
            int firstLineIndex = lineStart + slideAmount;
            switch (ClassifyLine(lines[firstLineIndex], out firstLinePenalty))
            {
                case TagType.Start:
                    // An opening line earns 10, minus 0.05 per indentation unit, so an opener
                    // indented 8 earns 9.6 and shallower openers win. A closing line as first line
                    // costs 10.
                    startLineScore = 10.0f - DiffHelper.GetIndentationAmount(lines[firstLineIndex].AsSpan(), m_spacesPerTab) * 0.05f;
                    result += startLineScore;
                    break;
                case TagType.End:
                    result -= 10.0f;
                    break;
            }
            float whitespaceScore = 0.0f;
            // Each blank line inside the block costs 0.2 (0.1 for the first and the last); counting
            // stops once the total reaches 1.0.
            for (int i = 0; i < numLines; ++i)
            {
                if (string.IsNullOrWhiteSpace(lines[firstLineIndex + i]))
                {
                    float score = 0.2f;
                    // whitespace at end usually ignored and arbitrary, so don't match it below exit token
                    if (i == numLines - 1 || i == 0)
                        score = 0.1f;
                    result -= score;
                    whitespaceScore += score;

                    if (whitespaceScore >= 1.0f)
                        break;
                }
            }

            // Index of the block's last line at this slide position; a trailing blank line is
            // stepped back over so the real closing line is classified.
            int lastLineIndex = firstLineIndex + numLines - 1;

            // skip a trailing blank line
            if (numLines > 1 && string.IsNullOrWhiteSpace(lines[lastLineIndex]))
                --lastLineIndex;

            int lastLinePenalty;
            // Mirrors the first-line check: a closing line last earns up to 10 less indentation,
            // and an opening line last costs 10.
            LinesNodeSlider.TagType type = ClassifyLine(lines[lastLineIndex], out lastLinePenalty);
            switch (type)
            {
                case TagType.End:
                    endLineScore = 10.0f - DiffHelper.GetIndentationAmount(lines[lastLineIndex].AsSpan(), m_spacesPerTab) * 0.05f;
                    result += endLineScore;
                    break;
                case TagType.Start:
                    result -= 10.0f;
                    break;
            }

            // Leading whitespace of the first and last line (tab 4, space 1) costs 0.1 per unit,
            // so one tab at each edge costs 0.8.
            result -= 0.1f * (firstLinePenalty + lastLinePenalty); // penalty for indentation

            // Small bonus when the block both starts and ends on a line beginning with `#`.
            if (lines[firstLineIndex].Length > 0 && lines[firstLineIndex][0] == '#' && lines[lastLineIndex].Length > 0 && lines[lastLineIndex][0] == '#')
                result += 0.5f; // preprocessor directives, move them together

            // match line with line with same first character
            if (lines[firstLineIndex].Length > 0 && lines[lastLineIndex].Length > 0 && lines[lastLineIndex][0] == lines[firstLineIndex][0])
                result += 0.05f; // tiny bonus to help it match with normal contents instead

            // count matching adjacent lines
            float neighbourScore = 0.0f;
            // Baseline pass: stores the neighbour counts with no slide, which all later nonzero
            // slides of this edit are measured against.
            if (slideAmount == 0)
            {
                SumMatchingLines(leftLines, rightLines, edits, editIndex, slideAmount, out m_noSlideMatchingLines, out m_noSlideNonMatchingLines);
                neighbourScore = 0.0f;
            }
            else
            {
                SumMatchingLines(leftLines, rightLines, edits, editIndex, slideAmount, out int matching, out int nonMatching);

                // change in matching lines compared to not sliding
                int matchingChange = matching - m_noSlideMatchingLines;
                // change in non-matching lines compared to not sliding
                int nonMatchingChange = nonMatching - m_noSlideNonMatchingLines;

                // Net gain counts half a point per line: 3 more matching and 1 more non-matching
                // line than the baseline give (3 - 1) × 0.5 = 1.
                neighbourScore = (matchingChange - nonMatchingChange) * MagicNumbers.kNodeSlidingEqualityBonus;

                result += neighbourScore;
            }

            // reward sliding next to an edit of the same type
            if (slideAmount < 0 && editIndex > 1)
            {
                // Sliding up by exactly the previous edit's left length puts the block against
                // edits[editIndex - 2]: +25 if that edit has the same type, +3.5 if it is some
                // other non-match type.
                LineEdit edit = edits[editIndex - 2];

                // when sliding passes exactly on a switch
                if (slideAmount == -edits[editIndex - 1].LeftLength)
                {
                    if (edit.DiffType == thisEdit.DiffType)
                        result += 25.0f;
                    else if (edit.DiffType != SequenceEditType.Match)
                        result += 3.5f;
                }
            }
            else if (slideAmount > 0 && editIndex < edits.Length - 2)
            {
                // Same bonus downward, using the next edit's left length and edits[editIndex + 2].
                LineEdit edit = edits[editIndex + 2];

                // when sliding passes exactly on a switch
                if (slideAmount == edits[editIndex + 1].LeftLength)
                {
                    if (edit.DiffType == thisEdit.DiffType)
                        result += 25.0f;
                    else if (edit.DiffType != SequenceEditType.Match)
                        result += 3.5f;
                }
            }
            // Adds 5 when the edits on both sides share a type and the slide distance equals the
            // left length of the neighbour the block moves toward.
            if (editIndex > 1 && editIndex < edits.Length - 1)
            {

                LineEdit prev = edits[editIndex - 1];
                LineEdit next = edits[editIndex + 1];
                // when sliding passes exactly on a switch
                if (prev.DiffType == next.DiffType && ((slideAmount > 0 && slideAmount == next.LeftLength) || (slideAmount < 0 && slideAmount == -prev.LeftLength)))
                    result += 5.0f;
            }
            return result;
        }

        /// <summary>
        /// Leading whitespace is weighed as tab 4 and space 1 and returned as whitespacePenalty.
        /// Empty or all-whitespace lines are None.
        /// </summary>
        private TagType ClassifyLine(string line, out int whitespacePenalty)
        {
            whitespacePenalty = 0;
            int i = 0;
            for (; i < line.Length; ++i)
            {
                char ch = line[i];
                if (ch == '\t')
                {
                    whitespacePenalty += 4;
                }
                else if (ch == ' ')
                {
                    whitespacePenalty += 1;
                }
                else
                {
                    break;
                }
            }
            // a line of spaces -- don't bother adjusting
            if (i == line.Length)
                return TagType.None;
            switch (line[i])
            {
                case '[':
                case '{':
                    return TagType.Start;
                case ']':
                case '}':
                    return TagType.End;
                case '<':
                    // A `<` at the end of the line is None; `</` is End; `<` followed by anything
                    // else is Start.
                    ++i; // skip the <, look at peek afterwards
                    if (i == line.Length)
                        return TagType.None;
                    if (line[i] == '/')
                        return TagType.End;
                    return TagType.Start;
                default:
                    return TagType.None;
            }
        }

        /// <summary>
        /// Lines are compared by plain string equality. When the two sides differ in length, the
        /// extra lines are skipped at the front of the longer side, so the pairs line up at the
        /// edit's end. The loop runs from pushStart to LeftLength + pushEnd.
        /// </summary>
        private static void CountMatchingLines(ReadOnlySpan<string> leftLines, ReadOnlySpan<string> rightLines, LineEdit edit, out int matchingLines, out int nonMatchingLines, int pushStart, int pushEnd)
        {
            matchingLines = 0;
            nonMatchingLines = 0;
            int start = MathUtils.Max(edit.LeftLength - edit.RightLength, 0);
            int end = MathUtils.Max(edit.RightLength - edit.LeftLength, 0);
            int max = edit.LeftLength + pushEnd;
            // Shortens the range if the last index would pass the end of a line array. With
            // LeftIndex 10, LeftLength 3, pushEnd 2 and 14 left lines, max 5 becomes 4, so indices
            // 10 to 13 are read.
            int spaceInLeft = leftLines.Length - (edit.LeftIndex + start + max - 1);
            if (spaceInLeft <= 0)
                max += spaceInLeft - 1;
            int spaceInRight = rightLines.Length - (edit.RightIndex + end + max - 1);
            if (spaceInRight <= 0)
                max += spaceInRight - 1;
            for (int i = pushStart; i < max; ++i)
            {
                if (leftLines[edit.LeftIndex + start + i] == rightLines[edit.RightIndex + end + i])
                    ++matchingLines;
                else
                    ++nonMatchingLines;
            }
        }
    }
}
