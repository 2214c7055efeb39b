/*
 * Highlights character-level changes and, optionally, whitespace glyphs in a view pane that shows
 * one side of a diff. The owner sets Edits and LineDelimiter before rendering. Draw applies the
 * same Edits to every visual line and reuses DiffLineBackgroundRenderer.DrawWhitespaceCharacters.
 */
using System;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Utils;
using System.Windows;
using Diffinity;
using DiffCore;
using System.Collections.Generic;
using Lidgren.Core;

namespace Diffinity
{
	public sealed class DiffLineViewPaneBackgroundRenderer : IBackgroundRenderer
	{
		readonly bool m_isLeft;
		readonly DiffTabControl m_owner;

		public KnownLayer Layer => KnownLayer.Background;

		public FormattedText LineDelimiter { get; set; }
		/// <summary>
		/// Character spans of this side to shade, with offsets read as visual columns of each line;
		/// null or empty draws no highlights.
		/// </summary>
		public IList<StringEdit> Edits { get; set; }

		public DiffLineViewPaneBackgroundRenderer(bool isLeft, DiffTabControl owner)
		{
			m_isLeft = isLeft;
			m_owner = owner;
		}

		public void Draw(TextView textView, DrawingContext drawingContext)
		{
			if (!textView.VisualLinesValid)
				return;

			var s = (System.Windows.Application.Current as App).Settings;

			foreach (var visLine in textView.VisualLines)
			{
				if (Edits != null && Edits.Count > 0)
				{
					var changeBrush = ColorManager.ChangeCharacterBrush;
					foreach (StringEdit sub in Edits)
					{
						if (sub.DisplayType == SequenceEditType.Match)
							continue;

						var index = m_isLeft ? sub.LeftIndex : sub.RightIndex;
						var myCount = m_isLeft ? sub.LeftLength : sub.RightLength;

						foreach (Rect r in BackgroundGeometryBuilder.GetRectsFromVisualSegment(textView, visLine, index, index + myCount))
						{
							// Uses the same pixel snapping as the main renderer, except that y is
							// rounded up rather than to the nearest pixel; width is kept at least
							// 2.
							Rect g = new Rect(Math.Floor(r.X), Math.Ceiling(r.Y), Math.Floor(r.Width), Math.Floor(r.Height));
							g.Width = MathUtils.Max(2, g.Width);
							drawingContext.DrawRectangle(changeBrush, null, g);
						}
					}
				}
			}

			// Either setting turns glyphs on here, and LineDelimiter, when set, adds the
			// line-ending glyph. The left side draws into ViewPaneTop and the right into
			// ViewPaneBottom.
			if (s.ShowWhitespaceCharacters || s.ShowWhitespaceCharactersInDiffPane)
			{
				DiffLineBackgroundRenderer.DrawWhitespaceCharacters(textView, drawingContext, m_isLeft ? m_owner.ViewPaneTop : m_owner.ViewPaneBottom, LineDelimiter);
			}
        }
	}
}
