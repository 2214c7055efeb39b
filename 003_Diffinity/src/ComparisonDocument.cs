/*
 * Holds the diff state for one comparison tab: the two ComparisonText sides, the ordered list of
 * line edits that maps line ranges of one side to the other, the current run of selected edits,
 * and the locked blocks. Reload checks for binary or byte-identical files, pulls lines from the
 * two AvalonEdit documents and hands them to PerformDiff, which surrounds locked blocks with
 * unknown gaps, runs LinesDiffer and then computes character edits for changed lines. Copy
 * operations rewrite the target editor's text, shift the indices of later edits, resize each
 * side's per-line info and call Rediff only around the touched edits. Edits must stay ordered and
 * contiguous on both sides, because line lookups, interpolation, rediff and export all index them
 * by line ranges. Every change ends by refreshing the owner's editors, thumbnail and header.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using DiffCore;
using Lidgren.Core;

namespace Diffinity;

/// <summary>
/// One instance per comparison tab; every method reaches the editors, thumbnail and status through
/// the owner passed in.
/// </summary>
public sealed class ComparisonDocument
{
	/// <summary>
	/// A do-nothing action that PerformDiff queues on a dispatcher at Render priority; Invoke
	/// blocks until that queued work runs, so the progress window gets drawn before the long
	/// colorizing call starts.
	/// </summary>
	static readonly Action EmptyDelegate = delegate { };
	/// <summary>
	/// A style element that gives the body a Courier, monospace font, kept as a public static
	/// string.
	/// </summary>
	public static string UniDiffCss = @"
<style>
body {
	font-family: Courier, monospace;
}
</style>
";
	/// <summary>
	/// Both sides share the same owner, and Edits starts empty, so edit lookups return null and
	/// line mapping falls back to line counts until a diff runs.
	/// </summary>
	public ComparisonDocument(DiffTabControl owner)
	{
		m_owner = owner;
		Left = new ComparisonText(isLeft: true, owner);
		Right = new ComparisonText(isLeft: false, owner);
		Edits = new Lidgren.Core.FastList<LineEdit>(0);
		CurrentDiffRules = new DiffRules();
		// Default feature set; Reload passes these rules to the settings' UpdateDiffRules before
		// every diff, and PerformDiff reads UsePercentageDistancePenalty from it.
		CurrentDiffRules.Features = DifferFeatures.UsePercentageDistancePenalty | DifferFeatures.UseNodeSliding | DifferFeatures.FixLineSplitters | DifferFeatures.CreateChanged | DifferFeatures.RemoveStupidBlankLines | DifferFeatures.RemoveEmptyEdits | DifferFeatures.PostCreateChangedEdits;
		LockedBlocks = new();
	}

	// Field
    readonly DiffTabControl m_owner;

    /// <summary>
    /// The same instance is reused by every diff and rediff; PerformDiff copies it into a separate
    /// object for in-line diffs so that changing Features there does not alter this one.
    /// </summary>
    public readonly DiffRules CurrentDiffRules;

    /// <summary>
    /// Shared by every LinesDiffer built in PerformDiff and Rediff, so it lives as long as the
    /// document.
    /// </summary>
    readonly LineSimilarityCache m_similarityCache = new();

    /// <summary>
    /// Bit flags; CopySelectedEdits and Reload each set their own bit for the duration and clear it
    /// in a finally block, so the bit is cleared even when the work throws.
    /// </summary>
    public OperationInProgress InProgress;

    /// <summary>
    /// Start of the selected run in Edits; together with the count it describes a contiguous slice,
    /// and a count of 0 means nothing is selected.
    /// </summary>
    int m_selectedEditsIndex;

    /// <summary>
    /// Changed through SetSelectedEdits, except in CopySelectedEdits, which zeroes it directly once
    /// the old edit indices stop being valid.
    /// </summary>
    int m_selectedEditsCount;

    /// <summary>
    /// Wall time of the last PerformDiff call, converted from Stopwatch ticks at its end.
    /// </summary>
    public double LastDiffSeconds;

	// Property

	// The two texts being diffed
	internal ComparisonText Left { get; private set; }
	/// <summary>
	/// SwapLeftRight exchanges the two instances, so an object can move from one property to the
	/// other even though the setters are private.
	/// </summary>
	internal ComparisonText Right { get; private set; }

	// The individual edits found in the diff process
	internal Lidgren.Core.FastList<LineEdit> Edits { get; private set; }

	/// <summary>
	/// Obtain the length of the longest line
	/// </summary>
	public int MaxColumns { get => Math.Max(val1: Left.MaxColumns, val2: Right.MaxColumns); }

	/// <summary>
	/// True when left or right text has changed since last rediff
	/// </summary>
	public bool TextNeedsRediff { get; set; }

	/// <summary>
	/// Index of first selected edit.
	/// </summary>
	public int SelectedEditsIndex => m_selectedEditsIndex;

	/// <summary>
	/// Number of selected edits.
	/// </summary>
	public int SelectedEditsCount => m_selectedEditsCount;

	/// <summary>
	/// True if diff has previously completed successfully.
	/// </summary>
	public bool DiffCompletedSuccessfully { get; private set; }

	/// <summary>
	/// True if the next call to `Text.Update` should not be delayed.
	/// </summary>
	public bool ForceRediffTriggeredByAvalonEdit { get; set; }

	/// <summary>
	/// Blocks of text that should not be compared against each other.
	/// </summary>
	public List<LockedBlock> LockedBlocks { get; private set; }

	// Method
	/// <summary>
	/// Obtain the text of all lines that the selected edits spans, in text offsets.
	/// Greatest available line is not included if `SelectionLength` is 0.
	/// </summary>
	public void GetSelectedLinesOffsets(bool left, ICSharpCode.AvalonEdit.Document.TextDocument txtDoc, out int segOff, out int segLen)
	{
		// Line numbers from the edits are zero-based while AvalonEdit counts lines from 1, hence
		// the +1 below.
		GetSelectedLinesRange(left, out int linesStart, out int linesCount);
		segOff = txtDoc.GetOffset(linesStart + 1, 0);
		// A side with no lines in the selection gives a zero-length segment at the start of that
		// line, which still marks where text would go.
		if (linesCount == 0)
		{
			segLen = 0;
			return;
		}
		ICSharpCode.AvalonEdit.Document.DocumentLine line = txtDoc.GetLineByNumber(linesStart + linesCount);
		// Including the delimiter keeps the line breaks in the segment; the final line of a
		// document has a DelimiterLength of 0, so nothing is added past its end.
		int segEnd = line.EndOffset + line.DelimiterLength;
		segLen = segEnd - segOff;
	}

    /// <summary>
    /// Obtain the lowest line number and highest (exclusive) in either comparison text that selected edits spans.
    /// </summary>
    public void GetSelectedLinesRange(bool left, out int firstLine, out int count)
	{
		// Takes the smallest start and the largest end over all selected edits on one side;
		// callers expect at least one selected edit. For selected left ranges 10+2, 12+0 and 12+3
		// the result is firstLine 10 and count 5.
		int lowest = int.MaxValue;
		int highest = int.MinValue;
		for (int i = 0; i < m_selectedEditsCount; i++)
		{
			LineEdit edit = Edits[m_selectedEditsIndex + i];
			if (left)
			{
				if (lowest > edit.LeftIndex)
				{
					lowest = edit.LeftIndex;
				}
				if (highest < edit.LeftIndex + edit.LeftLength)
				{
					highest = edit.LeftIndex + edit.LeftLength;
				}

			}
			else
			{
				if (lowest > edit.RightIndex)
				{
					lowest = edit.RightIndex;
				}
				if (highest < edit.RightIndex + edit.RightLength)
				{
					highest = edit.RightIndex + edit.RightLength;
				}
			}
		}
		firstLine = lowest;
		// Count is the exclusive end minus the start, so it is 0 when every selected edit has zero
		// length on this side, such as lines that exist only on the other side.
		count = highest - lowest;
	}

	/// <summary>
	/// Same offset and length rule as GetSelectedLinesOffsets, but for an explicit zero-based line
	/// range, so it can be applied to either document.
	/// </summary>
	public static void GetOffsetFromLines(ICSharpCode.AvalonEdit.Document.TextDocument doc, int firstLine, int linesCount, out int segOff, out int segLen)
	{
		segOff = doc.GetOffset(firstLine + 1, 0);
		if (linesCount == 0)
		{
			segLen = 0;
			return;
		}
		ICSharpCode.AvalonEdit.Document.DocumentLine line = doc.GetLineByNumber(firstLine + linesCount);
		int segEnd = line.EndOffset + line.DelimiterLength;
		segLen = segEnd - segOff;
	}

	/// <summary>
	/// Returns the real line ending of a zero-based line so inserted text matches the document's
	/// own endings. Line -1 (one-based 0), the last line (which has no delimiter, hence the &lt;
	/// LineCount test) and lines without a delimiter all fall back to Environment.NewLine.
	/// </summary>
	static string GetLineDelimiterForLine(ICSharpCode.AvalonEdit.Document.TextDocument doc, int zeroBasedLineNumber)
	{
		int lineNumber = zeroBasedLineNumber + 1;
		if (lineNumber > 0 && lineNumber < doc.LineCount)
		{
			ICSharpCode.AvalonEdit.Document.DocumentLine line = doc.GetLineByNumber(lineNumber);
			if (line.DelimiterLength > 0)
			{
				return doc.GetText(line.EndOffset, line.DelimiterLength);
			}
		}
		return Environment.NewLine;
	}

	/// <summary>
	/// Overwrites the target side's lines spanned by the selected edits with the source side's
	/// lines, then fixes edit geometry and line info and rediffs only around the selection instead
	/// of the whole text.
	/// </summary>
	public void CopySelectedEdits(bool leftToRight)
	{
		// Nothing selected, so there is no range to copy.
		if (m_selectedEditsCount <= 0)
		{
			return;
		}

		// Declared outside the try block because the caret is moved to this line after the finally
		// block has run.
		int otherLinesStart = 0;
		try
		{
			// The wait cursor and the CopyEdits bit are both undone in the finally block below.
			System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
			InProgress |= OperationInProgress.CopyEdits;
			// The source and target documents are chosen by direction.
			ICSharpCode.AvalonEdit.Document.TextDocument sourceDoc = leftToRight ? m_owner.LeftTextEditor.Document : m_owner.RightTextEditor.Document;
			ICSharpCode.AvalonEdit.Document.TextDocument targetDoc = leftToRight ? m_owner.RightTextEditor.Document : m_owner.LeftTextEditor.Document;
			// Passing leftToRight as the side flag reads the source side's range: the left one
			// when copying to the right.
			GetSelectedLinesRange(leftToRight, out int thisLinesStart, out int thisLinesCount);
			string thisLines = "";
			// An empty source range, such as copying over a block that exists only on the target
			// side, leaves thisLines empty so the target lines are just deleted.
			if (thisLinesCount > 0)
			{
				GetOffsetFromLines(sourceDoc, thisLinesStart, thisLinesCount, out int thisSegOff, out int thisSegLen);
				thisLines = sourceDoc.GetText(thisSegOff, thisSegLen);
			}

			// The target range uses the other side's extent of the same selected edits.
			GetSelectedLinesRange(!leftToRight, out otherLinesStart, out int otherLinesCount);
			// Replace in place unless the target range is empty and sits at LineCount, past the
			// last line; there is no line start there to replace at, so the else branch appends
			// instead.
			if (otherLinesCount > 0 || otherLinesStart + otherLinesCount < targetDoc.LineCount)
			{
				GetOffsetFromLines(targetDoc, otherLinesStart, otherLinesCount, out int otherSegOff, out int otherSegLen);
				if (otherLinesStart + otherLinesCount >= targetDoc.LineCount && thisLinesCount == 0)
				{
					int delLen = GetLineDelimiterForLine(targetDoc, otherLinesStart - 1).Length;
					otherSegOff -= delLen;
					otherSegLen += delLen;
				}
				targetDoc.Replace(otherSegOff, otherSegLen, thisLines);
			}
			else // Target line number == doc.LineCount
			{
				// Appending after the last line: the delimiter is taken from the line just before
				// the target position and placed in front of the copied text, because the current
				// last line ends without one.
				string lineDelim = GetLineDelimiterForLine(targetDoc, otherLinesStart - 1);
				// A one-line range over the final line makes appendOffStart + appendOffLen the end
				// of the document.
				GetOffsetFromLines(targetDoc, targetDoc.LineCount - 1, 1, out int appendOffStart, out int appendOffLen);
				targetDoc.Insert(appendOffStart + appendOffLen, lineDelim + thisLines);
			}

			// The line-count delta of each side; only the target changes, by source lines minus
			// target lines. Copying 3 left lines over 1 right line gives leftChange 0 and
			// rightChange 2.
			int leftChange = leftToRight ? 0 : thisLinesCount - otherLinesCount;
			int rightChange = !leftToRight ? 0 : thisLinesCount - otherLinesCount;
			if (leftChange != 0 || rightChange != 0)
			{
				// The delta is spread over the selected edits in order: each takes as much as it
				// can without going below zero and passes the rest on. A delta of -3 over lengths
				// 1 and 2 makes both 0; a delta of +2 makes the first edit's length 1 become 3 and
				// leaves the rest unchanged.
				int afterLastIx = m_selectedEditsIndex + m_selectedEditsCount;
				int leftAdjust = leftChange;
				int rightAdjust = rightChange;
				for (int i = m_selectedEditsIndex; i < afterLastIx; i++)
				{
					int oldLeftLength = Edits[i].LeftLength;
					int oldRightLength = Edits[i].RightLength;
					int newLeftLength = Math.Max(0, leftAdjust + Edits[i].LeftLength);
					int newRightLength = Math.Max(0, rightAdjust + Edits[i].RightLength);

					Edits[i].LeftLength = newLeftLength;
					Edits[i].RightLength = newRightLength;
					leftAdjust += oldLeftLength - newLeftLength;
					rightAdjust += oldRightLength - newRightLength;
				}

				// Each selected edit is restarted at the end of the one before it so the run stays
				// contiguous after the resize; the loop starts at 1 or higher because edit 0 has
				// no predecessor.
				for (int i = Math.Max(1, m_selectedEditsIndex); i < m_selectedEditsIndex + m_selectedEditsCount; i++)
				{
					int newLeftIndex = Edits[i - 1].LeftIndex + Edits[i - 1].LeftLength;
					int newRightIndex = Edits[i - 1].RightIndex + Edits[i - 1].RightLength;
					Edits[i].LeftIndex = newLeftIndex;
					Edits[i].RightIndex = newRightIndex;
				}
				for (int i = m_selectedEditsIndex + m_selectedEditsCount; i < Edits.Count; i++)
				{
					Edits[i].LeftIndex = Math.Max(0, Edits[i].LeftIndex + leftChange);
					Edits[i].RightIndex = Math.Max(0, Edits[i].RightIndex + rightChange);
				}
			}

			// Update line info
			UpdateLinesInfoSize(Left, leftToRight ? thisLinesStart : otherLinesStart, leftChange);
			// The per-line info of each side grows or shrinks at the start of its range by that
			// side's delta; the source side's delta is 0, so it is left unchanged.
			UpdateLinesInfoSize(Right, leftToRight ? otherLinesStart : thisLinesStart, rightChange);
			// Rediffs from the edit before the selection through the edit after it, so the copied
			// lines can merge with their neighbours; Rediff clamps both indices to the list
			// bounds.
			Rediff(m_selectedEditsIndex - 1, m_selectedEditsIndex + m_selectedEditsCount);
			// The old edit indices no longer hold after Rediff has replaced that part of the list;
			// ClearSelectedEdits below also resets the index and refreshes the selection visuals.
			m_selectedEditsCount = 0;
			m_owner.UpdateHighlights();
			(App.Current as App).Win.UpdateDirtyVisuals();
			m_owner.Thumbnail.Update(false);
		}
		finally
		{
			// Runs even if the copy throws, so the flag and the wait cursor never stay set.
			InProgress &= ~OperationInProgress.CopyEdits;
			System.Windows.Input.Mouse.OverrideCursor = null;
		}

		// The caret goes to the first changed line of the target editor (one-based, hence +1),
		// which then gets focus.
		if (leftToRight)
		{
			m_owner.RightTextEditor.TextArea.Caret.Line = otherLinesStart + 1;
			m_owner.RightTextEditor.TextArea.Focus();
		}
		else
		{
			m_owner.LeftTextEditor.TextArea.Caret.Line = otherLinesStart + 1;
			m_owner.LeftTextEditor.TextArea.Focus();
		}

		ClearSelectedEdits();
		m_owner.UpdateHeaderText(true, false);
		m_owner.LeftTextEditor.TextArea.TextView.Redraw();
		m_owner.RightTextEditor.TextArea.TextView.Redraw();
	}

	/// <summary>
	/// A positive change inserts that many empty line-info entries at the line, tagged with the
	/// edit index found for that line; a negative change removes -change entries at the same
	/// position, each removal pulling the next entry up. A change of 0 does nothing.
	/// </summary>
	static void UpdateLinesInfoSize(ComparisonText text, int zeroBasedLineNumber, int change)
	{
		int currentLines = text.LinesCount;
		if (change > 0)
		{
			int editIndex = text.GetEditIndex(zeroBasedLineNumber);

			// Add lines
			for (int i = 0; i < change; i++)
			{
				text.InsertLinesInfo(zeroBasedLineNumber, editIndex, null);
			}
		}
		else if (change < 0)
		{
			// Remove lines
			for (int i = 0; i < -change; i++)
			{
				text.RemoveLinesInfo(zeroBasedLineNumber);
			}
		}
	}

	/// <summary>
	/// Turns an edit whose lines exist on one side only into a match by copying its lines to the
	/// other side. For a left-only edit of 4 lines copied left to right, every later edit's
	/// RightIndex grows by 4, four info entries are inserted at edit.RightIndex, and the edit
	/// becomes a 4/4 match.
	/// </summary>
	void PerformCopyOnlyAdd(bool leftToRight, int editIndex)
	{
		LineEdit edit = Edits[editIndex];
		// The number of lines comes from the source side, the only side that has lines in this
		// edit.
		int numLines = leftToRight ? edit.LeftLength : edit.RightLength;

		// Update all locations for edits after this one
		for (int i = editIndex + 1; i < Edits.Count; i++)
		{
			if (leftToRight)
			{
				Edits[i].RightIndex += numLines;
			}
			else
			{
				Edits[i].LeftIndex += numLines;
			}
		}

		// Update text
		for (int i = 0; i < numLines; i++)
		{
			if (leftToRight)
			{
				// Every insert goes to the same index, pushing the earlier ones down, so numLines
				// consecutive entries result.
				Right.InsertLinesInfo(edit.RightIndex, editIndex, null);
			}
			else
			{
				Left.InsertLinesInfo(edit.LeftIndex, editIndex, null);
			}
		}

		// Update the edit itself
		edit.DiffType = SequenceEditType.Match;
		edit.DisplayType = SequenceEditType.Match;
		edit.LeftLength = numLines;
		edit.RightLength = numLines;
		if (leftToRight)
		{
			// The first and last line indices passed to GetText are both inclusive, so Index +
			// Length - 1 is the edit's last line.
			string copiedText = Left.GetText(edit.LeftIndex, edit.LeftIndex + edit.LeftLength - 1);
			Right.InsertText(edit.RightIndex, copiedText);
		}
		else
		{
			string copiedText = Right.GetText(edit.RightIndex, edit.RightIndex + edit.RightLength - 1);
			Left.InsertText(edit.LeftIndex, copiedText);
		}
		return;
	}

	/// <summary>
	/// The reverse case: the edit's lines exist only on the target side, and copying means deleting
	/// them there. Later edits move up by the removed count, and the edit itself leaves the list.
	/// </summary>
	void PerformCopyOnlyRemove(bool leftToRight, int editIndex)
	{
		LineEdit edit = Edits[editIndex];
		// The count is taken from the target side, whose lines are the ones being deleted.
		int numLines = leftToRight ? edit.RightLength : edit.LeftLength;

		// Update all locations for edits after this one
		for (int i = editIndex + 1; i < Edits.Count; i++)
		{
			if (leftToRight)
			{
				Edits[i].RightIndex -= numLines;
			}
			else
			{
				Edits[i].LeftIndex -= numLines;
			}
		}

		// Update text
		for (int i = 0; i < numLines; i++)
		{
			if (leftToRight)
			{
				Right.RemoveLinesInfo(edit.RightIndex);
			}
			else
			{
				Left.RemoveLinesInfo(edit.LeftIndex);
			}
		}
		// The local edit still holds the removed edit's indices, which the text removal below
		// relies on; both sides are told which edit index was removed.
		Edits.RemoveAt(editIndex);
		Left.EditRemoved(editIndex);
		Right.EditRemoved(editIndex);
		if (leftToRight)
		{
			Right.RemoveLines(edit.RightIndex, edit.RightIndex + numLines - 1);
		}
		else
		{
			Left.RemoveLines(edit.LeftIndex, edit.LeftIndex + numLines - 1);
		}
	}

	public void ClearSelectedEdits() => SetSelectedEdits(0, 0);

    /// <summary>
    /// A no-op when both index and count are unchanged; otherwise both sides recompute their
    /// selected-edit lines and the thumbnail is redrawn.
    /// </summary>
    public void SetSelectedEdits(int index, int count)
	{
		bool any = false;
		if (m_selectedEditsIndex != index)
		{
			m_selectedEditsIndex = index;
			any = true;
		}

		if (m_selectedEditsCount != count)
		{
			m_selectedEditsCount = count;
			any = true;
		}

		if (any)
		{
			Left.UpdateSelectedEditLines();
			Right.UpdateSelectedEditLines();
			m_owner.Thumbnail.Update(true);
		}
	}

	/// <summary>
	/// Find out if this zero-based line is the last line in the following edit.
	/// Additionally we need to get if it belongs to a selected edit.
	/// </summary>
	public bool IsLastLineInOnlyFollowing(int zeroBasedLineNumber, bool isLeft, out bool isSelectedEdit)
	{
		// Each side answers using the full edit list and its own zero-based line numbering.
		if (isLeft)
		{
			return Left.IsLastLineInOnlyFollowing(Edits, zeroBasedLineNumber, out isSelectedEdit);
		}
		else
		{
			return Right.IsLastLineInOnlyFollowing(Edits, zeroBasedLineNumber, out isSelectedEdit);
		}
	}

	/// <summary>
	/// Reload the files and perform a 'dirty diff' between them.
	/// Returns true if the user declined to load the files.
	/// </summary>
	public bool Reload(bool performDiff, bool reloadLeftFile = true, bool reloadRightFile = true)
	{
		// Returns true only when the user declined a prompt; every other path, including a failed
		// load, returns false. The binary and identical-file checks come before the Reloading flag
		// and the wait cursor are set.
		App application = Application.Current as App;
		SettingsData settings = application.Settings;
		MainWindow win = application.Win;
		bool suppressLoadingCheck = false;
		bool filesAreBinaryIdentical = false;
		// The prompts only run while at least one side has not yet tried to load its file; once
		// both have, reloads go straight to loading.
		if (!Left.HasTriedToLoadFile || !Right.HasTriedToLoadFile)
		{
			// Set when a side about to load for the first time already shows text in its editor;
			// it is later ORed into the owner's NotificationForceUseAnimation.
			if ((reloadLeftFile && !Left.HasTriedToLoadFile && !string.IsNullOrEmpty(m_owner.LeftTextEditor.Text)) || (reloadRightFile && !Right.HasTriedToLoadFile && !string.IsNullOrEmpty(m_owner.RightTextEditor.Text)))
			{
				suppressLoadingCheck = true;
			}
			bool leftIsBinary = BinaryDetection.IsBinary(Left.FilePath(removeAnyPrefix: false));
			bool rightIsBinary = BinaryDetection.IsBinary(Right.FilePath(removeAnyPrefix: false));
			// The binary prompt appears only when a binary side is actually being reloaded.
			if ((leftIsBinary && reloadLeftFile) || (rightIsBinary && reloadRightFile))
			{
				// The message for both sides is the default and is replaced when only one side is
				// binary.
				string msg = "Both files appears to be binary: \n\n" + Left.FilePath(true) + "\n\n" + Right.FilePath(true) + "\n\nProceed with diff anyway?";
				if (!rightIsBinary)
				{
					msg = "The left file appears to be binary: \n\n" + Left.FilePath(true) + "\n\nProceed with diff anyway?";
				}
				else if (!leftIsBinary)
				{
					msg = "The right file appears to be binary: \n\n" + Right.FilePath(true) + "\n\nProceed with diff anyway?";
				}
				MessageBoxResult result = MiscUtils.ShowMessageBox(msg, MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
				// Declining still reloads the requested sides with force, then returns true
				// without diffing.
				if (result == MessageBoxResult.No)
				{
					if (reloadLeftFile)
					{
						Left.UpdateFromFile(forceSkipLoad: true);
					}
					if (reloadRightFile)
					{
						Right.UpdateFromFile(forceSkipLoad: true);
					}
					return true;
				}
			}

			// The byte comparison runs when both sides reload, or when the one side being reloaded
			// is paired with a side that is neither edited nor changed on disk; both paths must be
			// non-blank.
			if ((reloadLeftFile && reloadRightFile || (reloadLeftFile && !m_owner.RightTextIsDirty && !Right.HasChangedOnDisk) || (reloadRightFile && !m_owner.LeftTextIsDirty && !Left.HasChangedOnDisk)) && !string.IsNullOrWhiteSpace(Left.FilePath(false)) && !string.IsNullOrWhiteSpace(Right.FilePath(false)) && BinaryCompare.FilesEqual(Left.FilePath(false), Right.FilePath(false)))
			{
				// Set before the dialog and kept when the user agrees or the dialog is turned off,
				// so the diff later uses a single Match edit instead of running the differ.
				filesAreBinaryIdentical = true;
				if (settings.ShowFilesIdenticalDialog)
				{
					CustomizablePopupDialog customPopup = new("Files are identical, load them anyway?", CustomDialogIcon.Information, false, CustomPopupDialogStacking.BottomRight);
					customPopup.AddOption("_Yes", CustomDialogResult.Yes, true);
					customPopup.AddOption("_No", CustomDialogResult.No, false);
					customPopup.SetCheckbox("Do not show this dialog again", false);
					customPopup.ShowDialog();
					// IsChecked is a nullable bool, so both HasValue and Value are checked before
					// turning the dialog off.
					if (customPopup.DialogCheckbox.IsChecked.HasValue && customPopup.DialogCheckbox.IsChecked.Value)
					{
						settings.ShowFilesIdenticalDialog = false;
						settings.Save();
					}
					// Any result other than Yes, including closing the dialog, counts as
					// declining.
					if (customPopup.CustomResult != CustomDialogResult.Yes)
					{
						if (reloadLeftFile)
						{
							Left.UpdateFromFile(forceSkipLoad: true);
						}
						if (reloadRightFile)
						{
							Right.UpdateFromFile(forceSkipLoad: true);
						}
						return true;
					}
				}
			}
		}
		// The non-short-circuit | on bools gives the same result as || here, since every operand
		// is a plain bool.
		if (performDiff | reloadLeftFile | reloadRightFile)
		{
			m_owner.UpdateHeaderText(true, true);
		}
		// Reloading either file drops highlights and every locked block, as their line ranges
		// belong to the old text.
		if (reloadLeftFile | reloadRightFile)
		{
			m_owner.ResetHighlights(resetLeft: true, resetRight: true);
			LockedBlocks.Clear();
		}

		try
		{
			if (performDiff)
			{
				// Update single file without diff
				// This streamlines the clicking between a new and a previously saved file
				if (reloadLeftFile && !reloadRightFile && !Left.FileExists && !m_owner.RightTextIsDirty)
				{
					// When only the left file is reloaded, it does not exist and the right editor
					// is unedited, the left side is loaded here first; if that fails, the method
					// returns before diffing, and the finally block still runs.
					Left.UpdateFromFile(false);
					if (Left.FailedToLoadFromFile)
					{
						return false;
					}
				}
				if (reloadRightFile && !reloadLeftFile && !Right.FileExists && !m_owner.LeftTextIsDirty)
				{
					Right.UpdateFromFile(false);
					if (Right.FailedToLoadFromFile)
					{
						return false;
					}
				}
			}

			// The Reloading bit is cleared in the finally block, on success, failure or quit
			// alike.
			InProgress |= OperationInProgress.Reloading;
			// True whenever anything was requested, whatever the outcome; it clears the selection
			// now and reselects from the caret position at the end.
			bool loadRequested = performDiff | reloadLeftFile | reloadRightFile;
			if (loadRequested)
			{
				SetSelectedEdits(0, 0);
			}
			System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
			if (performDiff)
			{
				// Clears Edits and both sides before loading, so the new edits are built from
				// scratch.
				Reset();
			}
			if (reloadLeftFile)
			{
				Left.UpdateFromFile(false);
			}
			if (reloadRightFile)
			{
				Right.UpdateFromFile(false);
			}
			// Rules are refreshed from the settings, and the tab width comes from the left
			// editor's indentation size, before any diff runs.
			settings.UpdateDiffRules(CurrentDiffRules);
			CurrentDiffRules.SetSpacesPerTab(m_owner.LeftTextEditor.Options.IndentationSize);
			bool reloadSuccessful = true;
			if (performDiff)
			{
				// Stays false until one of the diff paths below succeeds.
				DiffCompletedSuccessfully = false;
				// Make sure both texts cannot be empty at the same time
				bool leftValid = !string.IsNullOrEmpty(m_owner.LeftTextEditor.Text) || Left.FileExists;
				// A side counts as valid when its editor has text or its file exists, so an
				// existing empty file still takes part in the diff.
				bool rightValid = !string.IsNullOrEmpty(m_owner.RightTextEditor.Text) || Right.FileExists;
				// When neither side is valid, no edits are built, DiffCompletedSuccessfully stays
				// false and reloadSuccessful stays true.
				if (leftValid || rightValid)
				{
					string[] leftLines;
					string[] rightLines;
					if (!leftValid || !rightValid)
					{
						// Only one side is usable: one Match edit spans its lines and the other
						// editor's one empty line, so nothing shows as different, and both sides
						// are set up for the partial rediffs of later typing.
						leftLines = ExtractLines(m_owner.LeftTextEditor.Document);
						rightLines = ExtractLines(m_owner.RightTextEditor.Document);
						Edits.Add(new LineEdit()
						{
							DiffType = SequenceEditType.Match,
							LeftIndex = 0,
							LeftLength = leftLines.Length,
							RightIndex = 0,
							RightLength = rightLines.Length
						});
						Left.Setup(Edits, leftLines, null, maintainStringEdits: false);
						Right.Setup(Edits, null, rightLines, maintainStringEdits: false);
					}
					else
					{
						leftLines = ExtractLines(m_owner.LeftTextEditor.Document);
						rightLines = ExtractLines(m_owner.RightTextEditor.Document);
						// Byte-identical files skip the differ: a single Match edit covers both
						// sides and the diff counts as successful.
						if (filesAreBinaryIdentical)
						{
							Edits.Add(new LineEdit()
							{
								DiffType = SequenceEditType.Match,
								LeftIndex = 0,
								LeftLength = leftLines.Length,
								RightIndex = 0,
								RightLength = rightLines.Length
							});
							Left.Setup(Edits, leftLines, null);
							Right.Setup(Edits, null, rightLines);
							DiffCompletedSuccessfully = true;
						}
						else
						{
							// The thumbnail is refreshed before the possibly long diff starts.
							m_owner.Thumbnail.Update(false);
							// ToArray passes a copy of the locked blocks, so the diff works on a
							// fixed set.
							DiffCompletedSuccessfully = PerformDiff(leftLines, rightLines, LockedBlocks.ToArray(), true);
						}
						reloadSuccessful = DiffCompletedSuccessfully;
                        // Recent diffs are recorded whenever both sides are valid, whether or not
                        // the diff succeeded.
                        AddCurrentDocumentsToRecentDiffs();
					}
				}
			}
			m_owner.NotificationForceUseAnimation |= suppressLoadingCheck;
			m_owner.UpdatePopupAndNotificationsDelayed();
			// A failed or cancelled diff leaves TextNeedsRediff as it was.
			if (reloadSuccessful)
			{
				TextNeedsRediff = false;
			}
			m_owner.UpdateSplitter();
			m_owner.Thumbnail.Update(false);
			m_owner.UpdateStatusBarEncodingHighlight();
			m_owner.UpdateCaretInfo();
			if (loadRequested)
			{
				m_owner.UpdateEditSelectionFromCaretPosition(showIndicator: true);
			}
			m_owner.UpdateFocusedViewPane();
			m_owner.LeftTextEditor.TextArea.TextView.Redraw();
			m_owner.RightTextEditor.TextArea.TextView.Redraw();
			win.UpdateDirtyVisuals();
			m_owner.UpdateHeaderText(true, false);
		}
		catch (QuitException)
		{
			// A QuitException thrown anywhere in the block shuts the application down; the finally
			// block still restores the cursor and clears the flag.
			application.Shutdown();
		}
		finally
		{
			System.Windows.Input.Mouse.OverrideCursor = null;
			InProgress &= ~OperationInProgress.Reloading;
		}
		return false;
	}

	/// <summary>
	/// One string per document line, without line endings; each is interned, so identical lines on
	/// both sides share one string instance.
	/// </summary>
	public static string[] ExtractLines(ICSharpCode.AvalonEdit.Document.TextDocument document)
	{
		string[] lines = new string[document.LineCount];
		for (int i = 0; i < lines.Length; i++)
		{
			ICSharpCode.AvalonEdit.Document.DocumentLine line = document.Lines[i];
			lines[i] = string.Intern(document.Text.Substring(line.Offset, line.Length));
		}
		return lines;
	}

	/// <summary>
	/// Both bounds are inclusive, so 3..5 gives three lines; passing to = from - 1, as happens for
	/// a zero-length edit, gives an empty array. These lines are not interned.
	/// </summary>
	public static string[] ExtractLines(ICSharpCode.AvalonEdit.Document.TextDocument document, int fromZeroBasedLineNumber, int toZeroBasedLineNumber)
	{
		string[] lines = new string[toZeroBasedLineNumber - fromZeroBasedLineNumber + 1];
		int writeIndex = 0;
		for (int i = fromZeroBasedLineNumber; i <= toZeroBasedLineNumber; i++)
		{
			ICSharpCode.AvalonEdit.Document.DocumentLine line = document.Lines[i];
			lines[writeIndex++] = document.Text.Substring(line.Offset, line.Length);
		}
		return lines;
	}

	/// <summary>
	/// Swaps left/right comparison texts
	/// </summary>
	public void SwapLeftRight()
	{
		// Focus, scroll offsets and caret lines are read before the swap so they can be restored
		// crosswise once the texts have moved.
		bool focusedLeft = m_owner.LeftTextEditor.TextArea.IsFocused;
		bool focusedRight = m_owner.RightTextEditor.TextArea.IsFocused;

		double leftScrollOffset = m_owner.LeftTextEditor.VerticalOffset;
		double rightScrollOffset = m_owner.RightTextEditor.VerticalOffset;
		int leftCaretLine = m_owner.LeftTextEditor.TextArea.Caret.Line;
		int rightCaretLine = m_owner.RightTextEditor.TextArea.Caret.Line;
		// The ComparisonText objects change sides together with their text, and IsLeft is updated
		// to match the new position.
		ComparisonText tmp = Left;
		Left = Right;
		Left.IsLeft = true;
		Right = tmp;
		Right.IsLeft = false;
		// Text-change hooks are off while both documents are replaced, and dirty flags are read
		// before the text moves, so the swap itself is not treated as user editing.
		m_owner.UnhookTextChanges();
		bool leftEdited = m_owner.LeftTextIsDirty;
		bool rightEdited = m_owner.RightTextIsDirty;
		string leftLines = m_owner.LeftTextEditor.Document.Text;
		string rightLines = m_owner.RightTextEditor.Document.Text;
		m_owner.LeftTextEditor.Document.Text = rightLines;
		m_owner.RightTextEditor.Document.Text = leftLines;
		// Clean state follows the content: if the old left text was unedited, the side now holding
		// it (Right) is marked not dirty again after the Text assignment.
		if (!leftEdited)
		{
			Right.MarkAsNotDirty();
		}
		if (!rightEdited)
		{
			Left.MarkAsNotDirty();
		}
		m_owner.HookTextChanges();
		Left.UpdateEncodingForCurrentFile();
		Right.UpdateEncodingForCurrentFile();
		Left.UpdateFilePathTextbox();
		Right.UpdateFilePathTextbox();
		// Rediffs the swapped texts without reading files; this also clears the edit selection.
		Reload(true, false, false);
		// Each caret line and scroll offset goes to the editor that now holds that content.
		m_owner.LeftTextEditor.TextArea.Caret.Line = rightCaretLine;
		m_owner.RightTextEditor.TextArea.Caret.Line = leftCaretLine;
		m_owner.ScrollToVerticalOffset(m_owner.LeftTextEditor, rightScrollOffset, false);
		m_owner.ScrollToVerticalOffset(m_owner.RightTextEditor, leftScrollOffset, false);
		// Focus follows the content; if neither editor had focus, the last selected editor
		// decides.
		if (focusedLeft)
		{
			m_owner.RightTextEditor.Focus();
		}
		else if (focusedRight)
		{
			m_owner.LeftTextEditor.Focus();
		}
		else if (m_owner.GetLastSelectedTextEditor() == m_owner.LeftTextEditor)
		{
			m_owner.RightTextEditor.Focus();
		}
		else
		{
			m_owner.LeftTextEditor.Focus();
		}
		Left.UpdateSyntaxHighlighting(null);
		Right.UpdateSyntaxHighlighting(null);
	}

	void Reset()
	{
		Edits.Clear();
		Left.Reset();
		Right.Reset();
	}

	/// <summary>
	/// Returns false only when a background diff was cancelled; Edits and both sides are rebuilt in
	/// every path. Locked blocks become fixed Locked edits, and only the gaps between them are
	/// given to the differ.
	/// </summary>
	public bool PerformDiff(string[] leftLines, string[] rightLines, LockedBlock[] locked, bool runInBackground = false)
	{
		Timing timing = new("PerformDiff");
		long time0 = Stopwatch.GetTimestamp();
		App application = Application.Current as App;
		CurrentDiffRules.SetSpacesPerTab(m_owner.LeftTextEditor.Options.IndentationSize);
		// MagicNumbers.kMaxPercentageDistancePenalty is static, so this setting made per diff
		// applies to every differ in the process.
		if ((CurrentDiffRules.Features & DifferFeatures.UsePercentageDistancePenalty) == DifferFeatures.UsePercentageDistancePenalty)
		{
			MagicNumbers.kMaxPercentageDistancePenalty = MagicNumbers.kDefaultMaxPercentageDistancePenalty;
		}
		else
		{
			MagicNumbers.kMaxPercentageDistancePenalty = 0f;
		}

		FastList<LineEdit> initialEdits;
		// Without locked blocks, one Processing edit spanning both full texts is handed to the differ
		// to split.
		if (locked == null || locked.Length == 0)
		{
			initialEdits = new FastList<LineEdit>(16);
			initialEdits.Add(new LineEdit()
			{
				DiffType = SequenceEditType.Processing,
				LeftLength = leftLines.Length,
				RightLength = rightLines.Length
			});
		}
		else
		{
			// Blocks must be in ascending order and must not overlap, because each gap is a
			// block's start minus the running index. With 10 left and 12 right lines and one block
			// at left 3 and right 4 with 2 lines each, the result is Processing 0/0 (3,4 lines),
			// Locked 3/4 (2,2), then Processing 5/6 (5,6).
			initialEdits = new FastList<LineEdit>(16);
			int appendLeftIndex = 0;
			int appendRightIndex = 0;
			for (int i = 0; i < locked.Length; i++)
			{
				ref LockedBlock block = ref locked[i];
				// A gap edit is added only when the block does not start right where the previous
				// one ended.
				if (block.LeftLineNumber != appendLeftIndex || block.RightLineNumber != appendRightIndex)
				{
					initialEdits.Add(new LineEdit()
					{
						DiffType = SequenceEditType.Processing,
						LeftIndex = appendLeftIndex,
						RightIndex = appendRightIndex,
						LeftLength = block.LeftLineNumber - appendLeftIndex,
						RightLength = block.RightLineNumber - appendRightIndex
					});
					// The same as moving the running index to the block's start.
					appendLeftIndex += block.LeftLineNumber - appendLeftIndex;
					appendRightIndex += block.RightLineNumber - appendRightIndex;
				}
				initialEdits.Add(new LineEdit()
				{
					DiffType = SequenceEditType.Locked,
					LeftIndex = block.LeftLineNumber,
					RightIndex = block.RightLineNumber,
					LeftLength = block.LeftCount,
					RightLength = block.RightCount
				});
				appendLeftIndex += block.LeftCount;
				appendRightIndex += block.RightCount;
			}
			// Trailing gap after the last block, if any lines remain on either side.
			if (appendLeftIndex < leftLines.Length || appendRightIndex < rightLines.Length)
			{
				initialEdits.Add(new LineEdit()
				{
					DiffType = SequenceEditType.Processing,
					LeftIndex = appendLeftIndex,
					RightIndex = appendRightIndex,
					LeftLength = leftLines.Length - appendLeftIndex,
					RightLength = rightLines.Length - appendRightIndex
				});
			}
		}
		bool result = true;
		// The progress dialog is used only when both texts have at least 750 lines and the
		// settings allow it.
		bool doThreaded = Math.Min(leftLines.Length, rightLines.Length) >= 750;
		if (application.Settings.SuppressProgressDialog)
		{
			doThreaded = false;
		}
		// Runs either on the progress dialog or directly; on cancel it returns before touching
		// Edits, leaving the fallback below to rebuild them.
		void PerformDiffAction(IDiffProgress progress)
		{
			if (progress != null)
			{
				progress.SetProgress(0, "Performing diff...");
			}
			LinesDiffer differ = new(timing, CurrentDiffRules, m_similarityCache, leftLines, rightLines);
			PerformDiffFlags flags = PerformDiffFlags.None;
			if (CurrentDiffRules.UseThreading)
			{
				flags |= PerformDiffFlags.UseThreading;
			}
			if (progress != null)
			{
				flags |= PerformDiffFlags.TrackProgress;
			}
			FastList<LineEdit> newEdits = differ.Perform(timing, progress, flags, initialEdits);
			if (progress != null && progress.IsCancelled)
			{
				return;
			}
			// Edits is replaced by the differ's new list, not changed in place.
			Edits = newEdits;
			Left.Setup(Edits, leftLines, rightLines);
			Right.Setup(Edits, leftLines, rightLines);

			// Compute in-line differences for changed lines
			DiffRules sdiffRules = new();
			// The in-line rules copy every current setting but use FixLineSplitters and UseNodeSliding as their
			// features, leaving CurrentDiffRules unchanged.
			CurrentDiffRules.CopyTo(sdiffRules);
			sdiffRules.Features = DifferFeatures.FixLineSplitters | DifferFeatures.UseNodeSliding;
			foreach (LineEdit e in Edits)
			{
				// Only edits displayed as Changed get character edits;
				// UpdateMatchStringEdits pairs their left and right lines one by one.
				if (e.DisplayType == SequenceEditType.Changed)
				{
					UpdateMatchStringEdits(e, leftLines, rightLines, sdiffRules);
				}
			}
		}
		if (runInBackground && doThreaded)
		{
			// DiffProgress.Run returns false when the user cancels.
			result = DiffProgress.Run(PerformDiffAction, "Performing diff...");
			if (!result)
			{
				// Diff was cancelled; show everything as a single differing block
				Reset();
				// After a cancel both texts become one Processing edit spanning everything, so the
				// views still have a consistent, if coarse, layout.
				Edits = new FastList<LineEdit>(16);
				ref LineEdit cancelledEdit = ref Edits.Add();
				// LineEdit is a class, so the new slot holds null until filled.
				cancelledEdit = new LineEdit();
				cancelledEdit.DiffType = SequenceEditType.Processing;
				cancelledEdit.LeftIndex = 0;
				cancelledEdit.LeftLength = leftLines.Length;
				cancelledEdit.RightIndex = 0;
				cancelledEdit.RightLength = rightLines.Length;
				cancelledEdit.DisplayType = SequenceEditType.Processing;
				Left.Setup(Edits, leftLines, rightLines);
				Right.Setup(Edits, leftLines, rightLines);
			}
		}
		else
		{
			PerformDiffAction(null);
		}

		if (result)
		{
            // Large texts, with at least 5000 lines on either side, get a syntax-highlighting
            // progress window when colors are on and progress dialogs are allowed; its buttons are
            // disabled because the colorizing cannot be interrupted.
            if (!application.Settings.SuppressProgressDialog && application.Settings.UseSyntaxColors && MathUtils.Max(leftLines.Length, rightLines.Length) >= 5000)
            {
                if (result)
                {
                    DiffProgress progress = new(application.Win, "Syntax highlighting...");
                    progress.SetProgress(100, "Syntax highlighting...");
                    progress.CancelButton.IsEnabled = false;
                    progress.QuitButton.IsEnabled = false;
                    progress.Show();
                    // The empty Render-priority invoke makes the window paint before the blocking
                    // colorize call.
                    progress.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);

                    m_owner.SyntaxColorizeUpToLastNonMatchEdit();
                    progress.Close();
                }
            }
        }
        long elapsed = Stopwatch.GetTimestamp() - time0;
        // Ticks divided by Stopwatch.Frequency give seconds; 3,000,000 ticks at 10,000,000 per
        // second is 0.3.
        LastDiffSeconds = elapsed / (double)Stopwatch.Frequency;
        UpdateDevStatusBar();
		return result;
	}

	public void UpdateDevStatusBar()
	{
	}

	public double GetRightLineNumberFromLeft(double leftLineNumber)
	{
		int lineNumber = (int)MathUtils.Max(0, leftLineNumber);
		SequenceEdit edit = GetEditFromLeftLineNumber(lineNumber);
		if (edit != null)
		{
			double factor = (leftLineNumber - edit.LeftIndex) / edit.LeftLength;
			return edit.RightIndex + (factor * edit.RightLength);
		}
		return Right.LinesCount;
	}

	/// <summary>
	/// Mirror of GetRightLineNumberFromLeft, going from right to left.
	/// </summary>
	public double GetLeftLineNumberFromRight(double rightLineNumber)
	{
		int lineNumber = (int)MathUtils.Max(0, rightLineNumber);
		SequenceEdit edit = GetEditFromRightLineNumber(lineNumber);
		if (edit != null)
		{
			double factor = (rightLineNumber - edit.RightIndex) / edit.RightLength;
			return edit.LeftIndex + (factor * edit.LeftLength);
		}
		return Left.LinesCount;
	}

	/// <summary>
	/// Linear scan for the first edit whose left range holds the line; with skipLeftRightOnly,
	/// OnlyInRight edits are passed over. Returns null when no edit matches.
	/// </summary>
	public SequenceEdit GetEditFromLeftLineNumber(int lineNumber, bool skipLeftRightOnly = false)
	{
		Lidgren.Core.FastList<LineEdit>.FastListIterator i = Edits.GetEnumerator();
		while (i.MoveNext())
		{
			LineEdit e = i.Current;
			if (lineNumber >= e.LeftIndex && lineNumber < e.LeftIndex + e.LeftLength)
			{
				if (!skipLeftRightOnly || e.DiffType != SequenceEditType.OnlyInRight)
				{
					return e;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Mirror scan over right ranges; with skipLeftRightOnly, OnlyInLeft edits are passed over.
	/// </summary>
	public SequenceEdit GetEditFromRightLineNumber(int lineNumber, bool skipLeftRightOnly = false)
	{
		Lidgren.Core.FastList<LineEdit>.FastListIterator i = Edits.GetEnumerator();
		while (i.MoveNext())
		{
			LineEdit e = i.Current;
			if (lineNumber >= e.RightIndex && lineNumber < e.RightIndex + e.RightLength)
			{
				if (!skipLeftRightOnly || e.DiffType != SequenceEditType.OnlyInLeft)
				{
					return e;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// The right document takes the left text, Right is notified directly through
	/// EditorDocumentChanged, then a full rediff runs without reading files.
	/// </summary>
	public void CopyAllLeftToRight()
	{
		ICSharpCode.AvalonEdit.Document.TextDocument leftDoc = m_owner.LeftTextEditor.Document;
		m_owner.RightTextEditor.Document.Text = leftDoc.Text;
		Right.EditorDocumentChanged(null, null);
		Reload(true, false, false);
	}

	/// <summary>
	/// Mirror of CopyAllLeftToRight.
	/// </summary>
	public void CopyAllRightToLeft()
	{
		ICSharpCode.AvalonEdit.Document.TextDocument leftDoc = m_owner.LeftTextEditor.Document;
		ICSharpCode.AvalonEdit.Document.TextDocument rightDoc = m_owner.RightTextEditor.Document;
		leftDoc.Text = rightDoc.Text;
		Left.EditorDocumentChanged(null, null);
		Reload(true, false, false);
	}

	public ThumbColorType GetLeftThumbColor(int zeroBasedLineNumber)
	{
		return Left.GetThumbColor(Edits, zeroBasedLineNumber);
	}

	public ThumbColorType GetRightThumbColor(int zeroBasedLineNumber)
	{
		return Right.GetThumbColor(Edits, zeroBasedLineNumber);
	}

	/// <summary>
	/// Null unless the line's edit is Changed, as DiffLineBackgroundRenderer draws them: a line that
	/// matches again after a copy or rediff keeps its old character edits.
	/// </summary>
	public IList<StringEdit> GetStringEdits(int lineNumber, bool isLeft)
	{
		ComparisonText text = isLeft ? Left : Right;
		StringEdit[] edits = text.GetStringEdits(lineNumber);
		return edits != null && Edits[text.GetEditIndex(lineNumber)].DisplayType == SequenceEditType.Changed ? edits : null;
	}
	/// <summary>
	/// Obtain information about a consecutive unmodified block of edits.
	/// </summary>
	public void GetEditBlockAtIndex(int index, bool searchDown, out int blockLeftLineIndex, out int blockRightLineIndex, out int blockLengthLeft, out int blockLengthRight, out int blockEditCount, out bool blockIsNonMatch)
	{
		// A Match edit is a block by itself. A non-match edit, when GroupAdjacentEdits is on,
		// absorbs the neighbouring non-match edits in the search direction, summing their lengths;
		// searching up also moves the block start to the earliest one. With non-match edits 4, 5
		// and 6, starting at 5 gives 5 and 6 downward, or 4 and 5 upward starting at edit 4.
		LineEdit edit = Edits[index];
		blockLeftLineIndex = edit.LeftIndex;
		blockRightLineIndex = edit.RightIndex;
		blockLengthLeft = edit.LeftLength;
		blockLengthRight = edit.RightLength;
		blockEditCount = 0;
		blockIsNonMatch = false;
		// The starting edit itself counts as one.
		blockEditCount++;
		App application = Application.Current as App;
		if (edit.DisplayType != SequenceEditType.Match)
		{
			blockIsNonMatch = true;
			if (application.Settings.GroupAdjacentEdits)
			{
				index += searchDown ? 1 : -1;
				while (index >= 0 && index < Edits.Count && Edits[index].DisplayType != SequenceEditType.Match)
				{
					LineEdit nextEdit = Edits[index];
					blockLengthLeft += nextEdit.LeftLength;
					blockLengthRight += nextEdit.RightLength;
					if (!searchDown)
					{
						blockLeftLineIndex = nextEdit.LeftIndex;
						blockRightLineIndex = nextEdit.RightIndex;
					}
					blockEditCount++;
					index += searchDown ? 1 : -1;
				}
			}
		}
	}

	/// <summary>
	/// Scans from the end and returns the last edit not displayed as a match; returns null if every
	/// edit matches or the list is empty.
	/// </summary>
	public LineEdit GetLastNonMatchEdit()
	{
		for (int i = Edits.Count - 1; i >= 0; i--)
		{
			LineEdit edit = Edits[i];
			if (edit.DisplayType != SequenceEditType.Match)
			{
				return edit;
			}
		}
		return null;
	}

	/// <summary>
	/// Most-recently-used list of path pairs, updated only when both files exist, both loaded, and
	/// the limit is above 0. Tuples compare by value, so an existing pair is found and moved to the
	/// front. With limit 3, [A,B,C] plus B gives [B,A,C]; adding D then gives [D,B,A].
	/// </summary>
	void AddCurrentDocumentsToRecentDiffs()
	{
		App app = Application.Current as App;
		if (Left.FileExists && !Left.FailedToLoadFromFile &&
			Right.FileExists && !Right.FailedToLoadFromFile &&
			app.Settings.RecentFilesCount > 0)
		{
			List<Tuple<string, string>> recentDiffPaths = app.Settings.RecentDiffPaths;
			Tuple<string, string> newTuple = new(Left.FilePath(true), Right.FilePath(true));
			if (recentDiffPaths.Contains(newTuple))
			{
				recentDiffPaths.Remove(newTuple);
			}
			recentDiffPaths.Insert(0, newTuple);
			while (recentDiffPaths.Count > app.Settings.RecentFilesCount)
			{
				recentDiffPaths.RemoveAt(app.Settings.RecentFilesCount);
			}
			// The changed list is assigned back to the settings property.
			app.Settings.RecentDiffPaths = recentDiffPaths;
		}
	}

	internal void Rediff(int fromEditIndex, int toEditIndex)
	{
		ICSharpCode.AvalonEdit.Document.TextDocument leftDoc = m_owner.LeftTextEditor.Document;
		ICSharpCode.AvalonEdit.Document.TextDocument rightDoc = m_owner.RightTextEditor.Document;
		fromEditIndex = MathUtils.Max(0, fromEditIndex);
		LineEdit startEdit = Edits[fromEditIndex];
		toEditIndex = MathUtils.Min(Edits.Count - 1, toEditIndex);
		LineEdit endEdit = Edits[toEditIndex];
		// Inclusive ranges taken from the first edit's start to the last edit's end on each side.
		string[] linesLeft = ExtractLines(leftDoc, startEdit.LeftIndex, endEdit.LeftIndex + endEdit.LeftLength - 1);
		string[] linesRight = ExtractLines(rightDoc, startEdit.RightIndex, endEdit.RightIndex + endEdit.RightLength - 1);
		LinesDiffer differ = new(DummyTiming.Instance, CurrentDiffRules, m_similarityCache, linesLeft, linesRight);
		PerformDiffFlags flags = PerformDiffFlags.None;
		Lidgren.Core.FastList<LineEdit> newEdits = differ.Perform(DummyTiming.Instance, null, flags);
		int leftOffset = Edits[fromEditIndex].LeftIndex;
		int rightOffset = Edits[fromEditIndex].RightIndex;
		// LineEdit is a reference type, so shifting through the loop variable changes the entries
		// in newEdits; for a range starting at left 40 and right 42, every new edit moves by +40
		// and +42.
		foreach (SequenceEdit edit in newEdits)
		{
			edit.LeftIndex += leftOffset;
			edit.RightIndex += rightOffset;
		}
		Edits.RemoveRange(fromEditIndex, toEditIndex - fromEditIndex + 1);
		Edits.InsertRange(fromEditIndex, newEdits);
		// Both sides are set up again from the full documents, with the fourth argument,
		// maintainStringEdits, set to true.
		string[] leftLines = ExtractLines(m_owner.LeftTextEditor.Document);
		string[] rightLines = ExtractLines(m_owner.RightTextEditor.Document);
		Left.Setup(Edits, leftLines, rightLines, true);
		Right.Setup(Edits, leftLines, rightLines, true);
    }

	public ulong UpdateMatchStringEditsForEdit(SequenceEdit edit, DiffRules rules, bool hashOnly = false)
	{
		ICSharpCode.AvalonEdit.Document.TextDocument leftDoc = m_owner.LeftTextEditor.Document;
		ICSharpCode.AvalonEdit.Document.TextDocument rightDoc = m_owner.RightTextEditor.Document;
		if (leftDoc.LineCount > edit.LeftIndex + edit.LeftLength - 1 && rightDoc.LineCount > edit.RightIndex + edit.RightLength - 1)
		{
			string[] linesLeft = ExtractLines(leftDoc, edit.LeftIndex, edit.LeftIndex + edit.LeftLength - 1);
			string[] linesRight = ExtractLines(rightDoc, edit.RightIndex, edit.RightIndex + edit.RightLength - 1);
			return UpdateMatchStringEdits(edit, linesLeft, linesRight, rules, hashOnly, -edit.LeftIndex, -edit.RightIndex);
		}
		return 0;
	}

	/// <summary>
	/// Pairs left line i with right line i for i below LeftLength, so the edit needs at least as
	/// many right lines as left. Each pair is diffed by character, then optionally slid and widened
	/// to words or by the smart rules. With hashOnly the results only feed a 64-bit hash; otherwise
	/// the same array is stored on both sides. Mode None returns 0 at once.
	/// </summary>
	public ulong UpdateMatchStringEdits(SequenceEdit edit, string[] leftLines, string[] rightLines, DiffRules rules, bool hashOnly = false, int leftLinesOffset = 0, int rightLinesOffset = 0)
	{
		if (rules.StringDiffMode == InLineDiffMode.None)
		{
			return 0;
		}
		bool ignoreCase = !rules.CaseSensitive;
		Lidgren.Core.Hasher longHasher = Lidgren.Core.Hasher.Create();
		for (int i = 0; i < edit.LeftLength; i++)
		{
			string l = leftLines[edit.LeftIndex + i + leftLinesOffset];
			string r = rightLines[edit.RightIndex + i + rightLinesOffset];
			// Very large line pairs are skipped and get no character edits.
			if (!LineSimilarityCache.IsSuperLargeStrings(l.Length, r.Length))
			{
				Lidgren.Core.FastList<StringEdit> sdiffs = FastStringDiffer.Perform(l.AsSpan(), r.AsSpan(), ignoreCase);
				if (rules.StringCharacterSliding)
				{
					CharacterSlider.Run(l, r, sdiffs);
				}
				if (rules.StringDiffMode == InLineDiffMode.Word)
				{
					ExpandToWord(rules.Delimiters, l, r, sdiffs);
				}
				else if (rules.StringDiffMode == InLineDiffMode.CharacterSmart)
				{
					ExpandToSmart(rules.Delimiters, l, r, sdiffs);
				}
				if (hashOnly)
				{
					if (sdiffs != null)
					{
						System.ReadOnlySpan<StringEdit> sdSpan = sdiffs.ReadOnlySpan;
						for (int j = 0; j < sdSpan.Length; j++)
						{
							sdSpan[j].AppendLongHash(ref longHasher);
						}
					}
				}
				else
				{
					// Both sides share one array, since each StringEdit holds the positions for
					// both lines.
					StringEdit[] stringEdits = sdiffs.ToArray();
					Left.SetStringEdits(edit.LeftIndex + i, stringEdits);
					Right.SetStringEdits(edit.RightIndex + i, stringEdits);
				}
			}
		}
		// When results are stored instead of hashed, nothing is added to the hasher, and this
		// returns the hash of no input.
		return longHasher.Finalize64();
	}

	/// <summary>
	/// True for whitespace or any character in the rules' delimiter string.
	/// </summary>
	bool IsDelimiterorWhitespace(DiffRules rules, char c) => rules.Delimiters.IndexOf(c) != -1 || char.IsWhiteSpace(c);

	/// <summary>
	/// True only when the edit follows a Match and its left or right start falls inside a word:
	/// both the character before the start and the character at it (when one exists) are neither
	/// whitespace nor delimiters.
	/// </summary>
	bool ShouldExpandStart(string delimiters, string l, string r, List<StringEdit> sdiffs, int index, bool left)
	{
		if (index == 0)
		{
			return false;
		}
		if (sdiffs[index - 1].DiffType != SequenceEditType.Match)
		{
			return false;
		}
		int charIndex = left ? sdiffs[index].LeftIndex : sdiffs[index].RightIndex;
		if (charIndex == 0)
		{
			return false;
		}
		string text = left ? l : r;
		if (charIndex < text.Length)
		{
			char first = text[charIndex];
			if (char.IsWhiteSpace(first) || delimiters.IndexOf(first) != -1)
			{
				return false;
			}
		}
		char before = text[charIndex - 1];
		return !char.IsWhiteSpace(before) && delimiters.IndexOf(before) == -1;
	}

	/// <summary>
	/// Returns false at the end of the list or when the next entry is not a Match; otherwise true
	/// only when the edit's last character and the one after it, where they exist, are
	/// non-whitespace characters found in the delimiter string.
	/// </summary>
	bool ShouldExpandEnd(string delimiters, string l, string r, List<StringEdit> sdiffs, int index, bool left)
	{
		if (index == sdiffs.Count - 1)
		{
			return false;
		}
		if (sdiffs[index + 1].DiffType != SequenceEditType.Match)
		{
			return false;
		}
		StringEdit sdiff = sdiffs[index];
		int length = left ? sdiff.LeftLength : sdiff.RightLength;
		string text = left ? l : r;
		int stringIndex = (left ? sdiff.LeftIndex : sdiff.RightIndex) + length - 1;
		if (length > 0)
		{
			char last = text[stringIndex];
			if (char.IsWhiteSpace(last) || delimiters.IndexOf(last) == -1)
			{
				return false;
			}
		}
		if (stringIndex < text.Length - 1)
		{
			char after = text[stringIndex + 1];
			if (char.IsWhiteSpace(after) || delimiters.IndexOf(after) == -1)
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Widens each non-match character edit into the adjacent Match entries until a word boundary
	/// is reached, so highlights cover whole words. For "foobar x" and "foobaz x" with "fooba"
	/// matching, the walk goes back across five non-delimiter characters and the edit becomes
	/// "foobar"/"foobaz"; going forward stops at once on the space.
	/// </summary>
	static void ExpandToWord(string delimiters, string l, string r, ReadOnlySpan<StringEdit> sdiffs)
	{
		for (int i = 0; i < sdiffs.Length; i++)
		{
			StringEdit sdiff = sdiffs[i];
			if (sdiff.DiffType == SequenceEditType.Match)
			{
				continue;
			}
			if (i > 0)
			{
				StringEdit prev = sdiffs[i - 1];
				if (prev.DiffType == SequenceEditType.Match)
				{
					int lBack = 0;
					if (sdiff.LeftLength > 0)
					{
						char lFirst = l[sdiff.LeftIndex];
						// If the edit's own first character is a delimiter, the loop stops before
						// stepping, so it does not widen backward.
						bool lDelim = char.IsWhiteSpace(lFirst) || delimiters.Contains(lFirst);
						for (; prev.LeftLength - lBack > 0; lBack++)
						{
							char lBackC = l[prev.LeftIndex + prev.LeftLength - 1 - lBack];
							bool lBackDelim = char.IsWhiteSpace(lBackC) || delimiters.Contains(lBackC);
							if (lDelim || lBackDelim)
							{
								break;
							}
						}
					}
					int rBack = 0;
					if (sdiff.RightLength > 0)
					{
						char rFirst = r[sdiff.RightIndex];
						bool rDelim = char.IsWhiteSpace(rFirst) || delimiters.Contains(rFirst);
						for (; prev.RightLength - rBack > 0; rBack++)
						{
							char rBackC = r[prev.RightIndex + prev.RightLength - 1 - rBack];
							bool rBackDelim = char.IsWhiteSpace(rBackC) || delimiters.Contains(rBackC);
							if (rDelim || rBackDelim)
							{
								break;
							}
						}
					}
					// Both sides shift by the same amount, the larger of the two walks, and the
					// previous match shrinks by that amount.
					int back = Math.Max(lBack, rBack);
					sdiff.LeftIndex -= back;
					sdiff.RightIndex -= back;
					sdiff.LeftLength += back;
					sdiff.RightLength += back;
					prev.LeftLength -= back;
					prev.RightLength -= back;
				}
			}
			if (i < sdiffs.Length - 1)
			{
				StringEdit next = sdiffs[i + 1];
				if (next.DiffType == SequenceEditType.Match)
				{
					int lFore = 0;
					if (sdiff.LeftLength > 0)
					{
						char lLast = l[sdiff.LeftIndex + sdiff.LeftLength - 1];
						bool lDelim = char.IsWhiteSpace(lLast) || delimiters.Contains(lLast);
						for (; next.LeftLength - lFore > 0; lFore++)
						{
							char lForeC = l[next.LeftIndex + lFore];
							bool lForeDelim = char.IsWhiteSpace(lForeC) || delimiters.Contains(lForeC);
							if (lDelim || lForeDelim)
							{
								break;
							}
						}
					}
					int rFore = 0;
					if (sdiff.RightLength > 0)
					{
						char rLast = r[sdiff.RightIndex + sdiff.RightLength - 1];
						bool rDelim = char.IsWhiteSpace(rLast) || delimiters.Contains(rLast);
						for (; next.RightLength - rFore > 0; rFore++)
						{
							char rForeC = r[next.RightIndex + rFore];
							bool rForeDelim = char.IsWhiteSpace(rForeC) || delimiters.Contains(rForeC);
							if (rDelim || rForeDelim)
							{
								break;
							}
						}
					}
					// The forward widening uses the same rule, taking characters from the start of
					// the next match.
					int fore = Math.Max(lFore, rFore);
					sdiff.LeftLength += fore;
					sdiff.RightLength += fore;
					next.LeftIndex += fore;
					next.RightIndex += fore;
					next.LeftLength -= fore;
					next.RightLength -= fore;
				}
			}
		}
	}

	/// <summary>
	/// Two passes. The first marks short matching runs between differences, with no whitespace or
	/// delimiter in them, as Changed in their display type. The second lets long edits of
	/// DiffType Changed take one character from a neighbouring match whose edge meets a
	/// delimiter.
	/// </summary>
	static void ExpandToSmart(string delimiters, string l, string r, FastList<StringEdit> sdiffs)
	{
		int firstC = -1;
		int lastC = -1;
		// Find the range between the first and last different characters
		for (int i = 0; i < sdiffs.Count; i++)
		{
			if (sdiffs[i].DiffType != SequenceEditType.Match)
			{
				// With differences at entries 1 and 5, firstC becomes 2 and lastC 4, so only
				// entries 2 to 4 are examined below.
				lastC = i - 1;
				if (firstC == -1)
				{
					firstC = i + 1;
				}
			}
		}
		if (firstC >= 0 && lastC >= firstC)
		{
			// Look for short matching runs inside a word
			// and show them as part of the difference.
			for (int i = firstC; i <= lastC; i++)
			{
				StringEdit sdiff = sdiffs[i];
				if (sdiff.DiffType != SequenceEditType.Match)
				{
					continue;
				}
				// Only runs of at most five left characters qualify; insideWord stays true only
				// when none of them is whitespace or a delimiter.
				if (sdiff.LeftLength <= 5)
				{
					bool insideWord = true;
					for (int j = 0; j < sdiff.LeftLength; j++)
					{
						char lr = l[sdiff.LeftIndex + j];
						if (char.IsWhiteSpace(lr) || delimiters.IndexOf(lr) != -1)
						{
							insideWord = false;
							break;
						}
					}
					if (!insideWord)
					{
						continue;
					}
					// Both neighbours must not end or begin at a delimiter on the side facing this
					// run; a missing neighbour at either end of the list is accepted.
					if (i == 0 || !FirstOrLastCharIsDelimiter(delimiters, sdiffs[i - 1], l, r, false))
					{
						if (i == sdiffs.Count - 1 || !FirstOrLastCharIsDelimiter(delimiters, sdiffs[i + 1], l, r, true))
						{
							sdiff.DisplayType = SequenceEditType.Changed;
						}
					}
				}
			}
		}
		for (int i = 0; i < sdiffs.Count; i++)
		{
			StringEdit sdiff = sdiffs[i];
			// Needs more than two characters on each side and no trailing whitespace on either
			// side.
			if (sdiff.DiffType == SequenceEditType.Changed && sdiff.LeftLength > 2 && sdiff.RightLength > 2 && !char.IsWhiteSpace(l[sdiff.LeftIndex + sdiff.LeftLength - 1]) && !char.IsWhiteSpace(r[sdiff.RightIndex + sdiff.RightLength - 1]))
			{
				if (i > 0)
				{
					// Expand backward to include adjacent delimiter
					StringEdit prev = sdiffs[i - 1];
					// When the previous match's last character is not a delimiter but the one
					// before it is, that last character moves from the match into this edit on
					// both sides.
					if (prev.LeftLength > 0 && prev.RightLength > 0 && prev.DiffType == SequenceEditType.Match && !FirstOrLastCharIsDelimiter(delimiters, prev, l, r, false) && FirstOrLastCharIsDelimiter(delimiters, prev, l, r, false, -1))
					{
						prev.LeftLength--;
						prev.RightLength--;
						sdiff.LeftIndex--;
						sdiff.RightIndex--;
						sdiff.LeftLength++;
						sdiff.RightLength++;
					}
				}
				if (i < sdiffs.Count - 1)
				{
					// Expand forward to include adjacent delimiter
					StringEdit next = sdiffs[i + 1];
					// The forward case works the same way: the next match's first character moves
					// into this edit when the character after it is a delimiter.
					if (next.LeftLength > 0 && next.RightLength > 0 && next.DiffType == SequenceEditType.Match && !FirstOrLastCharIsDelimiter(delimiters, next, l, r, true) && FirstOrLastCharIsDelimiter(delimiters, next, l, r, true, 1))
					{
						next.LeftIndex++;
						next.RightIndex++;
						next.LeftLength--;
						next.RightLength--;
						sdiff.LeftLength++;
						sdiff.RightLength++;
					}
				}
			}
		}
	}

	/// <summary>
	/// Picks the edit's first or last character on each side, shifted by offset, and requires both
	/// sides to pass; a position outside the string also passes. For an edit at left 4 with length
	/// 3, checking the last character with offset -1 reads left index 5.
	/// </summary>
	static bool FirstOrLastCharIsDelimiter(string delimiters, StringEdit edit, string l, string r, bool checkFirst, int offset = 0)
	{
		int leftIndex = edit.LeftIndex + (checkFirst ? 0 : (edit.LeftLength - 1)) + offset;
		int rightIndex = edit.RightIndex + (checkFirst ? 0 : (edit.RightLength - 1)) + offset;
		return (leftIndex < 0 || leftIndex >= l.Length || IsDelimiter(l[leftIndex], delimiters)) && (rightIndex < 0 || rightIndex >= r.Length || IsDelimiter(r[rightIndex], delimiters));
	}

	/// <summary>
	/// Whitespace, or any character found by ordinal search in the delimiter string.
	/// </summary>
	static bool IsDelimiter(char c, string delimiters) => char.IsWhiteSpace(c) || delimiters.IndexOf(c, StringComparison.Ordinal) != -1;

	/// <summary>
	/// Builds a unified-style listing of a run of edits as plain text and as HTML. OnlyInLeft gives
	/// "- " left lines, OnlyInRight gives "+ " right lines, and Changed gives both, left
	/// first; Match and all other types give the left lines with no prefix. A one-line change from
	/// "a=1" to "a=2" comes out as "- a=1" then "+ a=2".
	/// </summary>
	public void GetStringRepresentation(int editIndex, int editsCount, out string text, out string html)
	{
		StringBuilder textBuilder = new(512);
		StringBuilder htmlBuilder = new(1024);
		htmlBuilder.AppendLine("<div>");
		for (int i = 0; i < editsCount; i++)
		{
			LineEdit edit = Edits[editIndex + i];
			// Null entries in the list are skipped.
			if (edit == null)
			{
				continue;
			}
			string prefixLeft = null;
			string prefixRight = null;
			switch (edit.DisplayType)
			{
				case SequenceEditType.OnlyInLeft: prefixLeft = "- "; break;
				case SequenceEditType.OnlyInRight: prefixRight = "+ "; break;
				case SequenceEditType.Changed: prefixLeft = "- "; prefixRight = "+ "; break;
				case SequenceEditType.Match:
				// Any other type, including Processing, leaves prefixRight null, so only its left
				// lines appear, without a prefix.
				default: prefixLeft = ""; break;
			}
			if (prefixLeft != null)
			{
				for (int j = 0; j < edit.LeftLength; j++)
				{
					// Trailing whitespace is trimmed from each line before it is added to either
					// output.
					string lineText = Left.GetText(edit.LeftIndex + j, edit.LeftIndex + j).TrimEnd();
					if (prefixLeft.Length > 0)
					{
						textBuilder.AppendLine(prefixLeft + lineText);
						htmlBuilder.AppendLine("<span style=\"color:red\">" + prefixLeft + WebUtility.HtmlEncode(lineText) + "</span><br/>");
					}
					else
					{
						textBuilder.AppendLine(lineText);
						htmlBuilder.AppendLine(WebUtility.HtmlEncode(lineText) + "<br/>");
					}
				}
			}
			if (prefixRight != null)
			{
				for (int j = 0; j < edit.RightLength; j++)
				{
					string lineText = Right.GetText(edit.RightIndex + j, edit.RightIndex + j).TrimEnd();
					if (prefixRight.Length > 0)
					{
						textBuilder.AppendLine(prefixRight + lineText);
						// Removed lines are red spans, added lines green spans, and every line
						// ends with a br tag inside a single div.
						htmlBuilder.AppendLine("<span style=\"color:#0bbc0b\">" + prefixRight + WebUtility.HtmlEncode(lineText) + "</span><br/>");
					}
					else
					{
						textBuilder.AppendLine(lineText);
						htmlBuilder.AppendLine(WebUtility.HtmlEncode(lineText) + "<br/>");
					}
				}
			}
		}
		htmlBuilder.AppendLine("</div>");
		text = textBuilder.ToString();
		html = htmlBuilder.ToString();
	}

	[System.Diagnostics.Conditional("DEBUG")]
	public void Validate()
	{
	}
}
