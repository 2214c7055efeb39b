/*
 * Paints the strip between the two editor panes into a bitmap that serves as the splitter's image
 * brush, linking each changed block's position in the left pane to its position in the right. For
 * every visible block boundary, Update computes a top pixel in each pane from the line index, line
 * height and scroll offset. For each pixel column it then blends from the left y to the right y
 * with SmoothStep, so the boundaries are drawn as curves. Each column is filled top to bottom with
 * the colour of the block above and a border colour at each boundary. OnSizeChanged records the
 * new height, and Update reallocates the bitmap only when the size differs. m_visibleEdits is
 * reused on every call, and its LastPixel carries each boundary's y from one column to the next.
 */
using Lidgren.Core;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DiffCore;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;

namespace Diffinity
{
	public sealed partial class SplitterIndicator
	{
		readonly DiffTabControl m_owner;

		/// <summary>
		/// Current bitmap size; m_newHeight is the requested height, which Update applies on its
		/// next run.
		/// </summary>
		int m_height;
		int m_width;
		int m_newHeight;
		WriteableBitmap m_bitmap;
		int[] m_buffer;

		/// <summary>
		/// Boundaries drawn this pass, in top-to-bottom order, ending with an entry for the end of
		/// the last edit.
		/// </summary>
		readonly FastList<VisibleEdit> m_visibleEdits = new FastList<VisibleEdit>(32);

		public SplitterIndicator(DiffTabControl owner)
		{
			m_owner = owner;
		}

		public void OnSizeChanged()
		{
			m_newHeight = (int)m_owner.TheGridSplitter.ActualHeight;
			Update();
		}

		void CreateBitmap(int height, int width)
		{
			// Reallocating only on a size change keeps the same bitmap and buffer across ordinary
			// redraws.
			if (m_height == height && m_width == width)
				return;

			// A zero height keeps the old bitmap and size, so m_height still differs from
			// m_newHeight and the next Update tries again.
			if (height > 0)
			{
				// Bgra32 at 96 dpi makes each int in m_buffer one pixel, stored row by row, with
				// width ints per row.
				m_bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
				m_buffer = new int[width * height];
				((ImageBrush)m_owner.TheGridSplitter.Background).ImageSource = m_bitmap;
				m_height = height;
				m_width = width;
			}
		}

		public void Update()
		{
			var doc = m_owner.Doc;
			TextView leftView = m_owner.LeftTextEditor.TextArea.TextView;
			TextView rightView = m_owner.RightTextEditor.TextArea.TextView;
			// Both views need laid-out visual lines for their scroll offsets and line heights to
			// be meaningful, so nothing is drawn before the first layout.
			if (!leftView.VisualLinesValid || leftView.VisualLines.Count < 1 || !rightView.VisualLinesValid || rightView.VisualLines.Count < 1)
				return;

			if (m_height != m_newHeight || m_width != SplitterWidth)
				CreateBitmap(m_newHeight, (int)SplitterWidth);

			if (m_bitmap == null)
				return;

			double leftYOffset = Math.Round(leftView.ScrollOffset.Y);
			double rightYOffset = Math.Round(rightView.ScrollOffset.Y);
			FastList<LineEdit> edits = doc.Edits;

			m_visibleEdits.Clear();
			double lineHeight = leftView.DefaultLineHeight;
			// With at most one edit, a single boundary far above the top means that edit's colour
			// fills the whole strip.
			if (edits.Count <= 1)
			{
				ref VisibleEdit ve = ref m_visibleEdits.Add();
				ve.Edit = edits.Count < 1 ? null : edits[0];
				ve.LeftStart = -10000; // some value that will set the entire width
				ve.RightStart = -10000;
			}
			else
			{
				for (int e = 0; e < edits.Count; e++)
				{
					LineEdit edit = edits[e];
					VisibleEdit ve;
					ve.LeftStart = (edit.LeftIndex * lineHeight) - leftYOffset - 1;
					ve.RightStart = (edit.RightIndex * lineHeight) - rightYOffset - 1;

					// Edits are walked in order, and the walk stops at the first one that starts
					// below the strip in both panes.
					if (ve.LeftStart > m_height && ve.RightStart > m_height)
						break;

					ve.Edit = edit;
					ve.EditIndex = e;
					ve.LastPixel = (int)Math.Round(ve.LeftStart);
					// Among edits that start above the top in both panes, only the latest is kept,
					// because it supplies the colour at the top of the strip.
					if (ve.LeftStart < 0 && ve.RightStart < 0 && m_visibleEdits.Count > 0)
					{
						// Replace item on top
						m_visibleEdits.RemoveAt(m_visibleEdits.Count - 1);
					}
					m_visibleEdits.Add(ref ve);
				}
			}

			// add last edit so we can calculate colors between m_visibleEdits[m_visibleEdits.Count - 1] and this edit
			if (edits.Count > 0)
			{
				// End boundary of the last edit, with a null Edit, so the area below it gets the
				// unchanged colours.
				LineEdit le = edits[edits.Count - 1];
				ref VisibleEdit ve = ref m_visibleEdits.Add();
				ve.Edit = null;
				ve.LeftStart = ((le.LeftIndex + le.LeftLength) * lineHeight) - leftYOffset - 1;
				ve.RightStart = ((le.RightIndex + le.RightLength) * lineHeight) - rightYOffset - 1;
				ve.LastPixel = (int)Math.Round(ve.LeftStart);
			}

			for (int x = 0; x < SplitterWidth; x++)
			{
				// 0 at the left edge rising toward 1 at the right, for example x = 30 with a width
				// of 60 gives 0.5.
				double yShiftPercent = (double)x / SplitterWidth;

				int colorBase = GetColor(m_visibleEdits[0], x);
				int y = 0;
				// selected edit starts at the very top; mark the top pixel
				if (doc.SelectedEditsIndex <= 0 && doc.SelectedEditsCount > 0 && leftYOffset == 0 && rightYOffset == 0)
				{
					m_buffer[x + (y * m_width)] = ColorManager.SelectedEditBorderColor;
					y++;
				}
				// When borderEdits is 2, the offset below makes the border line one pixel thicker.
				int colorBorder = GetBorderColor(doc, m_visibleEdits.ReadOnlySpan, 0, x, out int borderEdits);
				for (int iVisibleEdit = 1; iVisibleEdit < m_visibleEdits.Count; iVisibleEdit++)
				{
					ref VisibleEdit ve = ref m_visibleEdits.Span[iVisibleEdit];

					var yValue = (int)Math.Round(MathUtils.SmoothStep(ve.LeftStart, ve.RightStart, yShiftPercent));
					// ditch last edit or null edits
					var isSelectedEdit = (!(ve.Edit is null)) && ve.EditIndex == doc.SelectedEditsIndex + doc.SelectedEditsCount - 1;

					int offset = (borderEdits == 2) ? 1 : 0;

					// The three branches compare this column's y with the previous column's y and
					// fill the vertical gap between them with border colour, so steep curves stay
					// connected.
					if (yValue == ve.LastPixel)
					{
						for (; y <= yValue + offset && y < m_height; y++)
						{
							int index = x + (y * m_width);
							if (y >= ve.LastPixel)
							{
								// A selected edit that is empty on one side has a block height of
								// zero there, so the single border pixel at that side's y is drawn
								// in the selection colour.
								if ((yValue == (int)ve.LeftStart) && (ve.LeftStart > ve.RightStart) && isSelectedEdit && ve.Edit.LeftLength == 0)
									m_buffer[index] = ColorManager.SelectedEditBorderColor;
								else if ((yValue == (int)ve.RightStart) && !(ve.LeftStart == ve.RightStart) && isSelectedEdit && ve.Edit.RightLength == 0)
									m_buffer[index] = ColorManager.SelectedEditBorderColor;
								else
									m_buffer[index] = colorBorder;
							}
							else
								m_buffer[index] = colorBase;
						}
					}
					else if (yValue < ve.LastPixel)
					{
						for (; y <= ve.LastPixel && y < m_height; y++)
						{
							int index = x + (y * m_width);
							if (y + offset > yValue)
							{
								if ((yValue == (int)(ve.LeftStart - 1)) && (ve.LeftStart > ve.RightStart) && isSelectedEdit && ve.Edit.LeftLength == 0)
								{
									m_buffer[index] = ColorManager.SelectedEditBorderColor;
								}
								else
									m_buffer[index] = colorBorder;
							}
							else
							{
								m_buffer[index] = colorBase;
							}
						}
					}
					else
					{
						for (; y < yValue + offset && y < m_height; y++)
						{
							int index = x + (y * m_width);
							if (y >= ve.LastPixel)
								m_buffer[index] = colorBorder;
							else
								m_buffer[index] = colorBase;
						}
					}
					// The next column compares its y against this value.
					ve.LastPixel = yValue;

					m_visibleEdits[iVisibleEdit] = ve;

					colorBase = GetColor(ve, x);
					colorBorder = GetBorderColor(doc, m_visibleEdits.ReadOnlySpan, iVisibleEdit, x, out borderEdits);
				}

				// fill the rest of the column with color_base
				for (; y < m_height; y++)
				{
					var index = x + (y * m_width);
					m_buffer[index] = colorBase;
				}
			}

			// Copies the whole buffer in one call, using the bitmap's own row stride.
			m_bitmap.WritePixels(
				new Int32Rect(0, 0, m_width, m_height),
				m_buffer,
				m_bitmap.BackBufferStride,
				0);
		}


		static int GetColor(in VisibleEdit ve, int x)
		{
			// Unchanged areas get the splitter colour in the middle and the text background in the
			// 6 px margins on each side, for example x 0–5 and 54–59 when the width is 60.
			if (ve.Edit == null || ve.Edit.DisplayType == SequenceEditType.Match)
			{
				const float indicatorWidth = 6;
				float rightIndicatorStart = SplitterWidth - indicatorWidth;

				bool withinIndicatorArea = x >= indicatorWidth && x < rightIndicatorStart;
				return withinIndicatorArea ? ColorManager.SplitterColor : ColorManager.TextBackgroundColor;
			}

			// Changed blocks use the darker diff colour in the middle and the regular diff colour
			// in the margins.
			bool withinIndicatorArea2 = x >= 6 && x < SplitterWidth - 6;
			if (withinIndicatorArea2)
				return ColorManager.DiffTypeColorsDarker[(int)ve.Edit.DisplayType];
			else
				return ColorManager.DiffTypeColors[(int)ve.Edit.DisplayType];
		}

		/// <summary>
		/// Colour of the boundary line between visible edit index and the one after it, and in
		/// borderEdits how many of the two are non-matching blocks that draw a border (2 makes the
		/// caller draw the line a pixel thicker). The top of the first or bottom of the last
		/// selected edit takes the selection colour; a boundary between two matches gets the
		/// plain colour.
		/// </summary>
		static int GetBorderColor(ComparisonDocument doc, ReadOnlySpan<VisibleEdit> edits, int index, int x, out int borderEdits)
		{
			ref readonly VisibleEdit above = ref edits[index];
			bool hasBelow = index + 1 < edits.Length;
			LineEdit belowEdit = hasBelow ? edits[index + 1].Edit : null;
			bool aboveBorder = above.Edit != null && above.Edit.DisplayType != SequenceEditType.Match;
			bool belowBorder = belowEdit != null && belowEdit.DisplayType != SequenceEditType.Match;
			borderEdits = (aboveBorder ? 1 : 0) + (belowBorder ? 1 : 0);

			if (doc.SelectedEditsCount > 0)
			{
				int lastSelected = doc.SelectedEditsIndex + doc.SelectedEditsCount - 1;
				if ((above.Edit != null && above.EditIndex == lastSelected) || (belowEdit != null && edits[index + 1].EditIndex == doc.SelectedEditsIndex))
					return ColorManager.SelectedEditBorderColor;
			}

			if (borderEdits == 0)
				return GetColor(above, x);

			var type = belowBorder ? belowEdit.DisplayType : above.Edit.DisplayType;
			return ColorManager.BlendIntColors(ColorManager.DiffTypeColorsDarker[(int)type], unchecked((int)0xFF000000), 0.8);
		}

		/// <summary>
		/// A single width shared by all instances; Update recreates the bitmap when it no longer
		/// matches.
		/// </summary>
		public static float SplitterWidth = 60.0f;
	}

}
