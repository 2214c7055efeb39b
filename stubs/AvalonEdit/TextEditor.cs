// Stands in for AvalonEdit's editor control (ICSharpCode.AvalonEdit, .Editing, .Folding): a plain
// WPF control holding a TextDocument, with a text area, caret, selection, options, scrolling,
// simple typing and saving.
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit
{
	/// <summary>
	/// Two options only; AvalonEdit's class has many more, and raises PropertyChanged when one is
	/// set.
	/// </summary>
	public class TextEditorOptions
	{
		public bool ConvertTabsToSpaces { get; set; }
		public int IndentationSize { get; set; } = 4;
	}

	public class TextEditor : Control
	{
		private IHighlightingDefinition m_syntaxHighlighting;

		private readonly Grid m_grid = new Grid();
		private readonly ScrollBar m_verticalScrollBar = new ScrollBar { Orientation = Orientation.Vertical };
		private readonly ScrollBar m_horizontalScrollBar = new ScrollBar { Orientation = Orientation.Horizontal };
		private ScrollBarVisibility m_verticalScrollBarVisibility = ScrollBarVisibility.Auto;
		private ScrollBarVisibility m_horizontalScrollBarVisibility = ScrollBarVisibility.Auto;

		public TextEditor()
		{
			TextArea = new TextArea();
			m_grid.ColumnDefinitions.Add(new ColumnDefinition());
			m_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			m_grid.RowDefinitions.Add(new RowDefinition());
			m_grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			Grid.SetColumn(m_verticalScrollBar, 1);
			Grid.SetRow(m_horizontalScrollBar, 1);
			m_grid.Children.Add(TextArea);
			m_grid.Children.Add(m_verticalScrollBar);
			m_grid.Children.Add(m_horizontalScrollBar);
			AddVisualChild(m_grid);
			AddLogicalChild(m_grid);
			m_verticalScrollBar.ValueChanged += (s, e) => ScrollToVerticalOffset(e.NewValue);
			m_horizontalScrollBar.ValueChanged += (s, e) => ScrollToHorizontalOffset(e.NewValue);
			TextArea.TextView.SizeChanged += (s, e) => UpdateScrollBars();
			TextArea.TextView.ScrollOffsetChanged += (s, e) => UpdateScrollBars();
			Document = new TextDocument();
		}

		public TextArea TextArea { get; }

		public TextDocument Document
		{
			get { return TextArea.Document; }
			set
			{
				if (TextArea.Document != null)
					TextArea.Document.TextChanged -= OnDocumentTextChanged;
				TextArea.Document = value;
				if (value != null)
					value.TextChanged += OnDocumentTextChanged;
			}
		}

		/// <summary>Raised after the document's text changed, with this editor as sender.</summary>
		public event EventHandler TextChanged;

		/// <summary>Setting replaces the text, clears undo and puts the caret at the start.</summary>
		public string Text
		{
			get { return Document.Text; }
			set
			{
				Document.Text = value;
				Document.UndoStack.ClearAll();
				TextArea.Caret.Offset = 0;
			}
		}

		/// <summary>The encoding Save writes with (with its preamble, if it has one); null writes UTF-8 without BOM.</summary>
		public Encoding Encoding { get; set; }

		public TextEditorOptions Options
		{
			get { return TextArea.Options; }
			set { TextArea.Options = value ?? new TextEditorOptions(); TextArea.TextView.Redraw(); }
		}

		/// <summary>Kept for the caller; this stand-in draws plain text.</summary>
		public IHighlightingDefinition SyntaxHighlighting
		{
			get { return m_syntaxHighlighting; }
			set { m_syntaxHighlighting = value; TextArea.TextView.Redraw(); }
		}

		public bool IsReadOnly
		{
			get { return TextArea.IsReadOnly; }
			set { TextArea.IsReadOnly = value; }
		}

		/// <summary>Kept for the caller; this stand-in draws no line number margin.</summary>
		public bool ShowLineNumbers { get; set; }

		/// <summary>Disabled also keeps the mouse wheel from scrolling that way.</summary>
		public ScrollBarVisibility VerticalScrollBarVisibility
		{
			get { return m_verticalScrollBarVisibility; }
			set { m_verticalScrollBarVisibility = value; UpdateScrollBars(); }
		}

		public ScrollBarVisibility HorizontalScrollBarVisibility
		{
			get { return m_horizontalScrollBarVisibility; }
			set { m_horizontalScrollBarVisibility = value; UpdateScrollBars(); }
		}

		public int LineCount => Document.LineCount;
		public double VerticalOffset => TextArea.TextView.ScrollOffset.Y;
		public double HorizontalOffset => TextArea.TextView.ScrollOffset.X;

		public int CaretOffset
		{
			get { return TextArea.Caret.Offset; }
			set { TextArea.Caret.Offset = value; }
		}

		public int SelectionStart => TextArea.Selection?.Offset ?? CaretOffset;
		public int SelectionLength => TextArea.Selection?.Length ?? 0;
		public string SelectedText => TextArea.Selection?.GetText() ?? "";

		public void Select(int start, int length)
		{
			TextArea.Selection = new Selection(Document, start, length);
			TextArea.Caret.Offset = start + length;
		}

		public bool CanUndo => Document.UndoStack.CanUndo;
		public bool CanRedo => Document.UndoStack.CanRedo;
		public bool Undo() => Document.UndoStack.Undo();
		public bool Redo() => Document.UndoStack.Redo();

		public void Copy()
		{
			// With nothing selected this copies nothing; AvalonEdit by default copies the caret's
			// whole line (its CutCopyWholeLine option).
			if (SelectionLength > 0)
				Clipboard.SetText(SelectedText);
		}

		public void Cut()
		{
			Copy();
			// Likewise an empty selection cuts nothing here, where AvalonEdit by default cuts the
			// caret's whole line.
			if (!IsReadOnly)
				TextArea.ReplaceSelection("");
		}

		public void Paste()
		{
			if (!IsReadOnly && Clipboard.ContainsText())
				TextArea.ReplaceSelection(Clipboard.GetText());
		}

		public void ScrollToVerticalOffset(double offset) => TextArea.TextView.SetScrollOffset(new Vector(HorizontalOffset, offset));

		public void ScrollToHorizontalOffset(double offset) => TextArea.TextView.SetScrollOffset(new Vector(offset, VerticalOffset));

		/// <summary>Writes the text with Encoding (the stream stays open) and marks it as the original file.</summary>
		public void Save(Stream stream)
		{
			using (var writer = new StreamWriter(stream, Encoding ?? new UTF8Encoding(false), 65536, true))
				writer.Write(Document.Text);
			Document.UndoStack.MarkAsOriginalFile();
		}

		public void Save(string fileName)
		{
			using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
				Save(stream);
		}

		private void OnDocumentTextChanged(object sender, EventArgs e)
		{
			UpdateScrollBars();
			TextChanged?.Invoke(this, EventArgs.Empty);
		}

		private void UpdateScrollBars()
		{
			TextView view = TextArea.TextView;
			if (view.Document == null)
				return;
			// Lines are taken as wide as their characters; tabs count one column here.
			double width = (view.Document.Lines.Max(line => line.Length) + 1) * view.WideSpaceWidth;
			UpdateScrollBar(m_verticalScrollBar, m_verticalScrollBarVisibility, view.DocumentHeight, view.ActualHeight, view.ScrollOffset.Y, view.DefaultLineHeight);
			UpdateScrollBar(m_horizontalScrollBar, m_horizontalScrollBarVisibility, width, view.ActualWidth, view.ScrollOffset.X, view.WideSpaceWidth);
		}

		private static void UpdateScrollBar(ScrollBar bar, ScrollBarVisibility visibility, double extent, double viewport, double value, double smallChange)
		{
			bar.Maximum = Math.Max(0, extent - viewport);
			bar.ViewportSize = viewport;
			bar.LargeChange = viewport;
			bar.SmallChange = smallChange;
			bar.Value = value;
			bool show = visibility == ScrollBarVisibility.Visible || (visibility == ScrollBarVisibility.Auto && extent > viewport);
			bar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>Focus given to the editor itself goes on to its text area, which takes the typing.</summary>
		protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnGotKeyboardFocus(e);
			if (e.NewFocus == this)
				TextArea.Focus();
		}

		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			base.OnMouseWheel(e);
			double step = e.Delta / 120.0 * 3 * TextArea.TextView.DefaultLineHeight;
			if (Keyboard.Modifiers == ModifierKeys.Shift && m_horizontalScrollBarVisibility != ScrollBarVisibility.Disabled)
				ScrollToHorizontalOffset(HorizontalOffset - step);
			else if (Keyboard.Modifiers != ModifierKeys.Shift && m_verticalScrollBarVisibility != ScrollBarVisibility.Disabled)
				ScrollToVerticalOffset(VerticalOffset - step);
			e.Handled = true;
		}

		protected override void OnRender(DrawingContext drawingContext)
		{
			drawingContext.DrawRectangle(Background, null, new Rect(RenderSize));
		}

		protected override int VisualChildrenCount => 1;
		protected override Visual GetVisualChild(int index) => m_grid;
		protected override System.Collections.IEnumerator LogicalChildren => new[] { m_grid }.GetEnumerator();

		protected override Size MeasureOverride(Size constraint)
		{
			m_grid.Measure(constraint);
			return m_grid.DesiredSize;
		}

		protected override Size ArrangeOverride(Size arrangeBounds)
		{
			m_grid.Arrange(new Rect(arrangeBounds));
			return arrangeBounds;
		}
	}
}

namespace ICSharpCode.AvalonEdit.Editing
{
	/// <summary>The caret of a TextArea: a document offset, shown as Line and Column (both from 1).</summary>
	public sealed class Caret
	{
		private readonly TextArea m_textArea;
		private int m_offset;

		internal Caret(TextArea textArea)
		{
			m_textArea = textArea;
		}

		public event EventHandler PositionChanged;

		public int Offset
		{
			get { return Math.Min(m_offset, Document?.TextLength ?? 0); }
			set
			{
				int offset = Math.Clamp(value, 0, Document?.TextLength ?? 0);
				if (offset == m_offset)
					return;
				m_offset = offset;
				m_textArea.TextView.InvalidateVisual();
				PositionChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		public int Line
		{
			get { return Document.GetLineByOffset(Offset).LineNumber; }
			set { Offset = Document.GetOffset(Math.Clamp(value, 1, Document.LineCount), Column); }
		}

		public int Column
		{
			get { return Offset - Document.GetLineByOffset(Offset).Offset + 1; }
			set { Offset = Document.GetOffset(Line, value); }
		}

		private TextDocument Document => m_textArea.Document;

		/// <summary>Keeps the caret on the same text across a change; a caret at an insertion moves past it.</summary>
		internal void OnDocumentChanged(DocumentChangeEventArgs e)
		{
			int offset = m_offset;
			if (offset >= e.Offset + e.RemovalLength)
				offset += e.InsertionLength - e.RemovalLength;
			else if (offset > e.Offset)
				offset = e.Offset;
			Offset = offset;
		}
	}

	/// <summary>A selected range of a document; TextArea.Selection is null when nothing is selected.</summary>
	public sealed class Selection
	{
		private readonly TextDocument m_document;

		/// <summary>
		/// AvalonEdit's Selection is abstract and is made through Selection.Create from a start and
		/// an end offset. This one is built directly from an offset and a length, both clamped into
		/// the document.
		/// </summary>
		public Selection(TextDocument document, int offset, int length)
		{
			m_document = document;
			Offset = Math.Clamp(offset, 0, document.TextLength);
			Length = Math.Clamp(length, 0, document.TextLength - Offset);
		}

		public int Offset { get; }
		public int Length { get; }
		public int EndOffset => Offset + Length;
		public bool IsEmpty => Length == 0;

		public string GetText() => m_document.GetText(Offset, Length);
	}

	public sealed class TextArea : Control
	{
		private TextDocument m_document;
		private Selection m_selection;

		public TextArea()
		{
			Focusable = true;
			FocusVisualStyle = null;
			Cursor = Cursors.IBeam;
			TextView = new TextView { TextArea = this };
			Caret = new Caret(this);
			AddVisualChild(TextView);
			AddLogicalChild(TextView);
			CommandBindings.Add(new CommandBinding(ApplicationCommands.SelectAll, (s, e) =>
			{
				Selection = new Selection(m_document, 0, m_document.TextLength);
				Caret.Offset = m_document.TextLength;
			}));
			CommandBindings.Add(new CommandBinding(ApplicationCommands.Delete, (s, e) => Delete(Key.Delete), (s, e) => e.CanExecute = !IsReadOnly));
		}

		public TextView TextView { get; }
		public Caret Caret { get; }
		public TextEditorOptions Options { get; set; } = new TextEditorOptions();
		public Brush SelectionBrush { get; set; } = SystemColors.HighlightBrush;
		/// <summary>Stored only: the stand-in draws selected text in the normal foreground.</summary>
		public Brush SelectionForeground { get; set; }
		/// <summary>
		/// AvalonEdit's TextArea has no such property; there the editor's IsReadOnly sets the text
		/// area's ReadOnlySectionProvider.
		/// </summary>
		internal bool IsReadOnly { get; set; }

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
				TextView.Document = value;
				Selection = null;
				Caret.Offset = 0;
			}
		}

		public event EventHandler SelectionChanged;

		public Selection Selection
		{
			get { return m_selection; }
			set
			{
				// An empty selection is stored as null here. AvalonEdit's TextArea never holds
				// null: it throws on a null value and uses an empty Selection instead.
				if (value != null && value.IsEmpty)
					value = null;
				if (value == m_selection)
					return;
				m_selection = value;
				TextView.InvalidateVisual();
				SelectionChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>Replaces the selection, or inserts at the caret when nothing is selected.</summary>
		internal void ReplaceSelection(string text)
		{
			if (m_selection != null)
				m_document.Replace(m_selection.Offset, m_selection.Length, text);
			else
				m_document.Insert(Caret.Offset, text);
			TextView.MakeVisible(Caret.Line);
		}

		private void OnDocumentChanged(object sender, DocumentChangeEventArgs e)
		{
			// Any change drops the selection here; AvalonEdit instead moves the selection's ends
			// along with the change.
			Selection = null;
			Caret.OnDocumentChanged(e);
		}

		protected override void OnTextInput(TextCompositionEventArgs e)
		{
			base.OnTextInput(e);
			if (IsReadOnly || m_document == null || string.IsNullOrEmpty(e.Text) || char.IsControl(e.Text[0]))
				return;
			ReplaceSelection(e.Text);
			e.Handled = true;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			// Any held modifier makes this ignore the key, so Shift+arrow selecting and Ctrl moves
			// do nothing. Home, End and the page keys fall to the default case. AvalonEdit handles
			// all of these.
			if (m_document == null || Keyboard.Modifiers != ModifierKeys.None)
				return;
			int offset = Caret.Offset;
			switch (e.Key)
			{
				case Key.Left:
					Selection = null;
					Caret.Offset = offset - 1;
					break;
				case Key.Right:
					Selection = null;
					Caret.Offset = offset + 1;
					break;
				case Key.Up:
					Selection = null;
					Caret.Line = Caret.Line - 1;
					break;
				case Key.Down:
					Selection = null;
					Caret.Line = Caret.Line + 1;
					break;
				case Key.Enter when !IsReadOnly:
					// New lines take the document's own line ending.
					DocumentLine first = m_document.GetLineByNumber(1);
					// AvalonEdit takes the line ending from the caret's line and indents the new
					// line through its indentation strategy. This takes the first line's ending
					// and adds no indentation.
					ReplaceSelection(first.DelimiterLength > 0 ? m_document.GetText(first.EndOffset, first.DelimiterLength) : Environment.NewLine);
					break;
				case Key.Tab when !IsReadOnly:
					// With several lines selected this replaces them; AvalonEdit indents each
					// selected line instead.
					ReplaceSelection(Options.ConvertTabsToSpaces ? new string(' ', Math.Max(1, Options.IndentationSize)) : "\t");
					break;
				case Key.Back when !IsReadOnly:
				case Key.Delete when !IsReadOnly:
					Delete(e.Key);
					break;
				default:
					return;
			}
			TextView.MakeVisible(Caret.Line);
			e.Handled = true;
		}

		/// <summary>Removes the selection, or else the character before (Back) or after (Delete) the caret.</summary>
		private void Delete(Key key)
		{
			int offset = Caret.Offset;
			if (m_selection == null)
			{
				// A line ending is removed whole.
				DocumentLine line = m_document.GetLineByOffset(offset);
				if (key == Key.Back && offset > 0)
				{
					DocumentLine before = offset == line.Offset ? m_document.GetLineByNumber(line.LineNumber - 1) : line;
					int length = offset == line.Offset ? before.DelimiterLength : 1;
					Selection = new Selection(m_document, offset - length, length);
				}
				else if (key == Key.Delete && offset < m_document.TextLength)
					Selection = new Selection(m_document, offset, offset == line.EndOffset ? line.DelimiterLength : 1);
			}
			if (m_selection != null)
				ReplaceSelection("");
		}

		protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnGotKeyboardFocus(e);
			TextView.InvalidateVisual();
		}

		protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			base.OnLostKeyboardFocus(e);
			TextView.InvalidateVisual();
		}

		protected override int VisualChildrenCount => 1;
		protected override Visual GetVisualChild(int index) => TextView;
		protected override System.Collections.IEnumerator LogicalChildren => new[] { TextView }.GetEnumerator();

		protected override Size MeasureOverride(Size constraint)
		{
			TextView.Measure(constraint);
			return new Size(0, 0);
		}

		protected override Size ArrangeOverride(Size arrangeBounds)
		{
			TextView.Arrange(new Rect(arrangeBounds));
			return arrangeBounds;
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);
			Focus();
		}
	}
}

namespace ICSharpCode.AvalonEdit.Folding
{
	/// <summary>Nothing folds in this stand-in; the type keeps the namespace that WhitespaceUtils uses.</summary>
	public sealed class FoldingManager
	{
	}
}
