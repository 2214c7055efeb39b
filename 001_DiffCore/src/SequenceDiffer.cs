/*
 * Splits two sequences into a list of edits by repeatedly taking a pending (Processing) edit,
 * finding the best run of similar items inside it, and replacing it with the gap before the run,
 * the Match run itself and the gap after. Gaps with items on both sides stay Processing for
 * another pass. Perform drives this either in a single loop over one list or through
 * ParallelProcess, where tasks pop pending edits from a shared stack and push settled ones into a
 * shared list that is sorted by position at the end. Derived differs supply the similarity tests
 * that FindLCS, FindSingleLineLCS and the sliding helpers rely on. After the split, Perform runs
 * cleanup passes that reposition empty sides, drop empty edits, fold blank-line splits together
 * and call CreateChanged, merging neighbours after any pass that changed something.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Lidgren.Core;

namespace DiffCore
{
	/// <summary>
	/// The base class of differs for doing sequential comparisons.
	/// </summary>
	/// <typeparam name="T"> The type of item being compared. </typeparam>
	public abstract partial class SequenceDiffer<T, ST> where ST : SequenceEdit, new()
	{
		/// <summary>
		/// Minimum IsLeftRightSimilar score for two items to count as matching. FindLCS ends a run
		/// at the first pair scoring below it, and the single-pair case in InternalProcess accepts
		/// a score equal to it. FindSingleLineLCS needs a score strictly above it.
		/// </summary>
		protected float m_lcsEqualityThreshold = 0.34f;
		/// <summary>
		/// Cap on leftLength × rightLength for one FindLCS call; larger searches are trimmed to fit
		/// it.
		/// </summary>
		protected int m_lcsMaxComparisons = 25000000;
		/// <summary>
		/// Side length used for both sides when trimming one side alone can't fit the cap; 5000 ×
		/// 5000 equals the cap above.
		/// </summary>
		protected int m_lcsMaxComparisonsSqrt = 5000;


		/// <summary>
		/// Scratch lists lent to Process and to the worker tasks. The shared Pool.Instance keeps its
		/// lists per thread, so tasks borrowing concurrently never share one.
		/// </summary>
		private Pool<FastList<ST>> m_listPool = Pool<FastList<ST>>.Instance;

		protected T[] m_left;
		protected T[] m_right;
		protected DiffRules m_rules;
		/// <summary>
		/// Hands out job slots in ParallelProcess. Acquire gives a job id before a task starts, the
		/// task releases it in its finally block, and IsAllFree tells the coordinating loop that no
		/// task is still running.
		/// </summary>
		internal SlotAllocator m_threadingManager;
		/// <summary>
		/// Slot count for the allocator. With fewer than four processors every processor gets a
		/// slot; otherwise one processor is left out, up to a limit of 64. For example, 2
		/// processors give 2 slots and 8 give 7.
		/// </summary>
		static int s_slotAllocatorCount = Environment.ProcessorCount < 4 ? Environment.ProcessorCount : Math.Min(64, Environment.ProcessorCount - 1);
		/// <summary>
		/// One shared delegate over CompareEdit, copied into each instance's m_comparison for
		/// sorting.
		/// </summary>
		static Comparison<ST> s_comparison = CompareEdit;

		public DiffRules Rules => m_rules;

		public SequenceDiffer(TimingBase timing, DiffRules rules, T[] left, T[] right)
		{
			m_left = left;
			m_right = right;
			m_rules = rules;
			// Each differ gets its own allocator, so slot counting isn't shared between differ
			// instances.
			m_threadingManager = new SlotAllocator(s_slotAllocatorCount);
			m_comparison = s_comparison;
		}

		/// <summary>
		/// Checks if the character at the given indices between left and right are similar.
		/// 0 == not similar, 1 == exact, anything in between can be whatever the implementation needs.
		/// </summary>
		/// <param name="leftIndex"></param>
		/// <param name="rightIndex"></param>
		/// <returns></returns>
		public abstract float IsLeftRightSimilar(int leftIndex, int rightIndex);

		/// <summary>
		/// Checks how equal two items in the left file are, ignoring whitespace.
		/// 0 == not equal, 1 == exact, anything in between can be whatever the implementation needs.
		/// </summary>
		/// <param name="leftIndex1"></param>
		/// <param name="leftIndex2"></param>
		/// <returns></returns>
		public abstract float IsLeftEqualIgnoreWhitespace(int leftIndex1, int leftIndex2);

		/// <summary>
		/// Checks how equal two items in the right file are.
		/// 0 == not equal, 1 == exact, anything in between can be whatever the implementation needs.
		/// </summary>
		/// <param name="rightIndex1"></param>
		/// <param name="rightIndex2"></param>
		/// <returns></returns>
		public abstract float IsRightEqual(int rightIndex1, int rightIndex2);

		/// <summary>
		/// Returns true if the char on the left is actually (not percent similar) equal.
		/// </summary>
		/// <param name="leftIndex1"></param>
		/// <param name="leftIndex2"></param>
		public abstract bool IsLeftExactlyEqual(int leftIndex1, int leftIndex2);

		/// <summary>
		/// Returns true if the char on the right is actually (not percent similar) equal.
		/// </summary>
		/// <param name="rightIndex1"></param>
		/// <param name="rightIndex2"></param>
		public abstract bool IsRightExactlyEqual(int rightIndex1, int rightIndex2);

		protected abstract FastList<ST> MergeChange(TimingBase timing, IDiffProgress progress, DiffRules similarDifferRules, ST onlyInLeft, ST onlyInRight, float threshold);

		/// <summary>
		/// Perform the diff, with optional output metadata and optional given similar differ.
		/// </summary>
		public virtual FastList<ST> Perform(TimingBase timing, IDiffProgress progress, PerformDiffFlags performFlags, FastList<ST> initialEdits = null)
		{
			// Flags.
			bool isThreaded = (performFlags & PerformDiffFlags.UseThreading) == PerformDiffFlags.UseThreading;
			// Progress is tracked only when the flag is set and a reporter is given. Otherwise
			// progress is forced to null, so every later check only needs a null test.
			bool trackProgress = (performFlags & PerformDiffFlags.TrackProgress) == PerformDiffFlags.TrackProgress;
			if (progress == null) trackProgress = false;
			if (!trackProgress) progress = null;

			// Initial lines.
			var edits = initialEdits;
			// With no initial edits, the list is seeded with a single fresh ST covering all of
			// both sequences from index zero.
			if (edits == null)
			{
				edits = new FastList<ST>(32);
				var change = new ST();
				{
					change.LeftLength = m_left.Length;
					change.RightLength = m_right.Length;
				}
				edits.Add(ref change);
			}

			// Process.
			int totalLength = m_left.Length + m_right.Length;
			if (trackProgress) progress.SetProgress(0, "Performing diff...");
			if (!isThreaded)
			{
				// starting and processed count items on both sides, and each Process call
				// subtracts the items it settled. The percentage rises as processed falls; for
				// example, 200 items with 150 still pending report 25%.
				int starting = totalLength;
				int processed = starting;
				bool change = false;
				do
				{
					// Cancelling inside this loop returns the partly split list as it stands,
					// while a cancel caught after the loop returns null.
					if (trackProgress)
					{
						progress.SetProgress((int)((1f - ((float)processed / (float)starting)) * 100f), "Performing diff...");
						if (progress.IsCancelled) return edits;
					}
					change = false;
					// Each pass handles only the first Processing edit: it is removed, Process
					// inserts its replacements at the same index, and the scan restarts from the
					// top because the list just changed. The loop ends on a pass that finds no
					// Processing edit.
					for (int i = 0; i < edits.Count; i++)
					{
						var edit = edits[i];
						if (edit.DiffType != SequenceEditType.Processing) continue;
						edits.RemoveAt(i);
						processed -= Process(progress, edits, edit, i);
						change = true;
						break;
					}
				} while (change);
			}
			else
			{
				// The threaded path returns a new list, sorted by position, in place of the one
				// passed in.
				edits = ParallelProcess(timing, edits, progress);
			}
			if (progress != null && progress.IsCancelled) return null;

			// Clean up.
			timing?.Enter("seqFixup");
			// Empty sides are given a position first, since the passes below test adjacency by
			// comparing indices.
			FixupZeroLengthIndices(edits);
			var features = m_rules.Features;
			// Each cleanup pass is gated by a rule flag, and MergeConsecutive runs only when that
			// pass reports at least one change.
			if ((features & DifferFeatures.RemoveEmptyEdits) == DifferFeatures.RemoveEmptyEdits)
			{
				if (RemoveEmptyEdits(edits) > 0) MergeConsecutive(edits);
			}
			if ((features & DifferFeatures.RemoveStupidBlankLines) == DifferFeatures.RemoveStupidBlankLines)
			{
				if (RemoveStupidBlankLines(edits) > 0) MergeConsecutive(edits);
			}
			if ((features & DifferFeatures.CreateChanged) == DifferFeatures.CreateChanged)
			{
				timing.Enter("createChanged");
				if (CreateChanged(timing, progress, edits, true) > 0) MergeConsecutive(edits);
				timing.Exit();
			}
			// Removals, merges and rewrites can leave empty sides with stale positions, so indices
			// are fixed up once more before returning.
			FixupZeroLengthIndices(edits);
			timing?.Exit();
			return edits;
		}

		/// <summary>
		/// Default merge threshold for any edit; derived differs can return a value per edit.
		/// </summary>
		protected virtual float GetMergeThreshold(ReadOnlySpan<ST> edits, int editIndex)
		{
			return 0.34f;
		}

		/// <summary>
		/// Walks the edits and checks that each one starts where the previous one ended.
		/// </summary>
		/// <param name="edits"> The collection of edits. </param>
		[Conditional("DEBUG")]
		protected void VerifyEditsIntegrity(ReadOnlySpan<ST> edits)
		{
			// Being Conditional on DEBUG, calls to this method are dropped from builds without
			// that symbol. Starting from the first edit's position, each edit's start is compared
			// with the running end of the edits before it.
			if (edits.Length < 1) return;
			int left = edits[0].LeftIndex;
			int right = edits[0].RightIndex;
			foreach (var edit in edits)
			{
				_ = edit.LeftIndex == left && edit.RightIndex == right;
				left += edit.LeftLength;
				right += edit.RightLength;
			}
		}

		/// <summary>
		/// Check to see if an edit can slide up or down with the given step.
		/// This is used by CreateChanged.
		/// Steps can be positive or negative (sliding up).
		/// </summary>
		/// <param name="edits"> The collection of edits. </param>
		/// <param name="index"> The index of the edit we're trying to slide. </param>
		/// <param name="steps"> The step we're trying to slide. </param>
		/// <returns></returns>
		protected bool CanSlideEdit(ReadOnlySpan<ST> edits, int index, int steps)
		{
			// A zero step needs no checks and always succeeds, even before the index is validated.
			if (steps == 0) return true;
			if (index < 0 || index >= edits.Length) return false;
			var type = edits[index].DiffType;
			// Only one-sided edits can slide; Match, Processing and other types are refused.
			if (type != SequenceEditType.OnlyInLeft && type != SequenceEditType.OnlyInRight) return false;
			// Sliding up needs a Match directly above with at least -steps items on the edit's
			// side. Each step compares one of the edit's last items with the matching last item of
			// the Match. For example, steps -1 compares left item LeftIndex+LeftLength-1 of the
			// edit with the same offset from the end of the Match.
			if (steps < 0)
			{
				if (index <= 0) return false;
				if (edits[index - 1].DiffType != SequenceEditType.Match) return false;
				if ((type == SequenceEditType.OnlyInLeft ? edits[index - 1].LeftLength : edits[index - 1].RightLength) < -steps) return false;
				for (int i = -1; i >= steps; i--)
				{
					switch (type)
					{
						case SequenceEditType.OnlyInLeft:
							// Left edits use the whitespace-ignoring score and right edits use
							// IsRightEqual; a score of 0.25 or less blocks the slide.
							if (IsLeftEqualIgnoreWhitespace(edits[index].LeftIndex + edits[index].LeftLength + i, edits[index - 1].LeftIndex + edits[index - 1].LeftLength + i) <= 0.25f) return false;
							break;
						case SequenceEditType.OnlyInRight:
							if (IsRightEqual(edits[index].RightIndex + edits[index].RightLength + i, edits[index - 1].RightIndex + edits[index - 1].RightLength + i) <= 0.25f) return false;
							break;
						default:
							return false;
					}
				}
			}
			else
			{
				// Sliding down mirrors this: it needs a Match directly below with at least steps
				// items, and compares the edit's first items with the Match's first items. For
				// example, steps 2 compares edit items LeftIndex and LeftIndex+1 with the Match's
				// items LeftIndex and LeftIndex+1.
				if (index >= edits.Length - 1) return false;
				if (edits[index + 1].DiffType != SequenceEditType.Match) return false;
				if ((type == SequenceEditType.OnlyInLeft ? edits[index + 1].LeftLength : edits[index + 1].RightLength) < steps) return false;
				for (int i = 1; i <= steps; i++)
				{
					switch (edits[index].DiffType)
					{
						case SequenceEditType.OnlyInLeft:
							if (IsLeftEqualIgnoreWhitespace(edits[index].LeftIndex + i - 1, edits[index + 1].LeftIndex + i - 1) <= 0.25f) return false;
							break;
						case SequenceEditType.OnlyInRight:
							if (IsRightEqual(edits[index].RightIndex + i - 1, edits[index + 1].RightIndex + i - 1) <= 0.25f) return false;
							break;
						default:
							return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Slides the given edit (which must be: only in left, or only in right), down a step.
		/// Sliding down means moving the bottom line of the edit to the top, and shifting the match down one.
		/// </summary>
		/// <param name="index"> The index of the edit we want to slide down. </param>
		/// <param name="edits"> The collection of edits. </param>
		protected void SlideEditDown(FastList<ST> edits, int index, out bool insertedEdit)
		{
			// Easy path - the edit above us is a match.
			if (index > 0 && edits[index - 1].DiffType == SequenceEditType.Match)
			{
				// If the lines above us are a match, we can just adjust ourselves, the one above us, and the one beneath us.
				edits[index - 1].LeftLength++;
				// The Match above gains one item on each side, this edit moves one place down on
				// both sides, and the edit below gives up its first item on each side. For
				// example, a Match at left 0 with length 3, this edit at 3, and a Match at 5 with
				// length 4 become a Match of length 4, this edit at 4, and a Match at 6 with
				// length 3. An edit at index + 1 is required.
				edits[index - 1].RightLength++;
				// Adjust ourselves.
				edits[index].LeftIndex++;
				edits[index].RightIndex++;
				// Adjust the one after us.
				edits[index + 1].RightIndex++;
				edits[index + 1].RightLength--;
				edits[index + 1].LeftIndex++;
				edits[index + 1].LeftLength--;
				// insertedEdit is false here because the number of edits is unchanged.
				insertedEdit = false;
				return;
			}

			// ------
			// line ONLY above  <-- insert new match here!
			// bottom line
			// ------

			// Adjust ourselves.
			edits[index].LeftIndex++;
			// Without a Match above, the same shift happens, but the vacated item is covered by a
			// new one-item Match inserted before this edit. That moves this edit and everything
			// after it up one index, and insertedEdit tells the caller so.
			edits[index].RightIndex++;
			// Adjust the one after us.
			edits[index + 1].RightIndex++;
			edits[index + 1].RightLength--;
			edits[index + 1].LeftIndex++;
			edits[index + 1].LeftLength--;
			// Add the line above us (so we're our original location).
			var match = new ST();
			match.DiffType = SequenceEditType.Match;
			// The new Match takes the positions this edit held before the shift.
			match.LeftIndex = edits[index].LeftIndex - 1;
			match.RightIndex = edits[index].RightIndex - 1;
			match.LeftLength = 1;
			match.RightLength = 1;
			edits.Insert(index, ref match);
			insertedEdit = true;
		}

		/// <summary>
		/// See SlideEditDown, but this moves the bottom line TO bottom, and moves 
		/// the MATCH bit up, opposite direction of SlideDown.
		/// Both of these handle negative edits, so make sure you double check multiples.
		/// </summary>
		/// <param name="edits"> The collection of edits. </param>
		/// <param name="index"> The index of the edit we are wanting to slide. </param>
		/// <exception cref="CoreException"> If the edit in the given index cannot be slid. </exception>
		/// <exception cref="CoreException"> If the edit in the given index is not OnlyInLeft or OnlyInRight. </exception>
		/// <exception cref="CoreException"> If the edit BEFORE the edit in the given index is not Match. </exception>
		protected void SlideEditUp(FastList<ST> edits, int index)
		{
			// Throws unless CanSlideEdit allows one step up, which also guarantees that index is
			// at least 1, so index - 1 is valid below.
			if (!CanSlideEdit(edits.ReadOnlySpan, index, -1)) CoreException.Throw("Cannot slide this edit!");
			if (edits[index].DiffType != SequenceEditType.OnlyInLeft && edits[index].DiffType != SequenceEditType.OnlyInRight) CoreException.Throw("Trying to slide edit of type: " + edits[index].DiffType);
			if (edits[index - 1].DiffType != SequenceEditType.Match) CoreException.Throw("Trying to slide edit UP, but edit above is not MATCH!");

			// Easy path - the height is one (the item below us is just a single line).
			if (index < edits.Count - 1 && edits[index + 1].DiffType == SequenceEditType.Match)
			{
				// If the lines below us are a match, we can just adjust ourselves, the one above us, and the one beneath us.
				edits[index - 1].LeftLength--;
				// When a Match follows, one item moves from the end of the Match above to the
				// front of the Match below, and this edit moves one place up on both sides.
				edits[index - 1].RightLength--;
				// Adjust ourselves.
				edits[index].LeftIndex--;
				edits[index].RightIndex--;
				// Adjust the one after us.
				edits[index + 1].RightIndex--;
				edits[index + 1].RightLength++;
				edits[index + 1].LeftIndex--;
				edits[index + 1].LeftLength++;
				return;
			}

			// ------
			// line ABOVE (this is already a match)
			// two onlyinleft/onlyinright lines
			// **this is what we're doing*** add a new line beneath!
			// ------

			// Adjust the one above us.
			edits[index - 1].LeftLength--;
			// With no Match below, the Match above still shrinks and this edit moves up. The item
			// vacated at this edit's end is covered by a new one-item Match inserted right after
			// it.
			edits[index - 1].RightLength--;
			// Adjust ourselves.
			edits[index].LeftIndex--;
			edits[index].RightIndex--;
			// Add the line below us (so we're our original location).
			var match = new ST();
			match.DiffType = SequenceEditType.Match;
			// The new Match starts at the shifted edit's end on each side.
			match.LeftIndex = edits[index].LeftIndex + edits[index].LeftLength;
			match.RightIndex = edits[index].RightIndex + edits[index].RightLength;
			match.LeftLength = 1;
			match.RightLength = 1;
			edits.Insert(index + 1, ref match);
		}

		/// <summary>
		/// Removes "stupid" blank lines. This is where we have a setup as follows:
		///    line
		///    blank   <- must be blank and blank in other file
		///    other
		///    line
		///    *** will turn inti ***
		///    line
		///    line
		///    other
		///    other
		///    *** OR ***
		///    other
		///    other
		///    line
		///    line
		/// Note: this doesn't actually remove lines, it jumbles them up.
		/// </summary>
		/// <param name="edits"> The collection of edits after a diff has occurred. </param>
		/// <returns>How many replacements were made.</returns>
		int RemoveStupidBlankLines(FastList<ST> edits)
		{
			// Counts rewrites. Each rewrite jumps back to the label, so the scan restarts and
			// limit is recomputed for the shorter list.
			int removed = 0;
			repeat:
			for (int i = 0, limit = edits.Count - 4; i < limit; i++)
			{
				// limit keeps i + 4 inside the list, so lists of four edits or fewer are left
				// untouched. The middle edit, i + 2, must be a one-item Match whose left item is
				// empty or whitespace.
				var e2 = edits[i + 2];
				// We need a line inbetween us, and be blank *and* identical.
				if (e2.DiffType == SequenceEditType.Match && e2.LeftLength == 1 && IsLeftEmptyOrWhitespace(e2.LeftIndex))
				{
					// Check prior edits...
					var e1 = edits[i];
					var e0 = edits[i + 1];
					// Both pairs around the blank line must be opposite one-sided edits holding at
					// least six items between them; smaller pairs are skipped.
					if (e1.LeftLength + e1.RightLength + e0.LeftLength + e0.RightLength < 6) continue;
					if ((e1.DiffType == SequenceEditType.OnlyInLeft && e0.DiffType == SequenceEditType.OnlyInRight) || (e1.DiffType == SequenceEditType.OnlyInRight && e0.DiffType == SequenceEditType.OnlyInLeft))
					{
						// Check post edits...
						var e3 = edits[i + 3];
						var e4 = edits[i + 4];
						if (e3.LeftLength + e3.RightLength + e4.LeftLength + e4.RightLength < 6) continue;
						if ((e3.DiffType == SequenceEditType.OnlyInLeft && e4.DiffType == SequenceEditType.OnlyInRight) || (e3.DiffType == SequenceEditType.OnlyInRight && e4.DiffType == SequenceEditType.OnlyInLeft))
						{
							// We match!
							var onlyIn = new ST();
							{
								// The five edits collapse into one OnlyInLeft holding every left
								// item and one OnlyInRight holding every right item, with the
								// blank line counted on both. For example, left 3, right 3, blank
								// 1/1, left 2, right 4 give an OnlyInLeft of length 6 and an
								// OnlyInRight of length 8, both starting at the first edit's
								// positions.
								onlyIn.DiffType = SequenceEditType.OnlyInLeft;
								onlyIn.LeftIndex = e1.LeftIndex;
								onlyIn.LeftLength = e1.LeftLength + e0.LeftLength + e2.LeftLength + e3.LeftLength + e4.LeftLength;
								onlyIn.RightIndex = e1.RightIndex;
								onlyIn.RightLength = 0;
							}
							var onlyOut = new ST();
							{
								onlyOut.DiffType = SequenceEditType.OnlyInRight;
								onlyOut.LeftIndex = e1.LeftIndex;
								onlyOut.LeftLength = 0;
								onlyOut.RightIndex = e1.RightIndex;
								onlyOut.RightLength = e1.RightLength + e0.RightLength + e2.RightLength + e3.RightLength + e4.RightLength;
							}
							edits.RemoveRange(i, 5);
							edits.Insert(i, ref onlyOut);
							// onlyOut is inserted first, so inserting onlyIn at the same index
							// leaves the left-only edit ahead of the right-only one.
							edits.Insert(i, ref onlyIn);
							removed++;
							goto repeat;
						}
					}
				}
			}
			return removed;
		}

		/// <summary>
		/// Checks if the char at the left file index given is whitespace.
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public virtual bool IsLeftEmptyOrWhitespace(int index)
		{
			// The base version throws, so enabling RemoveStupidBlankLines needs a derived differ
			// that overrides this method.
			CoreException.Throw("Not implemented");
			return false;
		}

		/// <summary>
		/// Checks if the char at the right file index given is whitespace.
		/// </summary>
		/// <param name="index"></param>
		/// <returns></returns>
		public virtual bool IsRightEmptyOrWhitespace(int index)
		{
			// Like the left-side check, the base version throws unless a derived differ overrides
			// it.
			CoreException.Throw("Not implemented");
			return false;
		}

		/// <summary>
		/// Removes edits which have 0 length on both sides (it's just noise).
		/// </summary>
		/// <param name="edits"> The collection of edits that we want to remove empty ones from. </param>
		/// <returns>How many edits were removed.</returns>
		public static int RemoveEmptyEdits(FastList<ST> edits)
		{
			int removedCount = 0;
			for (int i = 0; i < edits.Count; i++)
			{
				var edit = edits[i];
				// Locked edits are kept even when both sides are empty.
				if (edit.DiffType == SequenceEditType.Locked) continue;
				if (edit.LeftLength == 0 && edit.RightLength == 0)
				{
					edits.RemoveAt(i);
					// Stepping i back revisits the index that the removal shifted the next edit
					// into.
					i--;
					removedCount++;
				}
			}
			return removedCount;
		}

		/// <summary>
		/// Fixes edits with 0 length on their left or right index (this happens after the diff
		/// is complete, or during sliding in CreateChanged()).
		/// </summary>
		/// <param name="edits"> The collection of edits that was produced by Perform() (hopefully). </param>
		public static void FixupZeroLengthIndices(FastList<ST> edits)
		{
			// Running totals of each side's lengths, counted from zero over non-Locked edits, give
			// where the next edit starts, and an empty side takes that position. For example,
			// after a Match of 3 left items, an OnlyInRight gets LeftIndex 3. Locked edits neither
			// change nor advance the totals.
			int previousLeft = 0;
			int previousRight = 0;
			for (int i = 0; i < edits.Count; i++)
			{
				var edit = edits[i];
				if (edit.DiffType == SequenceEditType.Locked) continue;
				if (edit.LeftLength == 0) edit.LeftIndex = previousLeft;
				if (edit.RightLength == 0) edit.RightIndex = previousRight;
				previousLeft += edit.LeftLength;
				previousRight += edit.RightLength;
			}
		}

		/// <summary>
		/// Removes edits which are really just described as "locked" edits, since we don't want
		/// to *actually* show that to the user.
		/// </summary>
		/// <param name="edits"> The collection of edits. </param>
		public static void RemoveLockedEdits(FastList<ST> edits)
		{
			for (int i = 0; i < edits.Count; i++)
			{
				// The post-decrement makes the loop's increment land on the same index, which now
				// holds the next edit.
				if (edits[i].DiffType == SequenceEditType.Locked) edits.RemoveAt(i--);
			}
		}

		/// <summary>
		/// Goes through all edits and if two share a type and are right next to each other, combines them all together.
		/// This is just a bunch of cleanup to make things look prettier.
		/// </summary>
		/// <param name="edits"> The collection of edits produced by Perform(). </param>
		public static void MergeConsecutive(FastList<ST> edits)
		{
			repeat:
			for (int i = 1; i < edits.Count; i++)
			{
				// Two neighbours merge when they share a type and the second starts exactly where
				// the first ends on both sides. For example, a Match at left 0 length 2, right 5
				// length 2, followed by a Match at left 2 length 3, right 7 length 3, becomes left
				// 0 length 5, right 5 length 5. After each merge the scan starts over.
				if (edits[i].DiffType == edits[i - 1].DiffType && edits[i].LeftIndex == edits[i - 1].LeftIndex + edits[i - 1].LeftLength && edits[i].RightIndex == edits[i - 1].RightIndex + edits[i - 1].RightLength)
				{
					edits[i - 1].LeftLength += edits[i].LeftLength;
					edits[i - 1].RightLength += edits[i].RightLength;
					edits.RemoveAt(i);
					goto repeat;
				}
			}
		}

		/// <summary>
		/// Items on both sides of edits already settled in ParallelProcess. Tasks add to it while
		/// holding the lock on the output list, and the coordinating loop reads it only to report
		/// progress.
		/// </summary>
		int m_finishedAmount;

		FastList<ST> ParallelProcess(TimingBase timing, FastList<ST> initialEdits, IDiffProgress progress)
		{
			timing.Enter("firstSetup");
			// Pending edits go on a shared stack for the workers, and settled ones go straight
			// into the output list. totalAmount counts the items of the pending edits only and is
			// the denominator of the progress percentage.
			var processing = new Stack<ST>(16);
			var tempOutput = new FastList<ST>(32);
			int totalAmount = 0;
			m_finishedAmount = 0;
			float timeDelay = 0;
			var iterator = initialEdits.GetEnumerator();
			while (iterator.MoveNext())
			{
				var current = iterator.Current;
				if (current.DiffType == SequenceEditType.Processing)
				{
					processing.Push(current);
					totalAmount += current.LeftLength + current.RightLength;
				}
				else
				{
					tempOutput.Add(ref current);
					m_finishedAmount = m_finishedAmount + current.LeftLength + current.RightLength;
				}
			}
			if (progress != null)
			{
				progress.SetProgress((int)(((float)m_finishedAmount / (float)totalAmount) * 100f), "Performing diff...");
				if (progress.IsCancelled) return initialEdits;
			}
			timing.Exit();

			// The last m_finishedAmount reported, so progress is refreshed only after that amount
			// changes.
			int lastFinishedAmount = 0;

			while (true)
			{
				ST edit;
				lock (processing)
				{
					// The loop ends only when no edit is pending and no task holds a slot. Tasks
					// push their leftovers before releasing their slot, and pushes take this same
					// lock, so nothing can be added once this test passes.
					if (processing.Count <= 0 && m_threadingManager.IsAllFree) break;
					// default stands for "no pending edit" and is handled by the else branch
					// below.
					edit = processing.Count > 0 ? processing.Pop() : default;
				}

				if (progress != null && progress.IsCancelled) break;

				if (edit != null)
				{
					// A slot is taken before the task starts and given back when it ends, so
					// IsAllFree stays false while any task is running.
					int jobId = m_threadingManager.Acquire();
					ConcurrentInternalParallelProcess(progress, jobId, edit, processing, tempOutput);
				}
				else
				{
					// With nothing to start, the thread yields and updates progress, at most once
					// per 0.1 of TimeService.Wall.
					Thread.Sleep(0);
					if (progress != null)
					{
						if (m_finishedAmount != lastFinishedAmount)
						{
							if (progress.IsCancelled) break;

							lastFinishedAmount = m_finishedAmount;
							float time = (float)TimeService.Wall;
							if (time > timeDelay)
							{
								// We don't want to actually update our progress too often, it causes a lot of GDI/whatever repainting.
								progress.SetProgress((int)(((float)m_finishedAmount / (float)totalAmount) * 100f), "Performing diff...");
								timeDelay = time + 0.1f;
							}
						}
					}
				}
			}

			void SortEdits(Span<ST> span)
			{
				timing.Enter("sort");
				span.Sort(m_comparison);
				timing.Exit();
			}

			// Tasks add results in completion order, so the output is sorted by position with
			// CompareEdit before being returned, including after a cancel.
			SortEdits(tempOutput.Span);
			return tempOutput;
		}

		readonly Comparison<ST> m_comparison;
		/// <summary>
		/// Orders edits by LeftIndex, then RightIndex, then puts a Locked edit ahead of the other.
		/// Zero-length edits can share both positions with a neighbour, and that is when the last
		/// rule decides.
		/// </summary>
		private static int CompareEdit(ST one, ST two)
		{
			// Especially during threading, we want the list to be ordered from start to bottom.
			if (one.LeftIndex < two.LeftIndex) return -1;
			else if (one.LeftIndex > two.LeftIndex) return 1;

			// If the left indices are the same, this can only mean that one of them is a blank edit.
			if (one.RightIndex < two.RightIndex) return -1;
			else if (one.RightIndex > two.RightIndex) return 1;

			// Determine order for exact same (but zero length) edits at same position.
			// Locked edits go first.
			if (one.DiffType == SequenceEditType.Locked) return two.DiffType == SequenceEditType.Locked ? 0 : -1;
			if (two.DiffType == SequenceEditType.Locked) return 1;
			return 0;
		}

		/// <summary>
		/// Get more precise indices for the given edit and process it.
		/// </summary>
		private int Process(IDiffProgress progress, FastList<ST> result, ST edit, int editIndex)
		{
			// we need this because we're iterating over a single list in two different spots, storing in our local.
			FastList<ST> toAddTo;
			// Borrows a pooled list from this thread's part of the pool.
			// InternalProcess fills it with the pieces of the edit, the pieces are inserted at
			// editIndex where Perform removed the original, and the list goes back to the pool.
			// The result is the number of items the pieces settled, which Perform subtracts from
			// its pending count.
			lock (m_listPool) toAddTo = m_listPool.Acquire();
			toAddTo.Clear();
			InternalProcess(progress, edit, out int unprocessedLinesRemoved, toAddTo);
			// On cancel nothing is inserted and zero is reported.
			if (progress != null && progress.IsCancelled) return 0;
			result.InsertRange(editIndex, toAddTo.ReadOnlySpan);
			lock (m_listPool) m_listPool.Release(toAddTo);
			return unprocessedLinesRemoved;
		}

		void ConcurrentInternalParallelProcess(IDiffProgress progress, int jobId, ST edit, Stack<ST> processing, FastList<ST> finished)
		{
			// The task is started and not awaited; the coordinating loop learns that it ended only
			// through the slot release.
			_ = Task.Run(() =>
			{
				FastList<ST> writeToPool = null;
				try
				{
					lock (m_listPool)
						writeToPool = m_listPool.Acquire();
					writeToPool.Clear();

					// Perform the LCS find.
					InternalProcess(progress, edit, out int unprocessedLinesRemoved, writeToPool);
					if (progress != null && progress.IsCancelled) return;

					foreach (var result in writeToPool)
					{
						// Pieces still needing work go back on the shared stack for any task to
						// pick up. Settled pieces are added to the output and counted for progress
						// under the output list's lock.
						if (result.DiffType == SequenceEditType.Processing)
						{
							lock (processing) processing.Push(result);
						}
						else
						{
							lock (finished)
							{
								var finishedEdit = result;
								finished.Add(ref finishedEdit);
								m_finishedAmount = m_finishedAmount + result.LeftLength + result.RightLength;
							}
						}
					}
				}
				finally
				{
					// The finally block returns the list and frees the slot even on cancel or
					// exception, which the coordinating loop's exit test depends on.
					if (writeToPool != null)
					{
						lock (m_listPool)
							m_listPool.Release(writeToPool);
					}
					m_threadingManager.Release(jobId);
				}
			});
		}

		/// <summary>
		/// Do the actual processing (also runs the LCS).
		/// </summary>
		/// <param name="edit"> The edit we're going to process. </param>
		/// <param name="unprocessedLinesRemoved"> How many lines we removed (how many lines from the original file are no longer pending in any edit). </param>
		/// <returns>The list of edits, with the given edit processed into the better smaller set (too small edits are removed).</returns>
		private FastList<ST> InternalProcess(IDiffProgress progress, ST edit, out int unprocessedLinesRemoved, FastList<ST> result)
		{
			unprocessedLinesRemoved = 0;

			// We only need to process if there's actual length in the edit (which there can be after we've processed PRIOR edits!).
			int lcsLeftIndex;
			int lcsRightIndex;
			// Do the LCS work if need be.
			int equalCount;
			// A match is found one of three ways. Edits with both sides within
			// MaxLineByLineChangeComparisons use FindSingleLineLCS, which finds at most a one-item
			// match, and larger edits use FindLCS. An edit with an empty side skips the search and
			// gets equalCount 0.
			if (edit.LeftLength > 0 && edit.RightLength > 0)
			{
				// A single pair matches when its score reaches the threshold. Below it, equalCount
				// 0 sends the edit to the all-different branch.
				if (edit.LeftLength == 1 && edit.RightLength == 1)
				{
					// Edge condition - single line vs. single line we just do the LCS on, rather than using line-by-line comparisons.
					if (IsLeftRightSimilar(edit.LeftIndex, edit.RightIndex) >= m_lcsEqualityThreshold)
					{
						lcsLeftIndex = edit.LeftIndex;
						lcsRightIndex = edit.RightIndex;
						equalCount = 1;
					}
					else
					{
						lcsLeftIndex = edit.LeftIndex;
						lcsRightIndex = edit.RightIndex;
						equalCount = 0;
					}
				}
				else if (edit.LeftLength <= m_rules.MaxLineByLineChangeComparisons && edit.RightLength <= m_rules.MaxLineByLineChangeComparisons)
				{
					// Do 1:1 line comparison (which is very quick).
					equalCount = FindSingleLineLCS(progress, m_left.Length - 1, m_right.Length - 1, edit.LeftIndex, edit.LeftLength, edit.RightIndex, edit.RightLength, out lcsLeftIndex, out lcsRightIndex);
				}
				else
				{
					// Do LCS search.
					equalCount = FindLCS(progress, m_left.Length - 1, m_right.Length - 1, edit.LeftIndex, edit.LeftLength, edit.RightIndex, edit.RightLength, out lcsLeftIndex, out lcsRightIndex);
				}
			}
			else
			{
				lcsLeftIndex = edit.LeftIndex;
				lcsRightIndex = edit.RightIndex;
				equalCount = 0;
			}
			// Returns null on cancel; both callers test the progress flag afterwards, not the
			// returned list.
			if (progress != null && progress.IsCancelled) return null;

			// With no match, the whole edit becomes an OnlyInLeft followed by an OnlyInRight, each
			// added only if its side has items, and all of the edit's items count as settled.
			if (equalCount == 0)
			{
				// We've found absolutely no LCS for the entire edit, so the entire edit just gets added as a single modified file.
				// Simply add the onlyinleft and onlyinright edits of the full working sets, and don't bother actually LCS'ing them.
				if (edit.LeftLength > 0)
				{
					var onlyInLeft = new ST();
					onlyInLeft.DiffType = SequenceEditType.OnlyInLeft;
					onlyInLeft.LeftIndex = edit.LeftIndex;
					onlyInLeft.LeftLength = edit.LeftLength;
					onlyInLeft.RightIndex = edit.RightIndex;
					onlyInLeft.RightLength = 0;
					result.Add(ref onlyInLeft);
				}
				if (edit.RightLength > 0)
				{
					var onlyInRight = new ST();
					onlyInRight.DiffType = SequenceEditType.OnlyInRight;
					// The right-only edit follows the left-only one, so its empty left side starts
					// at the end of the left block.
					onlyInRight.LeftIndex = edit.LeftIndex + edit.LeftLength;
					onlyInRight.LeftLength = 0;
					onlyInRight.RightIndex = edit.RightIndex;
					onlyInRight.RightLength = edit.RightLength;
					result.Add(ref onlyInRight);
				}
				unprocessedLinesRemoved = edit.LeftLength + edit.RightLength;
				return result;
			}

			// Otherwise, the entire segment is not different.
			if (lcsLeftIndex > edit.LeftIndex || lcsRightIndex > edit.RightIndex)
			{
				// We have unprocessed edits between us, and the LCS, so add an edit between.
				var unprocessed = new ST();
				// Items before the match form a gap. A gap with an empty side becomes a one-sided
				// edit and counts as settled; a gap with items on both sides stays Processing for
				// another pass.
				unprocessed.LeftIndex = edit.LeftIndex;
				unprocessed.LeftLength = lcsLeftIndex - edit.LeftIndex;
				unprocessed.RightIndex = edit.RightIndex;
				unprocessed.RightLength = lcsRightIndex - edit.RightIndex;
				result.Add(ref unprocessed);
				if (unprocessed.LeftLength < 1)
				{
					// Lines have been added, not changed, above this one.
					unprocessed.DiffType = SequenceEditType.OnlyInRight;
					unprocessedLinesRemoved += unprocessed.LeftLength + unprocessed.RightLength;
				}
				else if (unprocessed.RightLength < 1)
				{
					// Lines have been removed, not changed, above this one.
					unprocessed.DiffType = SequenceEditType.OnlyInLeft;
					unprocessedLinesRemoved += unprocessed.LeftLength + unprocessed.RightLength;
				}
				else
				{
					unprocessed.DiffType = SequenceEditType.Processing;
				}
			}

			// Now add the LCS instance. God I hate typing that.
			var lcs = new ST();
			lcs.DiffType = SequenceEditType.Match;
			lcs.LeftIndex = lcsLeftIndex;
			lcs.LeftLength = equalCount;
			lcs.RightIndex = lcsRightIndex;
			lcs.RightLength = equalCount;
			result.Add(ref lcs);
			// The match's items on both sides count as settled.
			unprocessedLinesRemoved += lcs.LeftLength + lcs.RightLength;

			// Now we check to see if the above/below are different, and if we need to add a scratch entry.
			int remainingLeftLength = edit.LeftIndex + edit.LeftLength - (lcsLeftIndex + equalCount);
			// For example, an edit covering left 10..19 and right 30..37, with a 3-item match at
			// left 14 and right 31, leaves a gap of 4 left and 1 right before the match and 3 left
			// and 4 right after it. Both gaps stay Processing, and 6 settled items are reported.
			int remainingRightLength = edit.RightIndex + edit.RightLength - (lcsRightIndex + equalCount);
			if (remainingLeftLength > 0 || remainingRightLength > 0)
			{
				var unprocessed = new ST();
				unprocessed.LeftIndex = lcsLeftIndex + equalCount;
				unprocessed.LeftLength = MathUtils.Max(0, remainingLeftLength);
				unprocessed.RightIndex = lcsRightIndex + equalCount;
				unprocessed.RightLength = MathUtils.Max(0, remainingRightLength);
				result.Add(ref unprocessed);
				if (unprocessed.LeftLength < 1)
				{
					// Lines have been added, not changed, below the match.
					unprocessed.DiffType = SequenceEditType.OnlyInRight;
					unprocessedLinesRemoved += unprocessed.LeftLength + unprocessed.RightLength;
				}
				else if (unprocessed.RightLength < 1)
				{
					// Lines have been removed, not changed, below the match.
					unprocessed.DiffType = SequenceEditType.OnlyInLeft;
					unprocessedLinesRemoved += unprocessed.LeftLength + unprocessed.RightLength;
				}
				else
				{
					unprocessed.DiffType = SequenceEditType.Processing;
				}
			}
			return result;
		}

		/// <summary>
		/// Weigh the tokens for LCS. By default returns length.
		/// </summary>
		/// <param name="leftIndex"></param>
		/// <param name="rightIndex"></param>
		/// <param name="length"></param>
		/// <param name="leftRelativeIndex"></param>
		/// <param name="rightRelativeIndex"></param>
		/// <param name="leftPercentIndex"></param>
		/// <param name="rightPercentIndex"></param>
		/// <returns></returns>
		public virtual float WeighTokensForLCS(int leftIndex, int rightIndex, int length, int leftRelativeIndex, int rightRelativeIndex, float leftPercentIndex, float rightPercentIndex)
		{
			// The default weight is the run length alone. Overrides also get the run start's
			// absolute position, its position within the edit, and its fraction of the whole
			// sequence, to bias the choice.
			return length;
		}

		/// <summary>
		/// Find the Longest Common (words) Subsequence using DP table.
		/// Might be able to make this a separate static method and parameterize the
		/// items, but that's for a future date.
		/// http://en.wikipedia.org/wiki/Dynamic_programming
		/// </summary>
		/// <param name="leftIndex"> The index into leftWords. </param>
		/// <param name="leftLength"> How many left words are we going to process. </param>
		/// <param name="rightIndex"> The index into rightWords. </param>
		/// <param name="rightLength"> How many right words are we going to process. </param>
		/// <param name="lcsLeftIndex"> Will be set with the left index of the best found sub-sequence of LCS, if any. </param>
		/// <param name="lcsRightIndex"> Will be set with the right index of the best found sub-sequence of LCS, if any. </param>
		/// <returns>The length of the LCS. 0 means no match, 1 is the minimum value for an actual match.</returns>
		public virtual int FindLCS(IDiffProgress progress, int leftMaxIndex, int rightMaxIndex, int leftIndex, int leftLength, int rightIndex, int rightLength, out int lcsLeftIndex, out int lcsRightIndex)
		{
			// Max indices are raised to at least 1 because they divide the start positions to give
			// the fractional positions passed to WeighTokensForLCS.
			leftMaxIndex = MathUtils.Max(leftMaxIndex, 1);
			rightMaxIndex = MathUtils.Max(rightMaxIndex, 1);
			lcsLeftIndex = 0;
			lcsRightIndex = 0;
			// With the default weight, any run found scores above -1, so the first run found is
			// always taken.
			float lastMatchAmount = -1;
			int longestMatch = 0;

			// Check for possibility to accelerate.
			if (leftLength * rightLength > m_lcsMaxComparisons)
			{
				// The longer side is cut so the product fits the cap. When that leaves it shorter
				// than the other side, both become 5000, which happens only when the shorter side
				// already exceeds 5000. For example, 1000 × 100000 searches the first 25000 right
				// items, and 10000 × 20000 searches 5000 × 5000.
				if (leftLength < rightLength)
				{
					rightLength = m_lcsMaxComparisons / leftLength;
					if (rightLength < leftLength)
					{
						leftLength = m_lcsMaxComparisonsSqrt;
						rightLength = m_lcsMaxComparisonsSqrt;
					}
				}
				else
				{
					leftLength = m_lcsMaxComparisons / rightLength;
					if (leftLength < rightLength)
					{
						leftLength = m_lcsMaxComparisonsSqrt;
						rightLength = m_lcsMaxComparisonsSqrt;
					}
				}
			}

			// We're going to just do a nieve word-by-word compare, since the led() algorithm
			// wasn't helping at all in terms of speed, and is about the same accuracy (per word).
			for (int li = 0; li < leftLength; li++)
			{
				// Stops once fewer left items remain than the best run's length; the inner loop
				// stops the same way on the right.
				if (leftLength - li < longestMatch) break; // We checked every possible sub-LCS here, and we're not longer any less.
				if (progress != null && progress.IsCancelled) return 0;
				for (int ri = 0; ri < rightLength; ri++)
				{
					// Skip if (and stop) the right file length can't possibly find a larger LCS which starts in the current position.
					if (rightLength - ri < longestMatch) break;

					// For each start pair, the run grows while consecutive pairs reach the
					// threshold and both sides stay inside the searched lengths, and their scores
					// are summed.
					int youCanTotallyTellTheseAreTheSame = 0;
					float grossSimilarityHaHaHa = 0;
					do
					{
						int curLeftIndex = leftIndex + li + youCanTotallyTellTheseAreTheSame;
						int curRightIndex = rightIndex + ri + youCanTotallyTellTheseAreTheSame;
						float leftRightSimilarity = IsLeftRightSimilar(curLeftIndex, curRightIndex);
						if (leftRightSimilarity < m_lcsEqualityThreshold) break;
						youCanTotallyTellTheseAreTheSame++;
						grossSimilarityHaHaHa += leftRightSimilarity;
					} while (li + youCanTotallyTellTheseAreTheSame < leftLength && ri + youCanTotallyTellTheseAreTheSame < rightLength);

					if (youCanTotallyTellTheseAreTheSame > 0)
					{
						// Weigh the value of the LCS we've found, favoring shorter text at the front of the file.
						float matchAmount = WeighTokensForLCS(leftIndex + li, rightIndex + ri, youCanTotallyTellTheseAreTheSame, li, ri, (float)(leftIndex + li) / (float)leftMaxIndex, (float)(rightIndex + ri) / (float)rightMaxIndex);
						// The score is the weight plus a tenth of the summed similarity, so with
						// the default weight a 3-item run scoring 1, 1 and 0.5 gets 3.25. Only a
						// strictly higher score replaces the best, so the first of equal runs is
						// kept.
						matchAmount += grossSimilarityHaHaHa * 0.1f;

						if (matchAmount > lastMatchAmount)
						{
							longestMatch = youCanTotallyTellTheseAreTheSame;
							lastMatchAmount = matchAmount;
							lcsLeftIndex = leftIndex + li;
							lcsRightIndex = rightIndex + ri;
						}
					}
				}
			}
			// The returned length is that of the best-scoring run, which under a custom weight
			// need not be the longest run.
			return longestMatch;
		}

		/// <summary>
		/// Same as FindLCS, but is just a straight Line:Line comparison.
		/// </summary>
		public virtual int FindSingleLineLCS(IDiffProgress progress, int leftMaxIndex, int rightMaxIndex, int leftIndex, int leftLength, int rightIndex, int rightLength, out int lcsLeftIndex, out int lcsRightIndex)
		{
			leftMaxIndex = MathUtils.Max(leftMaxIndex, 1);
			rightMaxIndex = MathUtils.Max(rightMaxIndex, 1);
			lcsLeftIndex = 0;
			lcsRightIndex = 0;
			// Starting the best score at the threshold means only a pair scoring strictly above it
			// can be chosen. The highest-scoring pair wins, the first one on ties, and the result
			// is 1 for a match or 0 with both indices left at 0.
			float lastEquality = m_lcsEqualityThreshold;
			int longestMatch = 0;
			for (int li = 0; li < leftLength; li++)
			{
				for (int ri = 0; ri < rightLength; ri++)
				{
					float equality = IsLeftRightSimilar(leftIndex + li, rightIndex + ri);
					if (equality > lastEquality)
					{
						lastEquality = equality;
						lcsLeftIndex = leftIndex + li;
						lcsRightIndex = rightIndex + ri;
						longestMatch = 1;
					}
				}
			}
			return longestMatch;
		}
	}
}
