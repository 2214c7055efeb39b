/*
 * Works on a comparison tab's line edits to copy whitespace from the left document onto matching
 * right lines and to classify whether the differences are whitespace only. Both methods walk
 * doc.Edits, treat only Replace edits with equal left and right lengths as line-for-line pairs,
 * read each pair's text through ComparisonDocument.GetOffsetFromLines and compare it with
 * WhitespaceReduce.EqualsDisregardingWhitespaceLengthChanges.
 */
using DiffCore;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Folding;
using Lidgren.Core;
using System;
using System.Windows;
using System.Windows.Input;
using static Diffinity.MainWindow;

namespace Diffinity
{
	public static class WhitespaceUtils
	{
		public enum EditsContentResult { Match, WhitespaceChangesOnly, ChangesOrNotDiffed}

		/// <summary>
		/// Replaces each right line that equals its left partner apart from whitespace length with
		/// the left text. All replacements run between BeginUpdate and EndUpdate, so AvalonEdit
		/// groups them into one undo step. The finally block restores the cursor and ends the
		/// update even if an edit throws, and the Reload afterwards recomputes the comparison from
		/// the changed text.
		/// </summary>
		public static void CopyWhitespaceLeftToRight(DiffTabControl diffTab)
		{
			var doc = diffTab.Doc;
			var edits = doc.Edits;

			var leftDoc = diffTab.LeftTextEditor.Document;
			var rightDoc = diffTab.RightTextEditor.Document;

			try
			{
				Mouse.OverrideCursor = Cursors.Wait;
				rightDoc.BeginUpdate();
				foreach (LineEdit edit in edits)
				{
					// Equal lengths let line i of the left block pair with line i of the right
					// block.
					if (edit.DiffType == SequenceEditType.Changed && edit.LeftLength == edit.RightLength) // One-to-one line replacements only.
					{
						for (int i = 0; i < edit.LeftLength; i++)
						{
							// Any exception on a line skips only that line, and the loop continues
							// with the next one.
							try
							{
								ComparisonDocument.GetOffsetFromLines(leftDoc, edit.LeftIndex + i, 1, out int leftStart, out int leftLength);
								string leftString = leftDoc.GetText(leftStart, leftLength);

								ComparisonDocument.GetOffsetFromLines(rightDoc, edit.RightIndex + i, 1, out int rightStart, out int rightLength);
								string rightString = rightDoc.GetText(rightStart, rightLength);

								if (WhitespaceReduce.EqualsDisregardingWhitespaceLengthChanges(leftString, rightString))
								{
									// Lines are equal, but whitespace changes - replace with white space version
									rightDoc.Replace(rightStart, rightLength, leftString);
								}

							} catch { }


						}
					}
				}
			}
			finally
			{
				Mouse.OverrideCursor = null;
				rightDoc.EndUpdate();
			}
			doc.Reload(true, false, false);
		}

		/// <summary>
		/// Answers whether this whitespace-reduced document actually only contains whitespace changes, or has actual text changes
		/// </summary>
		public static EditsContentResult EditsOnlyContainWhitespaceChanges(DiffTabControl diffTab)
		{
			// No edits at all gives ChangesOrNotDiffed. Any insert, delete, uneven replace or
			// non-matching line pair also returns it at once. Only whitespace differences give
			// WhitespaceChangesOnly, and all-Equal edits give Match unless the setting below finds
			// the texts differ. For example, a Replace of 2 lines that differ only in indentation
			// gives WhitespaceChangesOnly.
			App app = App.Current as App;
			var doc = diffTab.Doc;
			if (doc.Edits.Count == 0)
				return EditsContentResult.ChangesOrNotDiffed;

			var leftDoc = diffTab.LeftTextEditor.Document;
			var rightDoc = diffTab.RightTextEditor.Document;

			bool isMatch = true;
			foreach (var edit in doc.Edits)
			{
				// isMatch stays true only when every edit is Equal.
				if (edit.DiffType != SequenceEditType.Match)
					isMatch = false;

				if (edit.DiffType != SequenceEditType.Match && edit.DiffType != SequenceEditType.Changed)
					return EditsContentResult.ChangesOrNotDiffed;

				if (edit.LeftLength != edit.RightLength) // One-to-one line replacements only.
					return EditsContentResult.ChangesOrNotDiffed;

				if (edit.DiffType == SequenceEditType.Changed)
				{
					for (int i = 0; i < edit.LeftLength; i++)
					{
						try
						{
							ComparisonDocument.GetOffsetFromLines(leftDoc, edit.LeftIndex + i, 1, out int leftStart, out int leftLength);
							string leftString = leftDoc.GetText(leftStart, leftLength);

							ComparisonDocument.GetOffsetFromLines(rightDoc, edit.RightIndex + i, 1, out int rightStart, out int rightLength);
							string rightString = rightDoc.GetText(rightStart, rightLength);

							if (!WhitespaceReduce.EqualsDisregardingWhitespaceLengthChanges(leftString, rightString))
								return EditsContentResult.ChangesOrNotDiffed;
						}
						// A pair that cannot be read is not known to differ only in whitespace.
						catch { return EditsContentResult.ChangesOrNotDiffed; }
					}
				}
			}

			// If whitespace length differences don't apply, then an edit that's equal but with differing whitespace isn't a match.
			if (isMatch && app.Settings.IgnoreWhitespaceLengthChanges)
				isMatch = leftDoc.Text == rightDoc.Text;

			// Reached only when every Replace pair matched apart from whitespace, so any remaining
			// difference is whitespace only.
			if (!isMatch)
				return EditsContentResult.WhitespaceChangesOnly;

			return EditsContentResult.Match;
		}

	}
}
