/*
 * Moves each block of added or removed entries up or down past matching or changed neighbours to
 * the position that a subclass's SlidingScore rates highest. Perform checks each candidate with
 * CanSlideEdit, scores slide zero first and then each feasible slide, and applies the winner one
 * step at a time. Each step shrinks the neighbour edit by one line and inserts a new one-line edit
 * for the line the block leaves behind. IsEditMatchOrChanged, which subclasses override,
 * classifies that new edit.
 */
using System;
using System.Diagnostics;
using Lidgren.Core;

namespace DiffCore
{
    public abstract class NodeSliderBase<TOK, EDIT> where EDIT : SequenceEdit, new()
    {
        /// <summary>
        /// Supplies the per-line equality tests CanSlideEdit uses to decide whether lines may swap.
        /// </summary>
        protected SequenceDiffer<TOK, EDIT> m_differ;

        protected abstract float SlidingScore(ReadOnlySpan<TOK> left, ReadOnlySpan<TOK> right, ReadOnlySpan<EDIT> edits, int editIndex, int slideAmount);

        public NodeSliderBase(SequenceDiffer<TOK, EDIT> differ)
        {
            m_differ = differ;
        }

        /// <summary>
        /// A block may only slide into a Match or Changed edit, never into another added or removed
        /// block.
        /// </summary>
        protected bool IsValidSlideTargetType(ReadOnlySpan<EDIT> edits, int index)
        {
            SequenceEditType type = edits[index].DiffType;
            return type == SequenceEditType.Match || type == SequenceEditType.Changed;
        }
        

        /// <summary>
        /// Marked DEBUG-only, so calls to these methods are removed from builds without that
        /// symbol.
        /// </summary>
        [Conditional("DEBUG")]
        protected void DebugNodeSliding(string str)
        {
        }

        [Conditional("DEBUG")]
        protected void DebugNodeSlidingLine(string str)
        {
        }

        /// <summary>
        /// Rewrites the edit list in place and returns true if any block moved. The list can grow
        /// by one edit per slide step.
        /// </summary>
        public bool Perform(ReadOnlySpan<TOK> left, ReadOnlySpan<TOK> right, FastList<EDIT> edits)
        {
            bool didSlide = false;

            for (int i = 0; i < edits.Count; ++i)
            {
                EDIT edit = edits[i];
                // Only OnlyInLeft or OnlyInRight edits are moved.
                if (edit.DiffType != SequenceEditType.OnlyInLeft && edit.DiffType != SequenceEditType.OnlyInRight)
                    continue; // only slide removed/added lines

                int bestSlideAmount = 0; // default: no sliding
                float bestSlidingScore = float.MinValue;

                // sliding len is limited because otherwise we get O(n^2) on large amounts
                // of added lines, such as HTML comments.
                int maxSlideUp = 0, maxSlideDown = 0;
                // The range is capped by kMaxNodeSlidingRows and by the neighbour's left length. A
                // previous match 20 lines long allows slides from -12; a 3-line one allows -3.
                if (i > 0 && IsValidSlideTargetType(edits.ReadOnlySpan, i - 1))
                    maxSlideUp = -MathUtils.Min(MagicNumbers.kMaxNodeSlidingRows, edits[i - 1].LeftLength);
                if (i < edits.Count - 1 && IsValidSlideTargetType(edits.ReadOnlySpan, i + 1))
                    maxSlideDown = MathUtils.Min(MagicNumbers.kMaxNodeSlidingRows, edits[i + 1].LeftLength);

                bool computedNoSlideScore = false;
                // Candidates are tried from the furthest up to the furthest down; since only a
                // strictly higher score replaces the best, ties keep zero or the earliest, most
                // upward slide.
                for (int slideAmount = maxSlideUp; slideAmount <= maxSlideDown; ++slideAmount)
                {
                    if (slideAmount != 0 && CanSlideEdit(edits.ReadOnlySpan, i, slideAmount))
                    {
                        // The zero-slide score is computed before any other one, because
                        // LinesNodeSlider stores its baseline counts during that call. If no slide
                        // is feasible, nothing is scored and the edit is skipped.
                        if (!computedNoSlideScore)
                        {
                            bestSlideAmount = 0;
                            bestSlidingScore = SlidingScore(left, right, edits.ReadOnlySpan, i, slideAmount: 0);
                            computedNoSlideScore = true;
                        }
                        float score = SlidingScore(left, right, edits.ReadOnlySpan, i, slideAmount);
                        if (score > bestSlidingScore)
                        {
                            bestSlideAmount = slideAmount;
                            bestSlidingScore = score;
                        }
                    }
                }
                if (!computedNoSlideScore)
                    continue;

                // slide this edit up!
                while (bestSlideAmount < 0)
                {
                    // Each upward step inserts the new one-line edit after this block, so i still
                    // points at the moving block.
                    didSlide = true;
                    SlideEditUp(edits, i);
                    ++bestSlideAmount;
                }
                while (bestSlideAmount > 0)
                {
                    didSlide = true;
                    // slide this edit down!
                    SlideEditDown(edits, i, out bool insertedEdit);
                    // Each downward step inserts the new one-line edit before this block, so i
                    // moves forward to keep pointing at it.
                    if (insertedEdit)
                        ++i; // we inserted an edit, so skip it
                    --bestSlideAmount;
                }
            }
            return didSlide;
        }

        /// <summary>
        /// True only when every line that would change places scores above 0.25 on the differ's
        /// equality test. The neighbour must be Match or Changed and must be at least |steps| lines
        /// long on the block's side.
        /// </summary>
        protected bool CanSlideEdit(ReadOnlySpan<EDIT> edits, int index, int steps)
        {
            if (steps == 0)
                return true;
            if (index < 0 || index >= edits.Length)
                return false;
            SequenceEditType editType = edits[index].DiffType;
            if (editType != SequenceEditType.OnlyInLeft && editType != SequenceEditType.OnlyInRight)
                return false; // not a list we can move around
            if (steps < 0)
            {
                if (index <= 0)
                    return false;
                if (!IsValidSlideTargetType(edits, index - 1))
                    return false;
                EDIT prev = edits[index - 1];
                if ((editType == SequenceEditType.OnlyInLeft ? prev.LeftLength : prev.RightLength) < -steps)
                    return false;
                for (int i = -1; i >= steps; --i)
                {
                    switch (editType)
                    {
                        case SequenceEditType.OnlyInLeft:
                            // Removed lines use the left test that ignores whitespace; added lines
                            // use IsRightEqual.
                            if (m_differ.IsLeftEqualIgnoreWhitespace(edits[index].LeftIndex + edits[index].LeftLength + i, edits[index - 1].LeftIndex + edits[index - 1].LeftLength + i) <= 0.25f) return false;
                            break;
                        case SequenceEditType.OnlyInRight:
                            if (m_differ.IsRightEqual(edits[index].RightIndex + edits[index].RightLength + i, edits[index - 1].RightIndex + edits[index - 1].RightLength + i) <= 0.25f) return false;
                            break;
                        default:
                            return false;
                    }
                }
            }
            else
            {
                if (index >= edits.Length - 1)
                    return false;
                if (!IsValidSlideTargetType(edits, index + 1))
                    return false;
                EDIT next = edits[index + 1];
                if ((editType == SequenceEditType.OnlyInLeft ? next.LeftLength : next.RightLength) < steps)
                    return false;
                // Sliding down compares the block's first lines with the next edit's first lines,
                // one pair per step.
                for (int i = 1; i <= steps; ++i)
                {
                    switch (edits[index].DiffType)
                    {
                        case SequenceEditType.OnlyInLeft:
                            if (m_differ.IsLeftEqualIgnoreWhitespace(edits[index].LeftIndex + i - 1, edits[index + 1].LeftIndex + i - 1) <= 0.25f) return false;
                            break;
                        case SequenceEditType.OnlyInRight:
                            if (m_differ.IsRightEqual(edits[index].RightIndex + i - 1, edits[index + 1].RightIndex + i - 1) <= 0.25f) return false;
                            break;
                        default:
                            return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Subclasses must override this, because SlideEditUp and SlideEditDown call it on every
        /// step.
        /// </summary>
        protected virtual SequenceEditType IsEditMatchOrChanged(EDIT edit)
        {
            CoreException.Throw("override in specific node sliders", null);
            return SequenceEditType.Processing;
        }

        /// <summary>
        /// Moves the block one line down: the block's indices rise by one, the next edit loses its
        /// first line, and the freed line becomes a new 1×1 edit placed before the block.
        /// insertedEdit is always true.
        /// </summary>
        protected void SlideEditDown(FastList<EDIT> edits, int index, out bool insertedEdit)
        {
            if (!CanSlideEdit(edits.ReadOnlySpan, index, 1))
                CoreException.Throw("Cannot slide this edit!", null);
            // Both indices move, whichever side the block lives on.
            ++edits[index].LeftIndex;
            ++edits[index].RightIndex;
            ++edits[index + 1].RightIndex;
            --edits[index + 1].RightLength;
            ++edits[index + 1].LeftIndex;
            --edits[index + 1].LeftLength;

            // The new edit covers the line pair just before the block's new position.
            var newEdit = new EDIT() { LeftIndex = edits[index].LeftIndex - 1, RightIndex = edits[index].RightIndex - 1, LeftLength = 1, RightLength = 1 };
            newEdit.DiffType = IsEditMatchOrChanged(newEdit);

            edits.Insert(index, newEdit);
            insertedEdit = true;
        }

        /// <summary>
        /// Moves the block one line up: the previous edit loses its last line, and the line pair
        /// after the block becomes a new 1×1 edit placed right after it.
        /// </summary>
        protected void SlideEditUp(FastList<EDIT> edits, int index)
        {
            if (!CanSlideEdit(edits.ReadOnlySpan, index, -1))
                CoreException.Throw("Cannot slide this edit!", null);
            --edits[index - 1].LeftLength;
            --edits[index - 1].RightLength;
            --edits[index].LeftIndex;
            --edits[index].RightIndex;

            // The new edit starts right after the block's moved range on each side.
            var newEdit = new EDIT() { LeftIndex = edits[index].LeftIndex + edits[index].LeftLength, RightIndex = edits[index].RightIndex + edits[index].RightLength, LeftLength = 1, RightLength = 1 };
            newEdit.DiffType = IsEditMatchOrChanged(newEdit);

            edits.Insert(index + 1, newEdit);
        }
    }
}
