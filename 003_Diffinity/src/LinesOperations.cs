/*
 * Rewrites a block of lines in an AvalonEdit document in place. The block's lines are optionally
 * sorted through an index comparer, filtered by emptiness, substring and duplicate rules, and
 * rejoined with the document's own delimiter. The text before and after the block is copied around
 * the result unchanged, the whole document is replaced in one update, and the rewritten block is
 * left selected.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ICSharpCode.AvalonEdit.Document;

namespace Diffinity
{
    #region Internal Stuff

    public static class LinesOperations
    {
        internal static string GetLineDelimiterForEditor(TextDocument textDoc)
        {
            // Only the first line is inspected, so a document with mixed endings gets that first
            // ending on every rewritten line; a single-line document has no delimiter and falls
            // back to the platform newline.
            DocumentLine line = textDoc.Lines[0];
            if (line.DelimiterLength > 0)
            {
                return textDoc.GetText(line.Offset + line.Length, line.DelimiterLength);
            }
            else
            {
                return Environment.NewLine;
            }
        }

        internal static void SortAndFilterLines(ComparisonText text, SortLinesOptions options, int firstLine, int linesCount, string removeLinesContainingString, string removeLinesNotContainingString)
        {
            TextDocument avaDoc = text.GetAvalonDocument();
            avaDoc.BeginUpdate();

            // Sorting works on positions 0..linesCount-1 within the block rather than on strings,
            // and the comparer fetches each line's text on demand.
            List<int> indexes = new List<int>(linesCount);
            for (int i = 0; i < linesCount; ++i)
            {
                indexes.Add(i);
            }
            if ((options & SortLinesOptions.SortAlphabetically) != 0)
            {
                indexes.Sort(new SortLineComparer(avaDoc, firstLine, options));
            }

            bool removeEmptyLines = (options & SortLinesOptions.RemoveEmptyLines) != 0;
            bool removeDuplicates = (options & SortLinesOptions.RemoveDuplicates) != 0;
            bool ignoreCasing = (options & SortLinesOptions.IgnoreCasing) != 0;
            bool removeContaining = !String.IsNullOrEmpty(removeLinesContainingString);
            bool removeNotContaining = !String.IsNullOrEmpty(removeLinesNotContainingString);
            int offset = avaDoc.GetOffset(firstLine, 0);
            // lastOffset is the start of the first line after the block, or Int32.MaxValue when
            // the block holds the last line; e.g. 10 lines with firstLine 3 and linesCount 8 gives
            // 11 > 10, so there is no tail.
            int lastOffset = firstLine + linesCount > avaDoc.LineCount ? Int32.MaxValue : avaDoc.GetOffset(firstLine + linesCount, 0);
            StringBuilder newText = new StringBuilder(avaDoc.Text.Length + linesCount);
            string lineDelimiter = GetLineDelimiterForEditor(avaDoc);

            int lineOffset = firstLine - 1;
            // The prefix is every line above the block, so it is copied only when firstLine is
            // above 1.
            if (lineOffset > 0 && offset > 0)
            {
                newText.Append(avaDoc.GetText(0, offset));
            }
            // Duplicates use the same case rule as the sort, so with IgnoreCasing Foo and foo
            // count as one line and the first reached in output order is kept.
            HashSet<string> added = new HashSet<string>(ignoreCasing ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

            for (int ind = 0; ind < indexes.Count; ++ind)
            {
                DocumentLine line = avaDoc.GetLineByNumber(lineOffset + indexes[ind] + 1);
                string lineText = avaDoc.Text.Substring(line.Offset, line.Length);
                // A line dropped by any filter never enters the duplicate set; the substring tests
                // are ordinal and case-sensitive whatever IgnoreCasing says.
                if (removeEmptyLines && String.IsNullOrWhiteSpace(lineText))
                {
                    continue;
                }
                if (removeContaining && lineText.Contains(removeLinesContainingString))
                {
                    continue;
                }
                if (removeNotContaining && !lineText.Contains(removeLinesNotContainingString))
                {
                    continue;
                }

                if (removeDuplicates)
                {
                    if (added.Contains(lineText))
                    {
                        continue;
                    }
                    added.Add(lineText);
                }
                newText.Append(lineText + lineDelimiter);
            }

            // Every kept line got a trailing delimiter; the last one is left out of the selection
            // and, when the block's last line had no break, out of the text.
            int delimSubLength = newText.Length >= lineDelimiter.Length ? lineDelimiter.Length : 0;
            int selectionLen;
            if (lastOffset <= avaDoc.TextLength)
            {
                // With a 20-character prefix and kept lines a, b, c joined by CRLF, newText is 29
                // long and selectionLen is 29 - 20 - 2 = 7, covering a through c.
                selectionLen = newText.Length - offset - delimSubLength;
                newText.Append(avaDoc.GetText(lastOffset, avaDoc.TextLength - lastOffset));
                avaDoc.Text = newText.ToString();
            }
            else
            {
                string lastStr = newText.ToString();
                lastStr = lastStr.Substring(0, lastStr.Length - delimSubLength);
                selectionLen = lastStr.Length - offset;
                avaDoc.Text = lastStr;
            }

            avaDoc.EndUpdate();
            // If every line was filtered out, selectionLen can come out negative, so it is clamped
            // to an empty selection at the block start.
            text.TextEditor.Select(offset, Math.Max(selectionLen, 0));
        }

        private class SortLineComparer : IComparer<int>
        {
            private SortLinesOptions m_options;
            private int m_offset;
            private readonly TextDocument m_avaDoc;

            public SortLineComparer(TextDocument avaDoc, int offset, SortLinesOptions options)
            {
                m_offset = offset;
                m_avaDoc = avaDoc;
                m_options = options;
            }
            /// <summary>
            /// a and b are block positions, made into line numbers by adding the block's first
            /// line; IgnoreStartingWhitespace affects only the comparison, so output keeps its
            /// indentation, and Reverse negates the ordinal result.
            /// </summary>
            public int Compare(int a, int b)
            {
                DocumentLine lineA = m_avaDoc.GetLineByNumber(m_offset + a);
                DocumentLine lineB = m_avaDoc.GetLineByNumber(m_offset + b);
                ReadOnlySpan<char> spanA = m_avaDoc.Text.AsSpan(lineA.Offset, lineA.Length);
                ReadOnlySpan<char> spanB = m_avaDoc.Text.AsSpan(lineB.Offset, lineB.Length);
                bool ignoreCase = (m_options & SortLinesOptions.IgnoreCasing) != 0;
                bool ignoreStartWS = (m_options & SortLinesOptions.IgnoreStartingWhitespace) != 0;
                bool reverse = (m_options & SortLinesOptions.Reverse) != 0;
                int cmp;
                if (ignoreStartWS)
                {
                    cmp = spanA.TrimStart().CompareTo(spanB.TrimStart(), ignoreCase
                        ? StringComparison.OrdinalIgnoreCase
                        : StringComparison.Ordinal);
                }
                else
                {
                    cmp = spanA.CompareTo(spanB, ignoreCase
                        ? StringComparison.OrdinalIgnoreCase
                        : StringComparison.Ordinal);
                }

                return reverse ? -cmp : cmp;
            }
        }
    }

    #endregion
}
