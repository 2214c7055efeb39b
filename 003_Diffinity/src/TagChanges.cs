/*
 * Wraps the changed line blocks in one pane with a start line and an end line. Perform chooses the
 * target pane from the options and collects each edit's line range on that pane. It merges ranges
 * that touch or are separated by one blank line. It then inserts the tags from the last range to
 * the first inside one document update, so the earlier line indexes stay valid. Further options
 * trim blank lines at the block edges, copy the first line's indentation, and skip blocks that are
 * already wrapped in the same tags.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit;
using DiffCore;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using Lidgren.Core;

namespace Diffinity
{
	static class TagChanges
	{
		/// <summary>
		/// Half-open line range: Start is the first line and End is one past the last line.
		/// </summary>
		struct Tag
		{
			public int Start;
			public int End;
		}

		/// <summary>
		/// Adds tags around the diff in the target document
		/// </summary>
		internal static void Perform(ComparisonDocument doc, string prefix, string postfix, TagChangesOptions options = TagChangesOptions.RemoveAdditionTags | TagChangesOptions.ShrinkEmptyLines)
		{
			// Without this flag, edits that exist only in the other pane (Delete on the right,
			// Insert on the left) are skipped.
			bool tagRemovals = (options & TagChangesOptions.RemoveAdditionTags) == TagChangesOptions.RemoveAdditionTags;

			bool isRight = true;
			if ((options & TagChangesOptions.ApplyToLeft) == TagChangesOptions.ApplyToLeft)
				isRight = false;
			var targetText = isRight ? doc.Right : doc.Left;

			var delimiter = LinesOperations.GetLineDelimiterForEditor(targetText.GetAvalonDocument());
			var tags = new FastList<Tag>(16);
			foreach(var edit in doc.Edits)
			{
				if (edit.DiffType == SequenceEditType.Match)
				{
					continue;
				}

				if (!tagRemovals)
				{
					if ((isRight && edit.DiffType == SequenceEditType.OnlyInLeft) || (!isRight && edit.DiffType == SequenceEditType.OnlyInRight))
					{
						continue;
					}
				}

				ref var tag = ref tags.AddUninitialized();

				if (isRight)
				{
					tag.Start = edit.RightIndex;
					tag.End = edit.RightIndex + edit.RightLength;
				}
				else
				{
					tag.Start = edit.LeftIndex;
					tag.End = edit.LeftIndex + edit.LeftLength;
				}
			}

			// Merge two nearby tags
			for (int i = tags.Count - 1; i > 0; i--)
			{
				// Walking backwards lets RemoveAt drop the later range without disturbing the
				// pairs still to visit, for example [3,5) and [5,8) become [3,8).
				ref var tag1 = ref tags.Span[i - 1];
				ref var tag2 = ref tags.Span[i];

				if (tag2.Start - tag1.End <= 0)
				{
					tag1.End = tag2.End;
					tags.RemoveAt(i);
				}
				else if(tag2.Start - tag1.End <= 1 && string.IsNullOrWhiteSpace(targetText.GetText(tag1.End, tag1.End)))
				{
					// If second tag is one line below and the line between is empty, merge them
					tag1.End = tag2.End;
					tags.RemoveAt(i);	
				}
			}

			// The delimiter puts each tag on its own line.
			prefix = prefix + delimiter;
			postfix = postfix + delimiter;
			targetText.GetAvalonDocument().BeginUpdate();

			for(int i = tags.Count - 1; i >= 0; i--)
			{
				ref var tag = ref tags.Span[i];

				if ((options & TagChangesOptions.ShrinkEmptyLines) != 0)
				{
					while (tag.Start < targetText.LinesCount && String.IsNullOrWhiteSpace(targetText.GetText(tag.Start, tag.Start)))
						tag.Start++;

					while (tag.End > 0 && String.IsNullOrWhiteSpace(targetText.GetText(tag.End - 1, tag.End - 1)))
						tag.End--;
				}

				// Fix edge cases
				if (tag.End < tag.Start)
					tag.Start = tag.End;

				// Get indentation to match
				string indentation = null;
				if((options & TagChangesOptions.MatchIndentation) == TagChangesOptions.MatchIndentation
					&& tag.Start < targetText.LinesCount)
				{
					indentation = GetIndentation(targetText.GetText(tag.Start, tag.Start));
				}
				string localPrefix = prefix;
				string localPostFix = postfix;
				if(indentation != null)
				{
					localPrefix = indentation + localPrefix;
					localPostFix = indentation + localPostFix;
				}

				// If the first and last lines of the range already equal the trimmed tags, the
				// block counts as already wrapped and is left alone, so running again does not
				// double the tags.
				var textPrefix = tag.Start >= targetText.LinesCount ? "" : targetText.GetText(tag.Start, tag.Start);
				var textPostfix = tag.End < 1 || tag.End - 1 >= targetText.LinesCount ? "" : targetText.GetText(tag.End - 1, tag.End - 1);
				ReadOnlySpan<char> linePre = textPrefix.AsSpan().Trim();
				ReadOnlySpan<char> linePost = textPostfix.AsSpan().Trim();
				ReadOnlySpan<char> tagPre = localPrefix.AsSpan().Trim();
				ReadOnlySpan<char> tagPost = localPostFix.AsSpan().Trim();
				if (!linePre.Equals(tagPre, StringComparison.Ordinal) ||
					!linePost.Equals(tagPost, StringComparison.Ordinal))
				{
					// A range at the end of the text needs a leading line break so that the tag
					// starts on a new line.
					if (tag.Start == targetText.LinesCount)
						localPrefix = delimiter + localPrefix;

					bool isEmpty = tag.Start == tag.End;

					// At the last line, the postfix is placed on its own line, and its trailing
					// delimiter is dropped so that no empty line is added at the end of the
					// document.
					if (tag.End == targetText.LinesCount)
					{
						if (!isEmpty)
							localPostFix = delimiter + localPostFix;

						if (localPostFix.EndsWith(delimiter))
							localPostFix = localPostFix.Substring(0, localPostFix.Length - delimiter.Length);
					}

					if (isEmpty)
						targetText.InsertText(tag.Start, localPrefix + localPostFix);
					else
					{
						// The postfix goes in first so that inserting at End does not move the
						// Start line.
						targetText.InsertText(tag.End, localPostFix);
						targetText.InsertText(tag.Start, localPrefix);
					}
				}
			}

			targetText.GetAvalonDocument().EndUpdate();
		}

		/// <summary>
		/// Returns the leading whitespace run of the line, or null when the line is null or has
		/// none; for example "\t  x" gives "\t  ".
		/// </summary>
		static string GetIndentation(string line)
		{
			if (line == null)
				return null;

			int count = 0;
			for (int i = 0; i < line.Length; i++)
			{
				if (Char.IsWhiteSpace(line[i]))
					count++;
				else
					break;
			}

			if (count < 1)
				return null;

			return line.Substring(0, count);
		}
	}

}
