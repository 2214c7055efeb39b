/*
 * Renders a pixel map of both compared documents into a WriteableBitmap and shows it as this
 * Image's source. Update maps document lines to pixel rows in one of two ways: it samples one line
 * per row, or it merges several lines into a row by keeping the highest color value. It bakes each
 * row with DrawLine into m_bakedThumbnail. It then copies that array into m_buffer and draws the
 * selected-edit outline and the visible-region indicators on top before writing m_buffer to the
 * bitmap. Because the baked array is kept, passing onlyUpdateIndicator true skips the line scan.
 * The visible-line getters return values computed by the latest Update.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using Diffinity;
using DiffCore;
using Lidgren.Core;

namespace Diffinity
{
	public sealed class ThumbnailScroll : Image
	{
		/// <summary>
		/// Supplies the document, both text editors, both highlight sets and the ThumbGrid whose
		/// height bounds the bitmap.
		/// </summary>
		private readonly DiffTabControl m_owner;
		private WriteableBitmap m_bitmap;
		/// <summary>
		/// Size of the current bitmap, which CreateBitmap compares against so it can skip
		/// allocating the same size again.
		/// </summary>
		private int m_height = 0, m_width = 0;
		/// <summary>
		/// Total non-column pixels per row: DrawLine writes 3 + (W-2) + (gap+6) + (W-2) + 3 = 2W +
		/// gap + 8, which equals GetTotalImageWidth, so every row fills exactly m_width pixels.
		/// </summary>
		private const int m_margins = 8;
		/// <summary>
		/// Target bitmap height; -1 until set, then capped in Update by the content height.
		/// </summary>
		private int m_newHeight = -1;
		/// <summary>
		/// Diff colors and highlights only, without overlays, so an indicator-only update can start
		/// again from this array.
		/// </summary>
		private int[] m_bakedThumbnail;
		/// <summary>
		/// Working copy that receives the overlays and is written to the bitmap; it is always
		/// allocated with the same size as m_bakedThumbnail.
		/// </summary>
		private int[] m_buffer;
		/// <summary>
		/// Width of each document column; 32 until SetWidth recomputes it.
		/// </summary>
		private int m_editMarkerWidth = 32;
		private int m_leftRightMarkerSpace = 6;

		/// <summary>
		/// Fractional line numbers of the editor viewports, clamped to [0, line count] of each
		/// side.
		/// </summary>
		double m_leftFirstVisibleLine, m_leftLastVisibleLine;
		double m_rightFirstVisibleLine, m_rightLastVisibleLine;

		public ThumbnailScroll(DiffTabControl owner)
		{
			m_owner = owner;
			HorizontalAlignment = HorizontalAlignment.Center;
			VerticalAlignment = VerticalAlignment.Top;
			// With no stretch and nearest-neighbor, aliased rendering, each array int appears as
			// one crisp device pixel.
			Stretch = Stretch.None;

			SnapsToDevicePixels = true;
			// With the default sizes this is 8 + 32 + 6 + 32 = 78 pixels.
			Width = GetTotalImageWidth();
			RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);
			RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
		}

		/// <summary>
		/// Splits the width into two equal columns and a gap. For example, 100 becomes 92 after
		/// margins, giving a gap of 92*6/100 = 5. Since 92 - 5 = 87 is odd, the gap becomes 6 and
		/// each column is 43, so the total is again 100. It then rebakes.
		/// </summary>
		public void SetWidth(int width)
		{
			width -= m_margins;
			if (width < 4) //Avoid crashing with tiny window 
				return;

			// space between the two preview panes is 6% of the total
			m_leftRightMarkerSpace = (width * 6) / 100;
			// Caps the gap at 10 pixels however wide the control gets.
			m_leftRightMarkerSpace = Math.Min(m_leftRightMarkerSpace, 10);
			// This is so both preview sides are the same width
			if ((width - m_leftRightMarkerSpace) % 2 != 0)
				m_leftRightMarkerSpace++;
			// Keeps the sum exact: 2 * column + gap is always width - m_margins here.
			m_editMarkerWidth = (width - m_leftRightMarkerSpace) / 2;
			Width = GetTotalImageWidth();
			Update(false);
		}

		private int GetTotalImageWidth()
		{
			return m_margins + m_editMarkerWidth + m_leftRightMarkerSpace + m_editMarkerWidth;
		}

		public double GetFirstVisibleLine(bool left)
		{
			return left ? m_leftFirstVisibleLine : m_rightFirstVisibleLine;
		}

		public double GetLastVisibleLine(bool left)
		{
			return left ? m_leftLastVisibleLine : m_rightLastVisibleLine;
		}

		private enum InThumbStatus
		{
			BeforeThumb,
			InThumb,
			AfterThumb
		}

		public void OnParentSizeChanged(double newHeight)
		{
			// Stores the parent height minus 12 pixels. Update replaces it with
			// ThumbGrid.ActualHeight whenever that is a valid number of at least 1.
			m_newHeight = (int)newHeight - 2 * 6;
		}

		private void CreateBitmap(int height, int width)
		{
			// Zero or negative sizes keep the old bitmap, and the same size keeps it too, so
			// buffers and source are only replaced on a real resize.
			if (height <= 0 || width <= 0)
				return;
			if (height == m_height && width == m_width)
				return;
			m_width = width;
			m_height = height;

			// Bgra32 means each int in the pixel arrays is one pixel.
			m_bitmap = new WriteableBitmap(m_width, m_height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
			Source = m_bitmap;
		}

		/// <summary>
		/// Writes one full row of m_width pixels starting at ptr and leaves ptr at the next row's
		/// start. Highlight x positions are scaled by x/max into the column, minus the marker
		/// width, plus 2. With W=43, lPix=5, max=100 and x=50, offset = 0.5*36 + 2 = 20. Offset 2
		/// lands on the column's first pixel, and the largest offset, W - lPix, ends on its last
		/// pixel.
		/// </summary>
		private void DrawLine(
			ref int ptr,
			ThumbColorType left,
			FastList<Highlight> leftHighlights,
			ThumbColorType right,
			FastList<Highlight> rightHighlights,
			float max,
			float lPix, float rPix)
		{
			var colors = ColorManager.ThumbColors;

			//Left margin
			var sideColor = colors[(int)ThumbColorType.Margin];
			m_bakedThumbnail[ptr++] = sideColor;
			m_bakedThumbnail[ptr++] = sideColor;
			m_bakedThumbnail[ptr++] = sideColor; //Separator

			// Each column is W-2 pixels wide: together with the 3 + 3 outer margins and gap + 6 in
			// the middle, the row width matches GetTotalImageWidth.
			int leftWidth = m_editMarkerWidth - 2;

			int leftColor = colors[(int)left];
			for (int i = 0; i < leftWidth; i++)
				m_bakedThumbnail[ptr++] = leftColor;

			if (leftHighlights != null)
			{
				for (int i = 0; i < leftHighlights.Count; i++)
				{
					float x = leftHighlights.ReadOnlySpan[i].HorizontalOffset;
					// After the left fill, ptr is at W+1, so ptr - W + offset indexes from pixel 1
					// of the row.
					int offset = (int)((x / max) * (m_editMarkerWidth - lPix - 2)) + 2;
					for (int px = 0; px < lPix; px++)
						m_bakedThumbnail[ptr - m_editMarkerWidth + offset + px] = colors[(int)ThumbColorType.EditHighlight];
				}
			}

			// Margin color in the middle
			for (int i = 0; i < m_leftRightMarkerSpace + 6; i++)
				m_bakedThumbnail[ptr++] = sideColor;

			//Right side
			for (int i = 0; i < leftWidth; i++)
				m_bakedThumbnail[ptr++] = colors[(int)right];

			if (rightHighlights != null)
			{
				var span = rightHighlights.ReadOnlySpan;
				for (int i = 0; i < span.Length; i++)
				{
					float x = span[i].HorizontalOffset;
					// After the right fill, ptr - W is W + gap + 5, so offset 2 again lands on the
					// right column's first pixel, W + gap + 7.
					int offset = (int)((x / max) * (m_editMarkerWidth - rPix - 2)) + 2;
					for (int px = 0; px < rPix; px++)
						m_bakedThumbnail[ptr - m_editMarkerWidth + offset + px] = colors[(int)ThumbColorType.EditHighlight];
				}
			}

			//Right margin
			m_bakedThumbnail[ptr++] = sideColor; //Separator
			m_bakedThumbnail[ptr++] = sideColor;
			m_bakedThumbnail[ptr++] = sideColor;
		}

		/// <summary>
		/// Rebuilds the baked rows unless only the indicator is requested and the baked array still
		/// fits. It then always copies into m_buffer, draws the selected edit and both viewport
		/// indicators, and writes the result.
		/// </summary>
		public void Update(bool onlyUpdateIndicator)
		{
			App app = System.Windows.Application.Current as App;
			var doc = m_owner.Doc;
			// Both sides share one vertical scale, based on the longer document.
			int totalLines = Math.Max(doc.Left.LinesCount, doc.Right.LinesCount);

			double height = m_owner.ThumbGrid.ActualHeight;
			if (!double.IsNaN(height) && height >= 1)
				m_newHeight = (int)height;

			//Adjust for changes in size of either control or contents of the control
			int totalWidth = GetTotalImageWidth();
			int desiredHeight = (int)(totalLines * m_owner.LeftTextEditor.TextArea.TextView.DefaultLineHeight);
			// A short document never stretches: 20 lines at 16 pixels cap the bitmap at 320 rows.
			m_newHeight = Math.Min(desiredHeight, m_newHeight);
			if (m_height != m_newHeight || m_width != totalWidth)
				CreateBitmap(m_newHeight, totalWidth);

			if (m_bitmap is null)
				return;
			// Lines per pixel row. Below 1 there are more rows than lines, so rows sample lines;
			// otherwise lines are merged into rows.
			float lineCountScale = (float)totalLines / (float)m_height;
			float pixelsPerLine = (float)m_height / (float)totalLines;
			var pixelCount = m_height * m_width;
			// A missing or resized baked array forces a full rebuild, since overlays would
			// otherwise copy stale data.
			if (m_bakedThumbnail == null || m_bakedThumbnail.Length != pixelCount)
				onlyUpdateIndicator = false;

			float max = doc.MaxColumns;
			float leftWidth = (float)(m_owner.LeftTextEditor.TextArea.ActualWidth / MathUtils.Max(m_owner.LeftTextEditor.TextArea.TextView.WideSpaceWidth, 1));
			float rightWidth = (float)(m_owner.RightTextEditor.TextArea.ActualWidth / MathUtils.Max(m_owner.RightTextEditor.TextArea.TextView.WideSpaceWidth, 1));
			// Highlight positions are normalized by the widest of the document's columns and the
			// character capacity of each editor's visible area.
			max = MathUtils.Max(leftWidth, max);
			max = MathUtils.Max(rightWidth, max);

			string left = m_owner.LeftStringHighlights.String;
			string right = m_owner.RightStringHighlights.String;
			int leftLength = left?.Length ?? 0;
			int rightLength = right?.Length ?? 0;

			float leftMarkerMaxWidth = leftLength / max * 2;
			float rightMarkerMaxWidth = rightLength / max * 2;
			// The marker width follows the highlighted string's share of max, doubled, plus 2,
			// capped at the column. For length 10, max 100 and W 43: ceil(0.2 * 43) + 2 = 11
			// pixels.
			float leftPixels = MathUtils.Min(m_editMarkerWidth, (int)Math.Ceiling(leftMarkerMaxWidth * m_editMarkerWidth) + 2);
			float rightPixels = MathUtils.Min(m_editMarkerWidth, (int)Math.Ceiling(rightMarkerMaxWidth * m_editMarkerWidth) + 2);
			if (!onlyUpdateIndicator)
			{
				if (m_bakedThumbnail == null || m_bakedThumbnail.Length != pixelCount)
				{
					m_bakedThumbnail = new int[pixelCount];
					m_buffer = new int[pixelCount];
				}

				var leftStringHighlights = m_owner.LeftStringHighlights;
				var rightStringHighlights = m_owner.RightStringHighlights;
				bool drawSelectionHighlighting = app.Settings.SelectionHighlightingInThumbnail;

				//Pack colors into 32-bit words & write to bitmap
				if (lineCountScale < 1.0f) // More pixels than there are lines to draw - assume scroll offset in incremental file steps. 
				{
					ThumbColorType leftColor = ThumbColorType.Processing;
					ThumbColorType rightColor = ThumbColorType.Processing;
					int lastClampedY = -1;
					int ptr = 0;
					FastList<Highlight> highlightsForLineL = null;
					FastList<Highlight> highlightsForLineR = null;
					FastList<Highlight> aboveL = new FastList<Highlight>(4);
					FastList<Highlight> aboveR = new FastList<Highlight>(4);

					for (int y = 0; y < m_height; y++)
					{
						int clampedY = (int)(lineCountScale * y);
						if (clampedY != lastClampedY)
						{
							leftColor = doc.GetLeftThumbColor(clampedY);
							rightColor = doc.GetRightThumbColor(clampedY);

							if (drawSelectionHighlighting)
							{
								highlightsForLineL = leftStringHighlights.GetHighlightsForLine(clampedY);
								highlightsForLineR = rightStringHighlights.GetHighlightsForLine(clampedY);
							}
							lastClampedY = clampedY;
						}

						if (aboveL != null || aboveR != null)
						{
							if (highlightsForLineL != null)
								aboveL.AddRange(highlightsForLineL);
							if (highlightsForLineR != null)
								aboveR.AddRange(highlightsForLineR);

							// Draws the current line's highlights together with those carried from
							// the previous row, so a highlight also appears one row below its
							// line's last row.
							DrawLine(ref ptr, leftColor, aboveL, rightColor, aboveR, max, leftPixels, rightPixels);
						}
						else 
							DrawLine(ref ptr, leftColor, highlightsForLineL, rightColor, highlightsForLineR, max, leftPixels, rightPixels);

						// Resets the carried set to the current line's highlights for the next
						// row.
						aboveL.Clear();
						if (highlightsForLineL != null)
							aboveL.AddRange(highlightsForLineL);

						aboveR.Clear();
						if (highlightsForLineR != null)
							aboveR.AddRange(highlightsForLineR);
					}
				}
				else //Less lines than pixels, need to combine colors from multiple texture lines for each thumbnail line - scroll offset inside the line
				{
					ThumbColorType leftThumbColor = ThumbColorType.Match;
					ThumbColorType rightThumbColor = ThumbColorType.Match;

					int lastWritePos = 0, ptr = 0;
					var highlightsForLineAccumulationL = new FastList<Highlight>(4);
					var highlightsForLineAccumulationR = new FastList<Highlight>(4);

					var highlightsForLineL = new FastList<Highlight>(4);
					var highlightsForLineR = new FastList<Highlight>(4);

					for (int i = 0; i < totalLines; i++)
					{
						int clampLine = (int)(pixelsPerLine * i);

						// Getting highlights for current line in texture, if we're doing highlight drawing
						if (drawSelectionHighlighting)
						{
							var hl = leftStringHighlights.GetHighlightsForLine(i);
							if (hl != null)
								highlightsForLineAccumulationL.AddRange(hl);

							hl = rightStringHighlights.GetHighlightsForLine(i);
							if (hl != null)
								highlightsForLineAccumulationR.AddRange(hl);
						}

						// Rounding can reach m_height, so the index is kept on the last row.
						clampLine = MathUtils.Clamp(clampLine, 0, m_height - 1);

						// Is current line future texture line that belongs to the future thumbnail line than one currently being drawn?
						if (clampLine > lastWritePos)
						{
							// write last write
							highlightsForLineL.AddRange(highlightsForLineAccumulationL);
							highlightsForLineR.AddRange(highlightsForLineAccumulationR);

							// The row drawn here holds the lines gathered since the last write.
							// Its highlight list also still holds the previous group's highlights,
							// from the swapped-in list.
							DrawLine(ref ptr, leftThumbColor, highlightsForLineL, rightThumbColor, highlightsForLineR, max, leftPixels, rightPixels);

							// Colors restart at Match so the next row only reflects its own lines;
							// line i is merged below after this write.
							leftThumbColor = ThumbColorType.Match;
							rightThumbColor = ThumbColorType.Match;
							lastWritePos = clampLine;

							// Efficient swap of static size lists instead of creating new ones
							var swapL = highlightsForLineL;
							var swapR = highlightsForLineR;

							highlightsForLineL = highlightsForLineAccumulationL;
							highlightsForLineR = highlightsForLineAccumulationR;

							highlightsForLineAccumulationL = swapL;
							highlightsForLineAccumulationL.Clear();

							highlightsForLineAccumulationR = swapR;
							highlightsForLineAccumulationR.Clear();
						}

						//get occurance of various highlight types
						ThumbColorType leftType = doc.GetLeftThumbColor(i);
						ThumbColorType rightType = doc.GetRightThumbColor(i);

						//Proritize the "least matching" color. Don't just take last or first or whatever.
						//With so few pixels, need to get the least matching.
						leftThumbColor = (ThumbColorType)MathUtils.Max((byte)leftThumbColor, (byte)leftType);
						rightThumbColor = (ThumbColorType)MathUtils.Max((byte)rightThumbColor, (byte)rightType);
					}

					// The loop only writes when the row changes, so the final row is written here.
					DrawLine(ref ptr, leftThumbColor, highlightsForLineAccumulationL, rightThumbColor, highlightsForLineAccumulationR, max, leftPixels, rightPixels);
				}
			}

			var leftView = m_owner.LeftTextEditor.TextArea.TextView;
			var rightView = m_owner.RightTextEditor.TextArea.TextView;

			var leftDocLines = doc.Left.LinesCount;
			m_leftFirstVisibleLine = leftView.ScrollOffset.Y / leftView.DefaultLineHeight;
			m_leftFirstVisibleLine = Math.Max(0, Math.Min(leftDocLines, m_leftFirstVisibleLine));
			m_leftLastVisibleLine = (leftView.ScrollOffset.Y + leftView.ActualHeight) / leftView.DefaultLineHeight;
			m_leftLastVisibleLine = Math.Max(0, Math.Min(leftDocLines, m_leftLastVisibleLine));

			var rightDocLines = doc.Right.LinesCount;
			m_rightFirstVisibleLine = rightView.ScrollOffset.Y / rightView.DefaultLineHeight;
			m_rightFirstVisibleLine = Math.Max(0, Math.Min(rightDocLines, m_rightFirstVisibleLine));
			m_rightLastVisibleLine = (rightView.ScrollOffset.Y + rightView.ActualHeight) / rightView.DefaultLineHeight;
			m_rightLastVisibleLine = Math.Max(0, Math.Min(rightDocLines, m_rightLastVisibleLine));

			// -1000 marks "not found"; the checks at the overlay step skip any side whose start
			// stays negative.
			int startEditY = -1000, endEditY = -1000, startEditYRight = -1000, endEditYRight = -1000;
			if (doc.SelectedEditsCount > 0)
			{
				int selectedEditLeftStart = doc.Edits[doc.SelectedEditsIndex].LeftIndex;
				// The selection runs from the first selected edit's start to the last selected
				// edit's last line (index + length - 1); an edit at 10 with length 3 ends at 12.
				int selectedEditLeftEnd = doc.Edits[doc.SelectedEditsIndex + doc.SelectedEditsCount - 1].LeftIndex + doc.Edits[doc.SelectedEditsIndex + doc.SelectedEditsCount - 1].LeftLength - 1;

				int selectedEditRightStart = doc.Edits[doc.SelectedEditsIndex].RightIndex;
				int selectedEditRightEnd = doc.Edits[doc.SelectedEditsIndex + doc.SelectedEditsCount - 1].RightIndex + doc.Edits[doc.SelectedEditsIndex + doc.SelectedEditsCount - 1].RightLength - 1;

				// When sampling, the start is the first row that shows exactly the start line, and
				// the end is the last row whose line is at or before the end line. Every line has
				// at least one row here.
				if (lineCountScale < 1.0f)
				{
					for (int y = 0; y < m_height; y++)
					{
						int clampedY = (int)(lineCountScale * y);
						if (startEditY == -1000 && clampedY == selectedEditLeftStart)
							startEditY = y;
						if (startEditY != -1000 && clampedY <= selectedEditLeftEnd)
							endEditY = y;

						if (startEditYRight == -1000 && clampedY == selectedEditRightStart)
							startEditYRight = y;
						if (startEditYRight != -1000 && clampedY <= selectedEditRightEnd)
							endEditYRight = y;
					}
				}
				else
				{
					startEditY = (int)(pixelsPerLine * selectedEditLeftStart);
					endEditY = (int)(pixelsPerLine * selectedEditLeftEnd);

					startEditYRight = (int)(pixelsPerLine * selectedEditRightStart);
					endEditYRight = (int)(pixelsPerLine * selectedEditRightEnd);
				}
			}

			//Draw last, because always should be on top.
			int indicatorColor = ColorManager.ThumbColors[(int)ThumbColorType.Indicator];

			//Draw Selected Edit
			Buffer.BlockCopy(m_bakedThumbnail, 0, m_buffer, 0, m_bakedThumbnail.Length << 2);
			if (startEditY >= 0)
				DrawSelectedEdit(0, startEditY, endEditY);
			if (startEditYRight >= 0)
				DrawSelectedEdit(4 + m_editMarkerWidth + m_leftRightMarkerSpace, startEditYRight, endEditYRight);

			// Draw Indicator On Left Side
			int firstLeftVisibleLineY = (int)(pixelsPerLine * m_leftFirstVisibleLine);
			int lastLeftVisibleLineY = (int)(pixelsPerLine * m_leftLastVisibleLine);

			DrawIndicator(firstLeftVisibleLineY, lastLeftVisibleLineY, 0, indicatorColor);

			// Draw Indicator On Right Side
			int firstRightVisibleLineY = (int)(pixelsPerLine * m_rightFirstVisibleLine);
			int lastRightVisibleLineY = (int)(pixelsPerLine * m_rightLastVisibleLine);

			// Each indicator is W + 4 pixels wide, starting 3 pixels before its column and ending
			// 3 pixels after it.
			DrawIndicator(firstRightVisibleLineY, lastRightVisibleLineY, 4 + m_editMarkerWidth + m_leftRightMarkerSpace, indicatorColor);

			// The stride comes from the bitmap's back buffer and is in bytes per row.
			m_bitmap.WritePixels(new Int32Rect(0, 0, m_width, m_height), m_buffer, m_bitmap.BackBufferStride, 0);
		}

		/// <summary>
		/// Outlines rows start to end in m_buffer across the column's W-2 pixels: a top row, side
		/// pixels on the first and last column pixel, and a bottom row clamped to the last bitmap
		/// row. start 10 and end 14 give the top at 10, sides at 11 to 13 and the bottom at 14.
		/// </summary>
		private void DrawSelectedEdit(int sideOffset, int start, int end)
		{
			int selectedBorderColor = ColorManager.SelectedEditBorderColor;
			sideOffset += 3;

			//Draw top single pixel line
			if (start >= m_height) //Needed for safety.
				return;

			int i = start;
			int position = sideOffset + i * m_width;
			for (int j = 0; j < m_editMarkerWidth - 2; j++)
				m_buffer[position++] = selectedBorderColor;

			//Draw left & right line
			i++;
			for (; i < end; i++)
			{
				position = sideOffset + i * m_width;
				m_buffer[position] = selectedBorderColor;
				m_buffer[position + m_editMarkerWidth - 3] = selectedBorderColor;
				if (i > end)
					return;
			}

			//Draw bottom single pixel line
			position = sideOffset + MathUtils.Min(i, m_height - 1) * m_width;
			for (int j = 0; j < m_editMarkerWidth - 2; j++)
				m_buffer[position++] = selectedBorderColor;
		}

		/// <summary>
		/// Blends a band over rows start to end, widening it to at least three rows: start 20 and
		/// end 21 become 19 and 22. The top and bottom rows use a blend factor of at least 0.17,
		/// and inner rows use 0.065, both raised toward the left and right edges. With W=43, the
		/// width is 47, the fade edge is 5 pixels, and the step is 0.4/6, so pixel 0 gets about
		/// 0.398.
		/// </summary>
		private void DrawIndicator(int start, int end, int sideOffset, int indicatorColor)
		{
			start = MathUtils.Clamp(start, 0, m_height - 1);
			end = MathUtils.Clamp(end, 0, m_height - 1);
			if (end - start < 2)
			{
				start = MathUtils.Clamp(start - 1, 0, m_height - 1);
				end = MathUtils.Clamp(end + 1, 0, m_height - 1);
			}

			int indicatorWidth = m_editMarkerWidth + 4;
			int fadeEdge = MathUtils.Max((int)(indicatorWidth * 0.12), 2);
			double fadePerPixel = 0.4 / (fadeEdge + 1);

			//Top = blend with actual color
			int row = start * m_width + sideOffset;
			for (int i = 0; i < indicatorWidth; i++)
			{
				double blend = 0.065;
				if (i < fadeEdge)
					blend += (fadeEdge - i) * fadePerPixel;
				else if (i > indicatorWidth - 1 - fadeEdge)
					blend += (fadeEdge + 1 - (indicatorWidth - i)) * fadePerPixel;
				blend = MathUtils.Max(0.17, blend);
				m_buffer[row] = ColorManager.BlendIntColors(indicatorColor, m_buffer[row], blend);
				row++;
			}

			//Overlay a lighter version of the indicator across the rest of the indicator
			for (int y = start + 1; y <= end - 1; y++)
			{
				row = y * m_width + sideOffset;
				for (int i = 0; i < indicatorWidth; i++)
				{
					double blend = 0.065;
					if (i < fadeEdge)
						blend += (fadeEdge - i) * fadePerPixel;
					else if (i > indicatorWidth - 1 - fadeEdge)
						blend += (fadeEdge + 1 - (indicatorWidth - i)) * fadePerPixel;
					m_buffer[row] = ColorManager.BlendIntColors(indicatorColor, m_buffer[row], blend);
					row++;
				}
			}

			//Bottom = blend with actual color
			row = end * m_width + sideOffset;
			for (int i = 0; i < indicatorWidth; i++)
			{
				double blend = 0.065;
				if (i < fadeEdge)
					blend += (fadeEdge - i) * fadePerPixel;
				else if (i > indicatorWidth - 1 - fadeEdge)
					blend += (fadeEdge + 1 - (indicatorWidth - i)) * fadePerPixel;
				blend = MathUtils.Max(0.17, blend);
				m_buffer[row] = ColorManager.BlendIntColors(indicatorColor, m_buffer[row], blend);
				row++;
			}
		}
	}
}
