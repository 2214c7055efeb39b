// Stands in for AvalonEdit's document model (ICSharpCode.AvalonEdit.Document): a text kept as lines
// with their delimiters, change events, line trackers, undo and character classes.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;

namespace ICSharpCode.AvalonEdit.Document
{
	/// <summary>
	/// One line of a TextDocument. Offset and Length cover the text without the delimiter; the
	/// last line has DelimiterLength 0. LineNumber counts from 1.
	/// </summary>
	public sealed class DocumentLine
	{
		public int Offset { get; internal set; }
		public int Length { get; internal set; }
		public int DelimiterLength { get; internal set; }
		public int LineNumber { get; internal set; }
		public int EndOffset => Offset + Length;
		public int TotalLength => Length + DelimiterLength;
	}

	public class DocumentChangeEventArgs : EventArgs
	{
		public DocumentChangeEventArgs(int offset, string removedText, string insertedText)
		{
			Offset = offset;
			RemovedText = removedText ?? "";
			InsertedText = insertedText ?? "";
		}

		public int Offset { get; }
		public string RemovedText { get; }
		public string InsertedText { get; }
		public int RemovalLength => RemovedText.Length;
		public int InsertionLength => InsertedText.Length;
	}

	/// <summary>
	/// Told about every change to a document's lines. For a change, the line holding its start is
	/// kept (SetLineLength), the following lines it spans are removed one by one (each while it is
	/// the line right after the kept one), and new lines are inserted after it in order. A change
	/// covering the whole text calls RebuildDocument instead. ChangeComplete follows every change.
	/// </summary>
	public interface ILineTracker
	{
		void BeforeRemoveLine(DocumentLine line);
		void SetLineLength(DocumentLine line, int newTotalLength);
		void LineInserted(DocumentLine insertionPos, DocumentLine newLine);
		void RebuildDocument();
		void ChangeComplete(DocumentChangeEventArgs e);
	}

	public sealed class TextDocument
	{
		private string m_text = "";
		private readonly List<DocumentLine> m_lines = new List<DocumentLine>();
		private readonly ReadOnlyCollection<DocumentLine> m_readOnlyLines;
		private int m_updateDepth;
		private bool m_changedInUpdate;

		public TextDocument() : this("")
		{
		}

		public TextDocument(string text)
		{
			m_readOnlyLines = m_lines.AsReadOnly();
			UndoStack = new UndoStack(this);
			m_text = text ?? "";
			m_lines.AddRange(ParseLines(m_text, 0, m_text.Length, 0, true));
		}

		public event EventHandler<DocumentChangeEventArgs> Changing;
		public event EventHandler<DocumentChangeEventArgs> Changed;
		/// <summary>Raised after a change, or once at the end of an update that changed the text.</summary>
		public event EventHandler TextChanged;

		public IList<ILineTracker> LineTrackers { get; } = new List<ILineTracker>();
		public UndoStack UndoStack { get; }
		public IList<DocumentLine> Lines => m_readOnlyLines;
		public int LineCount => m_lines.Count;
		public int TextLength => m_text.Length;

		/// <summary>Setting replaces the whole text (undoable) and has the trackers rebuild.</summary>
		public string Text
		{
			get { return m_text; }
			set { Change(0, m_text.Length, value ?? "", true); }
		}

		public DocumentLine GetLineByNumber(int number)
		{
			return m_lines[number - 1];
		}

		public DocumentLine GetLineByOffset(int offset)
		{
			return m_lines[LineIndexAt(offset)];
		}

		/// <summary>Column counts from 1; columns below 1 give the line start, columns past the end its EndOffset.</summary>
		public int GetOffset(int line, int column)
		{
			DocumentLine docLine = GetLineByNumber(line);
			if (column <= 0)
				return docLine.Offset;
			return docLine.Offset + Math.Min(column - 1, docLine.Length);
		}

		public string GetText(int offset, int length)
		{
			return m_text.Substring(offset, length);
		}

		public char GetCharAt(int offset)
		{
			return m_text[offset];
		}

		public void Insert(int offset, string text) => Replace(offset, 0, text);

		public void Replace(int offset, int length, string text) => Change(offset, length, text ?? "", offset == 0 && length == m_text.Length);

		/// <summary>Groups changes into one undo step and one TextChanged; calls nest.</summary>
		public void BeginUpdate()
		{
			++m_updateDepth;
		}

		public void EndUpdate()
		{
			if (m_updateDepth == 0)
				throw new InvalidOperationException("EndUpdate without BeginUpdate");
			if (--m_updateDepth > 0)
				return;
			UndoStack.EndGroup();
			if (m_changedInUpdate)
			{
				m_changedInUpdate = false;
				TextChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		internal bool IsInUpdate => m_updateDepth > 0;

		/// <summary>Index of the line whose text or delimiter holds offset (the last line for the end).</summary>
		private int LineIndexAt(int offset)
		{
			int lo = 0, hi = m_lines.Count - 1;
			while (lo < hi)
			{
				int mid = (lo + hi + 1) / 2;
				if (m_lines[mid].Offset <= offset)
					lo = mid;
				else
					hi = mid - 1;
			}
			return lo;
		}

		/// <summary>Splits text[start..end) into lines; the part after the last delimiter is a line only when the range holds the last line.</summary>
		private static List<DocumentLine> ParseLines(string text, int start, int end, int firstIndex, bool holdsLastLine)
		{
			var lines = new List<DocumentLine>();
			int lineStart = start;
			for (int i = start; i < end; i++)
			{
				char c = text[i];
				int delimiter = 0;
				if (c == '\r')
					delimiter = i + 1 < text.Length && text[i + 1] == '\n' ? 2 : 1;
				else if (c == '\n' || c == '\u2028' || c == '\u2029')
					delimiter = 1;
				if (delimiter > 0)
				{
					lines.Add(new DocumentLine { Offset = lineStart, Length = i - lineStart, DelimiterLength = delimiter, LineNumber = firstIndex + lines.Count + 1 });
					i += delimiter - 1;
					lineStart = i + 1;
				}
			}
			if (holdsLastLine)
				lines.Add(new DocumentLine { Offset = lineStart, Length = end - lineStart, LineNumber = firstIndex + lines.Count + 1 });
			return lines;
		}

		private void Change(int offset, int length, string text, bool wholeText)
		{
			if (length == 0 && text.Length == 0)
				return;
			var e = new DocumentChangeEventArgs(offset, m_text.Substring(offset, length), text);
			Changing?.Invoke(this, e);

			// Old lines first..last are replaced by the lines parsed from the changed region.
			int first = LineIndexAt(offset);
			int last = LineIndexAt(offset + length);
			int delta = text.Length - length;
			int regionEnd = m_lines[last].Offset + m_lines[last].TotalLength + delta;
			m_text = string.Concat(m_text.AsSpan(0, offset), text, m_text.AsSpan(offset + length));
			// A '\n' now following a lone '\r' joins the previous line's delimiter.
			if (first > 0 && m_lines[first].Offset < m_text.Length && m_text[m_lines[first].Offset] == '\n' &&
				m_lines[first - 1].DelimiterLength == 1 && m_text[m_lines[first - 1].EndOffset] == '\r')
			{
				--first;
			}
			List<DocumentLine> newLines = ParseLines(m_text, m_lines[first].Offset, regionEnd, first, last == m_lines.Count - 1);

			DocumentLine kept = m_lines[first];
			if (!wholeText)
			{
				for (int i = first + 1; i <= last; i++)
				{
					DocumentLine removed = m_lines[i];
					removed.LineNumber = first + 2;
					foreach (ILineTracker tracker in LineTrackers)
						tracker.BeforeRemoveLine(removed);
				}
				foreach (ILineTracker tracker in LineTrackers)
					tracker.SetLineLength(kept, newLines[0].TotalLength);
			}
			kept.Length = newLines[0].Length;
			kept.DelimiterLength = newLines[0].DelimiterLength;
			newLines[0] = kept;
			if (!wholeText)
			{
				for (int i = 1; i < newLines.Count; i++)
				{
					foreach (ILineTracker tracker in LineTrackers)
						tracker.LineInserted(newLines[i - 1], newLines[i]);
				}
			}

			m_lines.RemoveRange(first, last - first + 1);
			m_lines.InsertRange(first, newLines);
			for (int i = first + newLines.Count; i < m_lines.Count; i++)
			{
				m_lines[i].Offset += delta;
				m_lines[i].LineNumber = i + 1;
			}

			if (wholeText)
			{
				foreach (ILineTracker tracker in LineTrackers)
					tracker.RebuildDocument();
			}
			UndoStack.Push(e);
			foreach (ILineTracker tracker in LineTrackers)
				tracker.ChangeComplete(e);
			Changed?.Invoke(this, e);
			if (m_updateDepth > 0)
				m_changedInUpdate = true;
			else
				TextChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// Undo and redo of a document's changes; the changes of one BeginUpdate/EndUpdate form one
	/// step. IsOriginalFile tells whether the text is back at the point MarkAsOriginalFile marked.
	/// </summary>
	public sealed class UndoStack : INotifyPropertyChanged
	{
		private readonly TextDocument m_document;
		private readonly List<List<DocumentChangeEventArgs>> m_undo = new List<List<DocumentChangeEventArgs>>();
		private readonly List<List<DocumentChangeEventArgs>> m_redo = new List<List<DocumentChangeEventArgs>>();
		private List<DocumentChangeEventArgs> m_openGroup;
		/// <summary>Undo count at which the text is the original file, or -1 when no longer reachable.</summary>
		private int m_originalPosition;
		private bool m_applying;

		internal UndoStack(TextDocument document)
		{
			m_document = document;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public bool CanUndo => m_undo.Count > 0;
		public bool CanRedo => m_redo.Count > 0;
		public bool IsOriginalFile => m_originalPosition == m_undo.Count;

		public void MarkAsOriginalFile()
		{
			m_originalPosition = m_undo.Count;
			NotifyChanged();
		}

		public void ClearAll()
		{
			m_originalPosition = IsOriginalFile ? 0 : -1;
			m_undo.Clear();
			m_redo.Clear();
			m_openGroup = null;
			NotifyChanged();
		}

		public bool Undo()
		{
			if (!CanUndo)
				return false;
			List<DocumentChangeEventArgs> group = m_undo[m_undo.Count - 1];
			m_undo.RemoveAt(m_undo.Count - 1);
			Apply(group, true);
			m_redo.Add(group);
			NotifyChanged();
			return true;
		}

		public bool Redo()
		{
			if (!CanRedo)
				return false;
			List<DocumentChangeEventArgs> group = m_redo[m_redo.Count - 1];
			m_redo.RemoveAt(m_redo.Count - 1);
			Apply(group, false);
			m_undo.Add(group);
			NotifyChanged();
			return true;
		}

		private void Apply(List<DocumentChangeEventArgs> group, bool undo)
		{
			m_applying = true;
			m_document.BeginUpdate();
			try
			{
				if (undo)
				{
					for (int i = group.Count - 1; i >= 0; i--)
						m_document.Replace(group[i].Offset, group[i].InsertionLength, group[i].RemovedText);
				}
				else
				{
					foreach (DocumentChangeEventArgs e in group)
						m_document.Replace(e.Offset, e.RemovalLength, e.InsertedText);
				}
			}
			finally
			{
				m_document.EndUpdate();
				m_applying = false;
			}
		}

		internal void Push(DocumentChangeEventArgs e)
		{
			if (m_applying)
				return;
			if (m_openGroup == null)
			{
				// A new step drops the redo steps; an original state among them can't come back.
				if (m_originalPosition > m_undo.Count)
					m_originalPosition = -1;
				m_redo.Clear();
				m_openGroup = new List<DocumentChangeEventArgs>();
				m_undo.Add(m_openGroup);
			}
			m_openGroup.Add(e);
			if (!m_document.IsInUpdate)
				m_openGroup = null;
			NotifyChanged();
		}

		internal void EndGroup()
		{
			m_openGroup = null;
		}

		private void NotifyChanged()
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOriginalFile)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanUndo)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanRedo)));
		}
	}

	public enum CharacterClass
	{
		Other,
		Whitespace,
		IdentifierPart,
		LineTerminator,
		CombiningMark
	}

	public enum CaretPositioningMode
	{
		Normal,
		WordBorder,
		WordStart
	}

	public static class TextUtilities
	{
		public static CharacterClass GetCharacterClass(char c)
		{
			if (c == '\r' || c == '\n' || c == '\u2028' || c == '\u2029')
				return CharacterClass.LineTerminator;
			if (c == '_' || char.IsLetterOrDigit(c))
				return CharacterClass.IdentifierPart;
			if (char.IsWhiteSpace(c))
				return CharacterClass.Whitespace;
			UnicodeCategory category = char.GetUnicodeCategory(c);
			if (category == UnicodeCategory.NonSpacingMark || category == UnicodeCategory.SpacingCombiningMark || category == UnicodeCategory.EnclosingMark)
				return CharacterClass.CombiningMark;
			return CharacterClass.Other;
		}

		/// <summary>
		/// Whether a caret moving in the given mode stops between charBefore and charAfter. It
		/// never stops inside a surrogate pair or before a combining mark; WordBorder stops where
		/// the class changes, WordStart where a non-blank run begins.
		/// </summary>
		public static bool StopBetweenCharacters(CaretPositioningMode mode, CharacterClass classBefore, CharacterClass classAfter, char charBefore, char charAfter)
		{
			if (char.IsSurrogatePair(charBefore, charAfter) || classAfter == CharacterClass.CombiningMark)
				return false;
			switch (mode)
			{
				case CaretPositioningMode.WordBorder:
					return classBefore != classAfter;
				case CaretPositioningMode.WordStart:
					return classBefore != classAfter && classAfter != CharacterClass.Whitespace && classAfter != CharacterClass.LineTerminator;
				default:
					return true;
			}
		}
	}
}
