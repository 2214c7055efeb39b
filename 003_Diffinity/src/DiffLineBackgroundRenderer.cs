/*
 * Paints the diff shading behind one side of the comparison in an AvalonEdit text view. Draw walks
 * the line edits from the first visible line, fills each non-matching block and queues its border
 * lines. It then highlights changed characters on changed lines, optionally draws tab glyphs,
 * draws the queued borders, and finally frames the selected edits, so each layer sits over the
 * ones before it. The static members hold the tab and line-ending glyphs shared by every renderer.
 * UpdateWhitespaceCharacterStrings must run before any whitespace is drawn, and the view-pane
 * renderer reuses DrawWhitespaceCharacters and GetLineDelimiter.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Utils;
using Diffinity;
using DiffCore;
using Lidgren.Core;

namespace Diffinity
{
	public sealed class DiffLineBackgroundRenderer : IBackgroundRenderer
	{
		/// <summary>
		/// Chooses which side's indices of each edit this renderer reads: the Left fields when
		/// true, the Right fields otherwise.
		/// </summary>
		readonly bool m_isLeft;
		readonly DiffTabControl m_owner;
		/// <summary>
		/// Border lines queued during the block pass as (y, pen) pairs. The list is reused across
		/// Draw calls and cleared at the start of each, and the borders are drawn after the
		/// character highlights and tab glyphs so they are not covered.
		/// </summary>
		readonly FastList<Tuple<double, Pen>> m_bordersToDraw = new FastList<Tuple<double, Pen>>(8);

		public KnownLayer Layer => KnownLayer.Background;

		public DiffLineBackgroundRenderer(bool isLeft, DiffTabControl owner)
		{
			m_isLeft = isLeft;
			m_owner = owner;
		}

		public void Draw(TextView textView, DrawingContext drawingContext)
		{
			// Visual line positions cannot be used while AvalonEdit reports them invalid, so
			// nothing is drawn until then.
			if (!textView.VisualLinesValid)
				return;

			var app = (System.Windows.Application.Current as App);
			var doc = m_owner.Doc;
			var s = app.Settings;

			double fullLineHeight = textView.DefaultLineHeight;
			// Rounded so borders and rectangles land on whole pixels; every y below is made
			// view-relative by subtracting this.
			double topY = Math.Round(textView.ScrollOffset.Y);
            // Zero-based indices of the top and bottom visible lines, used to start the edit scan
            // and to clip blocks and selection borders.
            int firstLine = textView.GetDocumentLineByVisualTop(topY).LineNumber - 1;
			int lastLine = textView.GetDocumentLineByVisualTop(topY + textView.ActualHeight).LineNumber - 1;

			// Index of the edit covering the first visible line on this side, so edits above the
			// viewport are skipped.
			int index = m_isLeft ? doc.Left.GetEditIndex(firstLine) : doc.Right.GetEditIndex(firstLine);
			var textObj = m_isLeft ? doc.Left : doc.Right;

			m_bordersToDraw.Clear();
			// Bottom y of the last block or gap border queued; it lets adjoining Change blocks
			// share one border line.
			double lastBottomPos = -1;
			for (int i = index; i < doc.Edits.Count; ++i)
			{
				LineEdit edit = doc.Edits[i];
                var myType = edit.DisplayType;

                if (myType != SequenceEditType.Match)
				{
					int myIndex, myCount;

                    // A deletion has no lines on the right side, so the right pane marks only the
                    // gap, as one border at RightIndex times the line height. An insertion is
                    // shown the same way on the left.
                    if (myType == SequenceEditType.OnlyInLeft && !m_isLeft)
                    {
                        double pos = edit.RightIndex * fullLineHeight - topY;
                        m_bordersToDraw.Add(new Tuple<double, Pen>(pos, ColorManager.OnlyInLeftPen));
                        lastBottomPos = pos;
                        continue;
                    }
                    else if (myType == SequenceEditType.OnlyInRight && m_isLeft)
                    {
                        double pos = edit.LeftIndex * fullLineHeight - topY;
                        m_bordersToDraw.Add(new Tuple<double, Pen>(pos, ColorManager.OnlyInRightPen));
                        lastBottomPos = pos;
                        continue;
                    }

                    myIndex = m_isLeft ? edit.LeftIndex : edit.RightIndex;
					myCount = m_isLeft ? edit.LeftLength : edit.RightLength;
					// An edit with no lines on this side, or one that starts below the viewport,
					// ends the scan.
					if (myCount == 0 || myIndex > lastLine)
						break;

					DocumentLine startLine = textView.Document.GetLineByNumber(myIndex + 1);
					VisualLine vl = textView.GetOrConstructVisualLine(startLine);
					double start = vl.GetVisualPosition(1, VisualYPosition.LineTop).Y;

					int endMyIndex = Math.Min(myIndex + myCount - 1, lastLine);
					if (myIndex != endMyIndex)
					{
						DocumentLine endLine = textView.Document.GetLineByNumber(endMyIndex + 1);
						vl = textView.GetOrConstructVisualLine(endLine);
					}

					double end = vl.GetVisualPosition(1, VisualYPosition.LineBottom).Y;
					double length = end - start;

					// Brushes and pens are indexed by the edit's display type; a null brush means
					// that type gets neither a fill nor borders.
					var brush = ColorManager.DiffTypeBrushes[(int)edit.DisplayType];
					if (brush != null)
					{
						// Adjust by document offset
						start -= topY;
                        // Spanning x from -10 to 20000 covers the full width of the view at any
                        // horizontal scroll.
                        drawingContext.DrawRectangle(brush, null, new Rect(-10, start, 20000, length));
						double bottom = start + length;

						Pen thePen = ColorManager.DiffTypeBorderPens[(int)edit.DisplayType];
						// When a Change block's top is not below the previous bottom border, its
						// top border is skipped so the shared edge is drawn once. Other types
						// always get a top border.
						if (edit.DisplayType != SequenceEditType.Changed ||
							start > lastBottomPos + 1e-8)
						{
							m_bordersToDraw.Add(new Tuple<double, Pen>(start, thePen));
						}
						m_bordersToDraw.Add(new Tuple<double, Pen>(bottom, thePen));
						lastBottomPos = bottom;
					}
                }
            }

            // Draw character-by-character changes
            if (doc.Edits.Count > 0)
			{
				// Starts one below the first visible zero-based line because it is incremented at
				// the top of each pass; each visual line is taken as the next document line.
				int startLineNum = (textView.VisualLines.Count > 0 ? (textView.VisualLines[0].FirstDocumentLine.LineNumber - 2) : -1);
				var changeBrush = ColorManager.ChangeCharacterBrush;
				bool isLeft = m_isLeft;
                foreach (var visLine in textView.VisualLines)
				{
					++startLineNum;
					int editIndex = isLeft ? doc.Left.GetEditIndex(startLineNum) : doc.Right.GetEditIndex(startLineNum);
					// Only lines that belong to a Change edit carry character-level differences.
					LineEdit editOrNull = doc.Edits[editIndex];
                    if (editOrNull.DisplayType == SequenceEditType.Changed)
					{
                        // Get our string edits
                        StringEdit[] subEdits = textObj.GetStringEdits(startLineNum);
						if (subEdits == null || subEdits.Length == 0)
							continue;

						foreach (StringEdit sub in subEdits)
                        {
                            if (sub.DisplayType == SequenceEditType.Match)
                                continue;

                            var subIndex = isLeft ? sub.LeftIndex : sub.RightIndex;
                            var subLength = isLeft ? sub.LeftLength : sub.RightLength;

                            // Sub-edit offsets are used as visual columns within this line, and
                            // the segment may yield more than one rect.
                            foreach (Rect r in BackgroundGeometryBuilder.GetRectsFromVisualSegment(textView, visLine, subIndex, subIndex + subLength))
                            {
                                // Snapped to whole pixels, and any rect narrower than 2 after
                                // flooring is widened to 2; for example, width 0.6 floors to 0 and
                                // becomes 2.
                                Rect g = new Rect(Math.Floor(r.X), Math.Round(r.Y), Math.Floor(r.Width), Math.Floor(r.Height));
                                g.Width = Math.Max(2, g.Width);
                                drawingContext.DrawRectangle(changeBrush, null, g);
                            }
                        }
                    }
				}
			}

			if (s.ShowWhitespaceCharacters)
			{
				// Only tab glyphs are drawn here, since no line delimiter text is passed.
				DrawWhitespaceCharacters(textView, drawingContext, m_isLeft ? m_owner.LeftTextEditor : m_owner.RightTextEditor);
			}

            // Queued borders go on top of the fills, character highlights and tab glyphs.
            foreach (var(pos, pen) in m_bordersToDraw.ReadOnlySpan)
                drawingContext.DrawLine(pen, new Point(-10, pos), new Point(20000, pos));

            // Draw a border around current change block
            if (doc.SelectedEditsCount > 0)
            {
                var selectedPen = ColorManager.SelectedEditBorderPen;
                var firstEdit = doc.Edits[doc.SelectedEditsIndex];
                var lastEdit = doc.Edits[(doc.SelectedEditsIndex + doc.SelectedEditsCount) - 1];
                {
                    int lnum = m_isLeft ? firstEdit.LeftIndex : firstEdit.RightIndex;
                    if (lnum >= firstLine && lnum <= lastLine)
                    {
                        double start = (lnum * fullLineHeight) - topY;
                        drawingContext.DrawLine(selectedPen, new Point(-10, start), new Point(20000, start));
                    }
                }
                {
                    int lnum;
                    if (m_isLeft)
                    {
                        lnum = lastEdit.LeftIndex;
                        lnum += lastEdit.LeftLength - 1;
                    }
                    else
                    {
                        lnum = lastEdit.RightIndex;
                        lnum += lastEdit.RightLength - 1;
                    }
                    // For RightIndex 5 and RightLength 3, lnum is 7 and the line is drawn at 8
                    // line heights, the bottom of that line. A length of 0 puts it at the top of
                    // RightIndex, which is the gap.
                    if (lnum >= firstLine && lnum <= lastLine)
                    {
                        double start = ((lnum + 1) * fullLineHeight) - topY;
                        drawingContext.DrawLine(selectedPen, new Point(-10, start), new Point(20000, start));
                    }
                }
            }

            DebugDrawLockedBlocks(textView, drawingContext);
		}

		/// <summary>
		/// Compiled out of non-DEBUG builds together with its call. When
		/// SettingsData.DebugRenderLockedBlocks is set, it draws a yellow line at the top of each
		/// locked block whose line lies in the owner's visible range.
		/// </summary>
		[Conditional("DEBUG")]
		void DebugDrawLockedBlocks(TextView textView, DrawingContext drawingContext)
		{
			var doc = m_owner.Doc;
			if (!SettingsData.DebugRenderLockedBlocks)
				return;

			m_owner.GetVisibleLines(m_isLeft, out int begin, out int end);

			double fullLineHeight = textView.DefaultLineHeight;
			double topY = Math.Round(textView.ScrollOffset.Y);
			Pen p = new Pen(new SolidColorBrush(Colors.Yellow), 2);
			foreach (var lb in doc.LockedBlocks)
			{
				int line = m_isLeft ? lb.LeftLineNumber : lb.RightLineNumber;
				if (line >= begin && line <= end)
				{
					double posl = (line * fullLineHeight) - topY;
					drawingContext.DrawLine(p, new Point(-10, posl), new Point(20000, posl));
				}
			}
		}

		/// <summary>
		/// Glyphs shared by all renderers; they stay null until UpdateWhitespaceCharacterStrings
		/// builds them.
		/// </summary>
		static FormattedText s_tabFormattedText;
		static FormattedText s_eolWinFormattedText;
		static FormattedText s_eolUnixFormattedText;
		static FormattedText s_eolMacFormattedText;
		static FormattedText s_eolUnknownFormattedText;
		static FormattedText s_eolUnicodeSeperatorFormattedText;
		static FormattedText s_eolUnicodeParagraphFormattedText;

		/// <summary>
		/// Rebuilds every glyph for the given font, using the main window's DPI and the
		/// non-printable brush. It must run before whitespace is drawn, and again when the font
		/// changes, so the glyphs match the text.
		/// </summary>
		public static void UpdateWhitespaceCharacterStrings(FontFamily fontFamily, double fontSize)
		{
			var typeface = new Typeface(fontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
			var pixelsPerDip = VisualTreeHelper.GetDpi((System.Windows.Application.Current as App).Win).PixelsPerDip;
			s_tabFormattedText = new FormattedText("»", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, fontSize, ColorManager.NonPrintableCharacterBrush, pixelsPerDip);
			s_eolWinFormattedText = new FormattedText("¶", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, fontSize, ColorManager.NonPrintableCharacterBrush, pixelsPerDip);
			s_eolUnixFormattedText = new FormattedText("\\n", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, fontSize, ColorManager.NonPrintableCharacterBrush, pixelsPerDip);
			s_eolMacFormattedText = new FormattedText("\\r", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, fontSize, ColorManager.NonPrintableCharacterBrush, pixelsPerDip);
			s_eolUnknownFormattedText = new FormattedText("?", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, fontSize, ColorManager.NonPrintableCharacterBrush, pixelsPerDip);
			s_eolUnicodeSeperatorFormattedText = new FormattedText("␤", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, fontSize, ColorManager.NonPrintableCharacterBrush, pixelsPerDip);
			s_eolUnicodeParagraphFormattedText = new FormattedText("⏎", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, typeface, fontSize, ColorManager.NonPrintableCharacterBrush, pixelsPerDip);
		}

		public static FormattedText GetLineDelimiter(DocumentLine line, TextDocument document)
		{
			FormattedText eolFormattedText;
			// Classifies the ending by its length and, for a single character, by the character
			// just after the line's text. No ending gives null, any two-character ending gives the
			// Windows glyph, an unrecognized single character falls back to the \r glyph, and
			// longer endings give "?".
			switch (line.DelimiterLength)
			{
				case 0:
					eolFormattedText = null;
					break;
				case 1:
					switch (document.GetCharAt(line.Offset + line.Length))
					{
						case '\r':
							eolFormattedText = s_eolMacFormattedText;
							break;
						case '\n':
							eolFormattedText = s_eolUnixFormattedText;
							break;
						case '\u2028':
							eolFormattedText = s_eolUnicodeSeperatorFormattedText;
							break;
						case '\u2029':
							eolFormattedText = s_eolUnicodeParagraphFormattedText;
							break;
						default:
							eolFormattedText = s_eolMacFormattedText;
							break;
					}
					break;
				case 2:
					eolFormattedText = s_eolWinFormattedText;
					break;
				default:
					eolFormattedText = s_eolUnknownFormattedText;
					break;
			}
			return eolFormattedText;
		}

		/// <summary>
		/// Draws » at every tab of each visible line, then the given line-ending glyph after the
		/// last character when one is passed.
		/// </summary>
		public static void DrawWhitespaceCharacters(TextView textView, DrawingContext drawingContext, TextEditor editor, FormattedText lineDelimiterText = null)
		{
			const char tab = '\t';

			if (textView.VisualLines.Count > 0)
			{
				var offsetX = textView.ScrollOffset.X;
				var offsetY = textView.ScrollOffset.Y;

				var document = editor.Document;
				// Zero-based index of the first visible line; it advances once per visual line.
				int documentLineNumber = textView.VisualLines[0].FirstDocumentLine.LineNumber - 1;
				foreach (var visualLine in textView.VisualLines)
				{
					var documentLine = document.Lines[documentLineNumber++];
					// Slices this line's characters, excluding its ending, out of the document
					// text.
					var characters = document.Text.AsSpan(documentLine.Offset, documentLine.Length);
                    int lineLen = characters.Length;

					for (int i = 0; i < lineLen; ++i)
                    {
						if (characters[i] == tab)
                        {
                            // Visual positions are document-relative, so the scroll offset is
                            // subtracted to get view coordinates.
                            Point pos = visualLine.GetVisualPosition(i, VisualYPosition.TextTop);
							Point position = new Point(pos.X - offsetX, pos.Y - offsetY);
							drawingContext.DrawText(s_tabFormattedText, position);
						}
					}

					if (lineDelimiterText != null)
                    {
                        // Column lineLen is just past the last character, where the line ending
                        // begins.
                        Point pos = visualLine.GetVisualPosition(lineLen, VisualYPosition.TextTop);
						Point position = new Point(pos.X - offsetX, pos.Y - offsetY);
						drawingContext.DrawText(lineDelimiterText, position);
					}
				}
			}
		}
	}
}
