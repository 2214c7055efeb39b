/*
 * Receives AvalonEdit's per-line notifications for one side of a comparison and replays them on
 * ComparisonText once the edit finishes. During a change, inserted and removed line indexes and
 * lines whose length changed are buffered. ChangeComplete then applies removals before inserts,
 * repaints both editors' backgrounds, the splitter and the thumbnail, and recomputes column widths
 * for changed lines. The line-count hooks always notify the owner first, and most hooks skip their
 * work while the comparison document reports an operation in progress.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using DiffCore;
using Lidgren.Core;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace Diffinity
{
    internal sealed class LineTracker : ILineTracker
    {
        private readonly ComparisonText m_text;
        private readonly DiffTabControl m_owner;
        private readonly bool m_isLeft;

        /// <summary>
        /// Indexes stored here are 0-based, one less than AvalonEdit's line numbers; ChangeComplete
        /// empties all three collections.
        /// </summary>
        private readonly FastList<int> m_linesAdded = new FastList<int>(64);
        private readonly FastList<int> m_linesRemoved = new FastList<int>(64);
        private readonly HashSet<int> m_modifiedLines = new HashSet<int>();

        internal LineTracker(ComparisonText text, bool isLeft, DiffTabControl owner)
        {
            m_text = text; m_isLeft = isLeft; m_owner = owner;
        }

        public void BeforeRemoveLine(DocumentLine line)
        {
            m_owner.OnTextLineCountChanged(m_isLeft);

            if (m_owner.Doc.InProgress != OperationInProgress.None)
            {
                return;
            }

            MainWindow win = (Application.Current as App).Win;

            int lineNumber = line.LineNumber - 1;

            int caretColumn = m_text.IsLeft ? m_owner.LeftTextEditor.TextArea.Caret.Column : m_owner.RightTextEditor.TextArea.Caret.Column;
            if (win.LastPressedKey == Key.Delete && caretColumn == 1)
            {
                --lineNumber;
            }

            m_linesRemoved.Add(lineNumber);
        }

        public void SetLineLength(DocumentLine line, int newTotalLength)
        {
            ComparisonDocument doc = m_owner.Doc;

            // Unlike the other hooks, this one keeps recording during any operation other than
            // reloading and copying edits.
            if (doc.InProgress == OperationInProgress.Reloading || doc.InProgress == OperationInProgress.CopyEdits)
            {
                return;
            }

            m_modifiedLines.Add(line.LineNumber - 1);

            SequenceEdit? diffLine = m_isLeft ? doc.GetEditFromLeftLineNumber(line.LineNumber - 1, false) : doc.GetEditFromRightLineNumber(line.LineNumber - 1, false);
            // Only lines inside an edit of type Changed are added to ModifiedEdits; other lines
            // are tracked for column width alone.
            if (diffLine != null && diffLine.DiffType == SequenceEditType.Changed)
            {
                m_text.ModifiedEdits.Add(diffLine);
            }
        }

        public void LineInserted(DocumentLine insertionPos, DocumentLine newLine)
        {
            m_owner.OnTextLineCountChanged(m_isLeft);

            if (m_owner.Doc.InProgress != OperationInProgress.None)
            {
                return;
            }

            int index = insertionPos.LineNumber - 1;

            m_linesAdded.Add(index);
        }

        public void RebuildDocument()
        {
            m_owner.OnTextLineCountChanged(m_isLeft);

            ComparisonDocument doc = m_owner.Doc;

            if (doc.InProgress != OperationInProgress.None)
            {
                return;
            }

            // Instead of buffering lines, this hook requests a full rediff through the document
            // flag.
            doc.ForceRediffTriggeredByAvalonEdit = true;
        }

        public void ChangeComplete(DocumentChangeEventArgs e)
        {
            if (m_owner.Doc.InProgress != OperationInProgress.None)
            {
                return;
            }

            if (m_linesAdded.Count > 0 || m_linesRemoved.Count > 0)
            {
                // All removals are applied before any inserts, as the editor reports a replace's
                // removed lines before its inserted ones, each list in the order the hooks
                // recorded them.
                foreach (int removed in m_linesRemoved.ReadOnlySpan)
                {
                    m_text.LineRemoved(removed);
                }
                m_linesRemoved.Clear();

                foreach (int added in m_linesAdded.ReadOnlySpan)
                {
                    m_text.LineInserted(added);
                }
                m_linesAdded.Clear();

                m_owner.LeftTextEditor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
                m_owner.RightTextEditor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);

                m_owner.UpdateSplitter();

                m_owner.Thumbnail.Update(false);
            }

            if (m_modifiedLines.Count > 0)
            {
                var editor = m_isLeft ? m_owner.LeftTextEditor : m_owner.RightTextEditor;
                foreach (int index in m_modifiedLines)
                {
                    // Each modified line is re-read from the editor after the change, so its final
                    // text sets the maximum columns.
                    string[] lines = ComparisonDocument.ExtractLines(editor.Document, index, index);
                    m_text.UpdateMaxColumns(lines, true);
                }
                m_modifiedLines.Clear();
            }

            // When a change removed nothing and its insertion is now the whole text, as when 500
            // characters go into an empty editor (TextLength 500 equals InsertionLength 500), the
            // rediff flag set by RebuildDocument is cleared.
            if (e.RemovalLength == 0 && e.InsertionLength > 0 &&
                (m_isLeft ? m_owner.LeftTextEditor : m_owner.RightTextEditor).Document.TextLength == e.InsertionLength)
            {
                m_owner.Doc.ForceRediffTriggeredByAvalonEdit = false;
            }
        }
    }
}
