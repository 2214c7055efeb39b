// Stands in for AvalonEdit's rendering (ICSharpCode.AvalonEdit.Rendering): a plain text view with
// fixed-height lines and fixed-width columns, background renderers and visual lines.
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Utils;

namespace ICSharpCode.AvalonEdit.Rendering
{
	/// <summary>
	/// Only two layers here; AvalonEdit's KnownLayer also has Text and Caret, drawn after these.
	/// </summary>
	public enum KnownLayer
	{
		Background,
		Selection
	}

	public enum VisualYPosition
	{
		LineTop,
		TextTop,
		LineBottom
	}

	public interface IBackgroundRenderer
	{
		KnownLayer Layer { get; }
		void Draw(TextView textView, DrawingContext drawingContext);
	}

	/// <summary>One document line as laid out by a TextView; positions are relative to the document, not the scroll offset.</summary>
	public sealed class VisualLine
	{
		private readonly TextView m_textView;

		internal VisualLine(TextView textView, DocumentLine line)
		{
			m_textView = textView;
			FirstDocumentLine = line;
		}

		public DocumentLine FirstDocumentLine { get; }
		public double VisualTop => (FirstDocumentLine.LineNumber - 1) * m_textView.DefaultLineHeight;
		public double Height => m_textView.DefaultLineHeight;

		public Point GetVisualPosition(int visualColumn, VisualYPosition yPosition)
		{
			// Only LineBottom moves down. TextTop gives the line top here, unlike AvalonEdit,
			// where it is the top of the text within the line.
			double y = VisualTop + (yPosition == VisualYPosition.LineBottom ? Height : 0);
			return new Point(GetX(visualColumn), y);
		}

		internal double GetX(int visualColumn)
		{
			string text = m_textView.Document.GetText(FirstDocumentLine.Offset, FirstDocumentLine.Length);
			// Every column is WideSpaceWidth wide, with tabs stepped to their stops by
			// TextColumns. AvalonEdit instead measures the x position from the laid-out text line.
			return TextColumns.GetColumn(text, visualColumn, m_textView.IndentationSize) * m_textView.WideSpaceWidth;
		}
	}

	public static class BackgroundGeometryBuilder
	{
		/// <summary>Rectangles, in view coordinates, covering visual columns startVC..endVC of the line.</summary>
		public static IEnumerable<Rect> GetRectsFromVisualSegment(TextView textView, VisualLine line, int startVC, int endVC)
		{
			double left = line.GetX(startVC) - textView.ScrollOffset.X;
			double right = line.GetX(endVC) - textView.ScrollOffset.X;
			// Exactly one rectangle per line; AvalonEdit's builder can yield several, one per
			// wrapped row.
			yield return new Rect(left, line.VisualTop - textView.ScrollOffset.Y, Math.Max(0, right - left), line.Height);
		}
	}

	/// <summary>
	/// Draws the visible lines of a document: background renderers, the selection, the text and
	/// the caret. Every line is DefaultLineHeight high and every column WideSpaceWidth wide.
	/// </summary>
	public sealed class TextView : FrameworkElement
	{
		private TextDocument m_document;
		private Vector m_scrollOffset;
		private ReadOnlyCollection<VisualLine> m_visualLines;
		private int m_selectionAnchor;

		public TextView()
		{
			ClipToBounds = true;
			Focusable = false;
		}

		internal TextArea TextArea { get; set; }

		public TextDocument Document
		{
			get { return m_document; }
			set
			{
				if (m_document != null)
					m_document.Changed -= OnDocumentChanged;
				m_document = value;
				if (m_document != null)
					m_document.Changed += OnDocumentChanged;
				Redraw();
			}
		}

		public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();

		public event EventHandler ScrollOffsetChanged;

		public Vector ScrollOffset => m_scrollOffset;

		public double DefaultLineHeight => Math.Ceiling(FontSize * FontFamily.LineSpacing);

		public double WideSpaceWidth => new FormattedText("W", CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Typeface, FontSize, Brushes.Black, PixelsPerDip).WidthIncludingTrailingWhitespace;

		public double DocumentHeight => (m_document?.LineCount ?? 0) * DefaultLineHeight;

		public bool VisualLinesValid => m_document != null && ActualHeight > 0;

		/// <summary>Raised when the visible lines were built anew.</summary>
		public event EventHandler VisualLinesChanged;

		public ReadOnlyCollection<VisualLine> VisualLines
		{
			get
			{
				// Built on first read here; AvalonEdit's TextView instead throws
				// VisualLinesInvalidException when the lines are not valid.
				if (m_visualLines == null)
				{
					m_visualLines = BuildVisualLines();
					VisualLinesChanged?.Invoke(this, EventArgs.Empty);
				}
				return m_visualLines;
			}
		}

		private FontFamily FontFamily => TextElement.GetFontFamily(this);
		private double FontSize => TextElement.GetFontSize(this);
		private Typeface Typeface => new Typeface(FontFamily, TextElement.GetFontStyle(this), TextElement.GetFontWeight(this), TextElement.GetFontStretch(this));
		private double PixelsPerDip => VisualTreeHelper.GetDpi(this).PixelsPerDip;
		internal int IndentationSize => Math.Max(1, TextArea?.Options.IndentationSize ?? 4);

		public DocumentLine GetDocumentLineByVisualTop(double visualTop)
		{
			int index = (int)Math.Floor(visualTop / DefaultLineHeight);
			return m_document.GetLineByNumber(Math.Clamp(index, 0, m_document.LineCount - 1) + 1);
		}

		public double GetVisualTopByDocumentLine(int line) => (line - 1) * DefaultLineHeight;

		public VisualLine GetOrConstructVisualLine(DocumentLine documentLine)
		{
			foreach (VisualLine line in VisualLines)
			{
				if (line.FirstDocumentLine == documentLine)
					return line;
			}
			return new VisualLine(this, documentLine);
		}

		public void Redraw()
		{
			m_visualLines = null;
			InvalidateVisual();
		}

		public void InvalidateLayer(KnownLayer layer)
		{
			// The whole view is redrawn whichever layer is named; AvalonEdit invalidates only that
			// layer.
			InvalidateVisual();
		}

		internal void SetScrollOffset(Vector offset)
		{
			double maxY = Math.Max(0, DocumentHeight - ActualHeight);
			offset = new Vector(Math.Max(0, offset.X), Math.Clamp(offset.Y, 0, maxY));
			if (offset == m_scrollOffset)
				return;
			m_scrollOffset = offset;
			Redraw();
			ScrollOffsetChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>Scrolls the least needed to show the line.</summary>
		internal void MakeVisible(int lineNumber)
		{
			double top = GetVisualTopByDocumentLine(lineNumber);
			if (top < m_scrollOffset.Y)
				SetScrollOffset(new Vector(m_scrollOffset.X, top));
			else if (top + DefaultLineHeight > m_scrollOffset.Y + ActualHeight)
				SetScrollOffset(new Vector(m_scrollOffset.X, top + DefaultLineHeight - ActualHeight));
		}

		/// <summary>Document offset nearest to a point in view coordinates.</summary>
		internal int GetOffsetFromPoint(Point point)
		{
			DocumentLine line = GetDocumentLineByVisualTop(point.Y + m_scrollOffset.Y);
			string text = m_document.GetText(line.Offset, line.Length);
			double x = point.X + m_scrollOffset.X;
			int index = 0;
			while (index < text.Length && (TextColumns.GetColumn(text, index, IndentationSize) + TextColumns.GetColumn(text, index + 1, IndentationSize)) * WideSpaceWidth / 2 < x)
				++index;
			return line.Offset + index;
		}

		private void OnDocumentChanged(object sender, DocumentChangeEventArgs e)
		{
			Redraw();
		}

		private ReadOnlyCollection<VisualLine> BuildVisualLines()
		{
			var lines = new List<VisualLine>();
			if (m_document != null && ActualHeight > 0)
			{
				int first = GetDocumentLineByVisualTop(m_scrollOffset.Y).LineNumber;
				int last = GetDocumentLineByVisualTop(m_scrollOffset.Y + ActualHeight).LineNumber;
				for (int number = first; number <= last; number++)
					lines.Add(new VisualLine(this, m_document.GetLineByNumber(number)));
			}
			return lines.AsReadOnly();
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			m_visualLines = null;
			return base.ArrangeOverride(finalSize);
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
			if (m_document == null)
				return;
			ReadOnlyCollection<VisualLine> visualLines = VisualLines;
			DrawLayer(KnownLayer.Background, drawingContext);
			Selection selection = TextArea?.Selection;
			if (selection != null && !selection.IsEmpty)
			{
				foreach (VisualLine line in visualLines)
				{
					// A selection running past the line's end also covers one column for the delimiter.
					DocumentLine docLine = line.FirstDocumentLine;
					int start = Math.Max(selection.Offset, docLine.Offset) - docLine.Offset;
					int end = Math.Min(selection.EndOffset, docLine.EndOffset) - docLine.Offset + (selection.EndOffset > docLine.EndOffset ? 1 : 0);
					if (start >= end)
						continue;
					foreach (Rect r in BackgroundGeometryBuilder.GetRectsFromVisualSegment(this, line, start, end))
						drawingContext.DrawRectangle(TextArea.SelectionBrush, null, r);
				}
			}
			DrawLayer(KnownLayer.Selection, drawingContext);

			Brush foreground = TextElement.GetForeground(this);
			foreach (VisualLine line in visualLines)
			{
				DocumentLine docLine = line.FirstDocumentLine;
				string text = TextColumns.ExpandTabs(m_document.GetText(docLine.Offset, docLine.Length), IndentationSize);
				var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface, FontSize, foreground, PixelsPerDip);
				drawingContext.DrawText(formatted, new Point(-m_scrollOffset.X, line.VisualTop - m_scrollOffset.Y));
			}

			if (TextArea != null && TextArea.IsKeyboardFocused)
			{
				int caretOffset = TextArea.Caret.Offset;
				DocumentLine caretLine = m_document.GetLineByOffset(caretOffset);
				Point p = GetOrConstructVisualLine(caretLine).GetVisualPosition(caretOffset - caretLine.Offset, VisualYPosition.LineTop) - m_scrollOffset;
				drawingContext.DrawRectangle(foreground, null, new Rect(p.X, p.Y, 1, DefaultLineHeight));
			}
		}

		private void DrawLayer(KnownLayer layer, DrawingContext drawingContext)
		{
			foreach (IBackgroundRenderer renderer in BackgroundRenderers)
			{
				if (renderer.Layer == layer)
					renderer.Draw(this, drawingContext);
			}
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);
			if (m_document == null || TextArea == null)
				return;
			TextArea.Focus();
			TextArea.Selection = null;
			m_selectionAnchor = GetOffsetFromPoint(e.GetPosition(this));
			TextArea.Caret.Offset = m_selectionAnchor;
			if (e.ClickCount == 2)
				SelectWord(m_selectionAnchor);
			else
				CaptureMouse();
			e.Handled = true;
		}

		/// <summary>
		/// Selects the run of one character class holding the character at offset; at the end of a
		/// word or of the line, the run before it.
		/// </summary>
		private void SelectWord(int offset)
		{
			DocumentLine line = m_document.GetLineByOffset(offset);
			string text = m_document.GetText(line.Offset, line.Length);
			int start = offset - line.Offset;
			if (start == text.Length || (start > 0 && TextUtilities.GetCharacterClass(text[start]) != CharacterClass.IdentifierPart &&
				TextUtilities.GetCharacterClass(text[start - 1]) == CharacterClass.IdentifierPart))
				--start;
			if (start < 0)
				return;
			int end = start + 1;
			while (start > 0 && !IsWordBorder(text, start))
				--start;
			while (end < text.Length && !IsWordBorder(text, end))
				++end;
			TextArea.Selection = new Selection(m_document, line.Offset + start, end - start);
			TextArea.Caret.Offset = line.Offset + end;
		}

		private static bool IsWordBorder(string text, int index) =>
			TextUtilities.StopBetweenCharacters(CaretPositioningMode.WordBorder, TextUtilities.GetCharacterClass(text[index - 1]), TextUtilities.GetCharacterClass(text[index]), text[index - 1], text[index]);

		/// <summary>Dragging selects from the pressed offset to the pointer.</summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			if (!IsMouseCaptured || m_document == null || TextArea == null)
				return;
			int offset = GetOffsetFromPoint(e.GetPosition(this));
			TextArea.Selection = new Selection(m_document, Math.Min(offset, m_selectionAnchor), Math.Abs(offset - m_selectionAnchor));
			TextArea.Caret.Offset = offset;
		}

		protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonUp(e);
			ReleaseMouseCapture();
		}
	}
}

namespace ICSharpCode.AvalonEdit.Utils
{
	/// <summary>Column arithmetic with tab stops, shared by the view parts.</summary>
	public static class TextColumns
	{
		/// <summary>Display column before character index (indexes past the end count one column each).</summary>
		public static int GetColumn(string line, int index, int tabSize)
		{
			int column = 0;
			int end = Math.Min(index, line.Length);
			for (int i = 0; i < end; i++)
				column = line[i] == '\t' ? (column / tabSize + 1) * tabSize : column + 1;
			return column + Math.Max(0, index - line.Length);
		}

		public static string ExpandTabs(string line, int tabSize)
		{
			if (line.IndexOf('\t') < 0)
				return line;
			var sb = new System.Text.StringBuilder(line.Length + 16);
			foreach (char c in line)
			{
				if (c == '\t')
					sb.Append(' ', tabSize - sb.Length % tabSize);
				else
					sb.Append(c);
			}
			return sb.ToString();
		}
	}
}
