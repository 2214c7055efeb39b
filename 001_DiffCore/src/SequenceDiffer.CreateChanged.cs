/*
 * Pairs removed and added runs into Changed edits. Wherever an OnlyInLeft and an OnlyInRight meet,
 * MergeChange matches their items under the threshold GetMergeThreshold gives for that pair. With
 * sliding allowed, a one-sided edit that is kept from its opposite by a Match first slides up
 * across the whole Match, when CanSlideEdit says the items allow it.
 */
using Lidgren.Core;

namespace DiffCore
{
	public abstract partial class SequenceDiffer<T, ST>
	{
		/// <summary>
		/// Returns how many pairs were replaced by MergeChange's edits.
		/// </summary>
		protected int CreateChanged(TimingBase timing, IDiffProgress progress, FastList<ST> edits, bool allowSliding = false)
		{
			// The pairing differ runs under this diff's case and whitespace rules, with no passes of
			// its own beyond dropping empty edits.
			var similarRules = new DiffRules();
			m_rules.CopyTo(similarRules);
			similarRules.Features = DifferFeatures.RemoveEmptyEdits;

			int created = 0;
			for (int i = 0; i + 1 < edits.Count; i++)
			{
				if (progress != null && progress.IsCancelled) break;
				if (allowSliding) SlideTogether(edits, i);

				ST first = edits[i];
				ST second = edits[i + 1];
				ST onlyInLeft, onlyInRight;
				if (first.DiffType == SequenceEditType.OnlyInLeft && second.DiffType == SequenceEditType.OnlyInRight)
				{
					onlyInLeft = first;
					onlyInRight = second;
				}
				else if (first.DiffType == SequenceEditType.OnlyInRight && second.DiffType == SequenceEditType.OnlyInLeft)
				{
					onlyInLeft = second;
					onlyInRight = first;
				}
				else continue;

				var merged = MergeChange(timing, progress, similarRules, onlyInLeft, onlyInRight, GetMergeThreshold(edits.ReadOnlySpan, i));
				if (merged == null || merged.Count == 0) continue;
				edits.RemoveRange(i, 2);
				edits.InsertRange(i, merged.ReadOnlySpan);
				i += merged.Count - 1;
				created++;
			}
			return created;
		}

		/// <summary>
		/// For a one-sided edit at index, a Match and the opposite one-sided edit, slides the third up
		/// over the Match and drops the emptied Match, so the two become neighbours.
		/// </summary>
		private void SlideTogether(FastList<ST> edits, int index)
		{
			if (index + 2 >= edits.Count || edits[index + 1].DiffType != SequenceEditType.Match) return;
			var type = edits[index].DiffType;
			var otherType = edits[index + 2].DiffType;
			if (!(type == SequenceEditType.OnlyInLeft && otherType == SequenceEditType.OnlyInRight) &&
				!(type == SequenceEditType.OnlyInRight && otherType == SequenceEditType.OnlyInLeft)) return;
			int steps = edits[index + 1].LeftLength;
			if (steps == 0 || !CanSlideEdit(edits.ReadOnlySpan, index + 2, -steps)) return;
			for (int i = 0; i < steps; i++)
				SlideEditUp(edits, index + 2);
			edits.RemoveAt(index + 1);
			FixupZeroLengthIndices(edits);
		}
	}
}
