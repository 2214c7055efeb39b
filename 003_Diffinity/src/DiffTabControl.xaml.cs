/*
 * The tab that shows one text comparison. It owns the ComparisonDocument (and through it the two
 * ComparisonText sides), the two AvalonEdit editors with their diff and highlight renderers and
 * line trackers, the splitter strip, the thumbnail, the view pane and the status bar. The paths
 * given to the constructor are read and diffed on the first Loaded event. Scrolling one editor
 * scrolls the other through the edits' line mapping, typing marks the touched edits and a timer
 * rediffs them once typing pauses, and every change refreshes the thumbnail, splitter, status bar
 * and header. The commands of the main window reach the comparison through the public methods.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DiffCore;
using Lidgren.Core;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;
using static DiffCore.EncodingsUtils;

namespace Diffinity
{
	/// <summary>
	/// Interaction logic for DiffTabControl.xaml
	/// </summary>
	public partial class DiffTabControl : UserControl, ITabControl
	{
		/// <summary>
		/// Seconds without typing before the touched edits are rediffed.
		/// </summary>
		private const double c_rediffDelaySeconds = 0.5;

		private readonly SplitterIndicator m_splitterIndicator;
		private readonly DiffLineViewPaneBackgroundRenderer m_viewPaneTopRenderer;
		private readonly DiffLineViewPaneBackgroundRenderer m_viewPaneBottomRenderer;
		private readonly DispatcherTimer m_rediffTimer;

		/// <summary>
		/// Created by HookTextChanges for the sides Doc holds at that moment, so a swap gets new ones.
		/// </summary>
		private LineTracker m_leftLineTracker;
		private LineTracker m_rightLineTracker;
		private bool m_textChangesHooked;

		private TextEditor m_lastSelectedTextEditor;
		private bool m_hasBeenLoadedOnce;
		private bool m_settingsInvalidated = true;
		private bool m_popupUpdatePending;
		private bool m_lineCountChanged;
		private bool m_wasDirty;
		private bool m_thumbDragging;

		/// <summary>
		/// Set while a navigation moves the carets, so the caret handler does not reselect edits.
		/// </summary>
		private bool m_navigating;

		/// <summary>
		/// Settings the current diff was made with; ApplySettings rediffs when NeedReDiff says so.
		/// </summary>
		private SettingsData m_lastDiffSettings;

		/// <summary>
		/// Range of edit indices touched by typing since the last rediff; empty when from > to.
		/// </summary>
		private int m_rediffFromEdit = int.MaxValue;
		private int m_rediffToEdit = -1;
		private double m_lastTextChangeTime;

		/// <summary>
		/// Edits holding the first and last line of the changes since the last TextChanged, taken
		/// before the line tables follow them; OnTextEdited adds them to the range above.
		/// </summary>
		private int m_changedFromEdit = int.MaxValue;
		private int m_changedToEdit = -1;

		/// <summary>
		/// Offsets set by ScrollToVerticalOffset without syncing; the scroll event that reports them
		/// is not passed on to the other editor.
		/// </summary>
		private double m_unsyncedOffsetLeft = double.NaN;
		private double m_unsyncedOffsetRight = double.NaN;

		/// <summary>
		/// Zero-based line picked by AddManualAlignmentMarker, -1 when no marker is pending.
		/// </summary>
		private int m_alignMarkerLine = -1;
		private bool m_alignMarkerIsLeft;

		public DiffTabControl(TimingBase timing = null, string leftPath = "", string rightPath = "")
		{
			InitializeComponent();

			Doc = new ComparisonDocument(this);
			Thumbnail = new ThumbnailScroll(this);
			ThumbGrid.Children.Add(Thumbnail);
			m_splitterIndicator = new SplitterIndicator(this);

			LeftTextEditor.TextArea.TextView.BackgroundRenderers.Add(new DiffLineBackgroundRenderer(true, this));
			LeftTextEditor.TextArea.TextView.BackgroundRenderers.Add(new HighlightsBackgroundRenderer(true, this));
			RightTextEditor.TextArea.TextView.BackgroundRenderers.Add(new DiffLineBackgroundRenderer(false, this));
			RightTextEditor.TextArea.TextView.BackgroundRenderers.Add(new HighlightsBackgroundRenderer(false, this));
			m_viewPaneTopRenderer = new DiffLineViewPaneBackgroundRenderer(true, this);
			m_viewPaneBottomRenderer = new DiffLineViewPaneBackgroundRenderer(false, this);
			ViewPaneTop.TextArea.TextView.BackgroundRenderers.Add(m_viewPaneTopRenderer);
			ViewPaneBottom.TextArea.TextView.BackgroundRenderers.Add(m_viewPaneBottomRenderer);

			LeftTextEditor.ContextMenu = new TextContextMenu(this, true, true, true);
			RightTextEditor.ContextMenu = new TextContextMenu(this, true, false, true);

			foreach (TextEditor editor in new[] { LeftTextEditor, RightTextEditor })
			{
				editor.TextArea.TextView.ScrollOffsetChanged += TextView_ScrollOffsetChanged;
				editor.TextArea.TextView.VisualLinesChanged += TextView_VisualLinesChanged;
				editor.TextArea.Caret.PositionChanged += Caret_PositionChanged;
				editor.TextArea.SelectionChanged += TextArea_SelectionChanged;
				editor.TextArea.MouseDoubleClick += TextArea_SelectionChanged;
				editor.GotKeyboardFocus += TextEditor_GotKeyboardFocus;
				editor.PreviewMouseLeftButtonUp += TextEditor_PreviewMouseLeftButtonUp;
				editor.SizeChanged += TextEditor_SizeChanged;
			}

			PathToLeft.PathUpdated += (sender, e) => OpenFile(e.Path, true);
			PathToRight.PathUpdated += (sender, e) => OpenFile(e.Path, false);

			HookTextChanges();

			Doc.Left.SetFilePath(leftPath, timing);
			Doc.Right.SetFilePath(rightPath, timing);
			Doc.Left.UpdateFilePathTextbox();
			Doc.Right.UpdateFilePathTextbox();

			m_rediffTimer = new DispatcherTimer(TimeSpan.FromSeconds(0.25), DispatcherPriority.Background, RediffTimerCallback, Dispatcher);
			// Unloading (the tab closed or hidden) stops it and Loaded starts it again; OnClose
			// leaves it alone, as a later tab may still cancel the window close.
			Unloaded += (sender, e) => m_rediffTimer.Stop();
		}

		// Property

		public ComparisonDocument Doc { get; private set; }
		public ThumbnailScroll Thumbnail { get; private set; }

		/// <summary>
		/// Selection or find highlights of each side, drawn by HighlightsBackgroundRenderer and the
		/// thumbnail.
		/// </summary>
		public StringHighlights LeftStringHighlights { get; } = new StringHighlights();
		public StringHighlights RightStringHighlights { get; } = new StringHighlights();

		public bool LeftTextIsDirty => !LeftTextEditor.Document.UndoStack.IsOriginalFile;
		public bool RightTextIsDirty => !RightTextEditor.Document.UndoStack.IsOriginalFile;

		/// <summary>
		/// Set by callers that open files which may be missing (folder diff rows, -suppressFileLoadErrorMsg).
		/// </summary>
		public bool SuppressInitialOpenFileFailed { get; set; }

		/// <summary>
		/// Asks the main window to animate the next notification; cleared once it is shown.
		/// </summary>
		public bool NotificationForceUseAnimation { get; set; }

		/// <summary>
		/// Text for the main window's notification area, empty when there is nothing to tell.
		/// </summary>
		public string NotificationText { get; private set; } = "";

		// Loading

		private void DiffTabControl_Loaded(object sender, RoutedEventArgs e)
		{
			var app = Application.Current as App;

			if (m_settingsInvalidated)
				ApplySettings(app.Settings);

			if (!m_hasBeenLoadedOnce)
			{
				m_hasBeenLoadedOnce = true;
				Doc.Reload(true);
				// Only the first load is quiet; later loads report a missing file again.
				SuppressInitialOpenFileFailed = false;
				m_lastDiffSettings = app.Settings.Clone();
				if (app.Settings.GoToFirstDiffOnLoad)
					FirstEditBlock();
			}

			m_rediffTimer.Start();
			UpdateHeaderText();
			UpdateNextPreviousButtons();
			UpdatePopupAndNotificationsDelayed();
		}

		/// <summary>
		/// Points one side at a new path and reloads it. Unless forceMemoryStorage is set, unsaved
		/// edits of that side are only replaced after the user agrees.
		/// </summary>
		public void OpenFile(string path, bool isLeft, bool forceMemoryStorage = false)
		{
			if (!forceMemoryStorage && (isLeft ? LeftTextIsDirty : RightTextIsDirty) && !ConfirmDiscardChanges(isLeft))
				return;

			(isLeft ? Doc.Left : Doc.Right).SetFilePath(path);
			Doc.Reload(true, isLeft, !isLeft);
			m_lastDiffSettings = (Application.Current as App).Settings.Clone();
		}

		/// <summary>
		/// Called by ComparisonText after reading its file; null keeps the editor's text (a side
		/// without a file). Change tracking is off meanwhile, since the reload rebuilds the diff.
		/// </summary>
		public void SetText(string text, bool isLeft)
		{
			if (text == null)
				return;

			bool wasHooked = m_textChangesHooked;
			if (wasHooked)
				UnhookTextChanges();

			TextDocument document = (isLeft ? LeftTextEditor : RightTextEditor).Document;
			document.Text = text;
			document.UndoStack.ClearAll();

			if (wasHooked)
				HookTextChanges();
			m_lineCountChanged = true;
		}

		private bool ConfirmDiscardChanges(bool isLeft)
		{
			return MiscUtils.ShowMessageBox("The " + (isLeft ? "left" : "right") + " text has unsaved changes that will be lost. Continue?",
				MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK;
		}

		// Text changes

		public void HookTextChanges()
		{
			if (m_textChangesHooked)
				return;
			m_textChangesHooked = true;

			LeftTextEditor.TextChanged += LeftTextEditor_TextChanged;
			RightTextEditor.TextChanged += RightTextEditor_TextChanged;
			LeftTextEditor.Document.Changing += Document_Changing;
			RightTextEditor.Document.Changing += Document_Changing;
			m_leftLineTracker = new LineTracker(Doc.Left, true, this);
			m_rightLineTracker = new LineTracker(Doc.Right, false, this);
			LeftTextEditor.Document.LineTrackers.Add(m_leftLineTracker);
			RightTextEditor.Document.LineTrackers.Add(m_rightLineTracker);
		}

		public void UnhookTextChanges()
		{
			if (!m_textChangesHooked)
				return;
			m_textChangesHooked = false;

			LeftTextEditor.TextChanged -= LeftTextEditor_TextChanged;
			RightTextEditor.TextChanged -= RightTextEditor_TextChanged;
			LeftTextEditor.Document.Changing -= Document_Changing;
			RightTextEditor.Document.Changing -= Document_Changing;
			LeftTextEditor.Document.LineTrackers.Remove(m_leftLineTracker);
			RightTextEditor.Document.LineTrackers.Remove(m_rightLineTracker);
		}

		private void LeftTextEditor_TextChanged(object sender, EventArgs e)
		{
			Doc.Left.EditorDocumentChanged(sender, e);
			OnTextEdited();
		}

		private void RightTextEditor_TextChanged(object sender, EventArgs e)
		{
			Doc.Right.EditorDocumentChanged(sender, e);
			OnTextEdited();
		}

		private void Document_Changing(object sender, DocumentChangeEventArgs e)
		{
			var document = (TextDocument)sender;
			ComparisonText text = document == LeftTextEditor.Document ? Doc.Left : Doc.Right;
			m_changedFromEdit = Math.Min(m_changedFromEdit, text.GetEditIndex(document.GetLineByOffset(e.Offset).LineNumber - 1));
			m_changedToEdit = Math.Max(m_changedToEdit, text.GetEditIndex(document.GetLineByOffset(e.Offset + e.RemovalLength).LineNumber - 1));
		}

		/// <summary>
		/// Remembers the edits the change touched for the timed rediff and refreshes the dirty marks.
		/// </summary>
		private void OnTextEdited()
		{
			m_lastTextChangeTime = TimeService.Wall;
			if (Doc.TextNeedsRediff && Doc.InProgress == OperationInProgress.None && Doc.Edits.Count > 0)
			{
				m_rediffFromEdit = Math.Min(m_rediffFromEdit, m_changedFromEdit);
				m_rediffToEdit = Math.Max(m_rediffToEdit, m_changedToEdit);
			}
			m_changedFromEdit = int.MaxValue;
			m_changedToEdit = -1;

			// m_wasDirty is what the header shows; UpdateDirtyVisuals updates the header.
			if ((LeftTextIsDirty || RightTextIsDirty) != m_wasDirty)
				(Application.Current as App).Win.UpdateDirtyVisuals();
		}

		public void OnTextLineCountChanged(bool isLeft)
		{
			m_lineCountChanged = true;
		}

		/// <summary>
		/// Rediffs the edits touched by typing once it pauses; a change with no known edit (a whole
		/// document replaced) gets a full rediff.
		/// </summary>
		private void RediffTimerCallback(object sender, EventArgs e)
		{
			if (m_lineCountChanged)
			{
				m_lineCountChanged = false;
				UpdateCaretInfo();
			}

			if (!Doc.TextNeedsRediff || Doc.InProgress != OperationInProgress.None)
				return;
			if (TimeService.Wall - m_lastTextChangeTime < c_rediffDelaySeconds)
				return;

			int from = m_rediffFromEdit;
			int to = m_rediffToEdit;
			m_rediffFromEdit = int.MaxValue;
			m_rediffToEdit = -1;
			if (Doc.Edits.Count == 0 || from > to)
			{
				Doc.Reload(true, false, false);
				return;
			}

			int countBefore = Doc.Edits.Count;
			Doc.Rediff(from - 1, to + 1);
			// Changed pairs made by the rediff get their character edits, as PerformDiff gives them.
			int last = MathUtils.Min(Doc.Edits.Count - 1, to + 1 + Doc.Edits.Count - countBefore);
			for (int i = MathUtils.Max(0, from - 1); i <= last; i++)
			{
				LineEdit edit = Doc.Edits[i];
				if (edit.DisplayType == SequenceEditType.Changed)
					Doc.UpdateMatchStringEditsForEdit(edit, Doc.CurrentDiffRules);
			}
			Doc.TextNeedsRediff = false;
			Doc.ClearSelectedEdits();
			UpdateEditSelectionFromCaretPosition(showIndicator: false);
			RefreshViews();
		}

		/// <summary>
		/// Redraws the thumbnail, splitter, both editors, view pane and header after the diff or the
		/// settings changed.
		/// </summary>
		private void RefreshViews()
		{
			Thumbnail.Update(false);
			UpdateSplitter();
			LeftTextEditor.TextArea.TextView.Redraw();
			RightTextEditor.TextArea.TextView.Redraw();
			UpdateFocusedViewPane();
			UpdateHeaderText();
		}

		// Editors

		public TextEditor GetLastSelectedTextEditor()
		{
			return m_lastSelectedTextEditor ?? LeftTextEditor;
		}

		private bool IsLeftEditor(TextEditor editor) => editor == LeftTextEditor;

		private void TextEditor_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			var editor = (TextEditor)sender;
			if (m_lastSelectedTextEditor == editor)
				return;
			m_lastSelectedTextEditor = editor;
			UpdatePathColors();
			UpdateEditSelectionFromCaretPosition(showIndicator: false);
			UpdateFocusedViewPane();
		}

		private void Caret_PositionChanged(object sender, EventArgs e)
		{
			UpdateCaretInfo();
			// Reloads and edit copies move carets while the edits are rebuilt; they update the
			// selection themselves afterwards.
			if (m_navigating || Doc.InProgress != OperationInProgress.None || sender != GetLastSelectedTextEditor().TextArea.Caret)
				return;
			UpdateEditSelectionFromCaretPosition(showIndicator: false);
			UpdateFocusedViewPane();
		}

		/// <summary>
		/// With selection highlighting on, a one-line selection becomes the highlighted string, on
		/// its own side only when SelectionHighlightingSeparation is set. Text-selection mode takes
		/// every selection change, Double-click mode only a double click (e is then its
		/// MouseButtonEventArgs), which has selected the word.
		/// </summary>
		private void TextArea_SelectionChanged(object sender, EventArgs e)
		{
			SettingsData s = (Application.Current as App).Settings;
			if (s.SelectionHighlightingOnSelectionChanged == (e is MouseButtonEventArgs))
				return;

			bool isLeft = sender == LeftTextEditor.TextArea;
			string selected = (isLeft ? LeftTextEditor : RightTextEditor).SelectedText;
			if (string.IsNullOrWhiteSpace(selected) || selected.IndexOfAny(new[] { '\r', '\n' }) != -1)
				selected = null;

			if (selected == LeftStringHighlights.String && selected == RightStringHighlights.String)
				return;
			if (isLeft || !s.SelectionHighlightingSeparation)
				LeftStringHighlights.String = selected;
			if (!isLeft || !s.SelectionHighlightingSeparation)
				RightStringHighlights.String = selected;
			UpdateHighlights();
			Thumbnail.Update(false);
		}

		private void TextEditor_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Only a click in the text picks the line; a pressed scrollbar holds the mouse, so the
			// text area is not under it then.
			if (m_alignMarkerLine < 0 || IsLeftEditor((TextEditor)sender) == m_alignMarkerIsLeft || !((TextEditor)sender).TextArea.IsMouseOver)
				return;

			int otherLine = ((TextEditor)sender).TextArea.Caret.Line - 1;
			int line = m_alignMarkerLine;
			m_alignMarkerLine = -1;
			NotificationText = "";
			if (m_alignMarkerIsLeft)
				AddLockedBlock(line, otherLine);
			else
				AddLockedBlock(otherLine, line);
		}

		private void TextEditor_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			Thumbnail.Update(true);
			UpdateSplitter();
		}

		// Scrolling

		/// <summary>
		/// Scrolls one editor; with syncOtherSide false the other editor is left where it is.
		/// </summary>
		public void ScrollToVerticalOffset(TextEditor editor, double offset, bool syncOtherSide)
		{
			// Clamped as the scroll viewer clamps it, so the scroll event reports this very offset.
			TextView view = editor.TextArea.TextView;
			offset = MathUtils.Clamp(offset, 0, Math.Max(0, view.DocumentHeight - view.ActualHeight));
			if (!syncOtherSide)
			{
				if (IsLeftEditor(editor))
					m_unsyncedOffsetLeft = offset;
				else
					m_unsyncedOffsetRight = offset;
			}
			editor.ScrollToVerticalOffset(offset);
		}

		/// <summary>
		/// Keeps the other editor on the lines that the edits map this editor's top line to.
		/// </summary>
		private void TextView_ScrollOffsetChanged(object sender, EventArgs e)
		{
			bool isLeft = sender == LeftTextEditor.TextArea.TextView;
			TextEditor from = isLeft ? LeftTextEditor : RightTextEditor;
			TextEditor to = isLeft ? RightTextEditor : LeftTextEditor;
			TextView view = from.TextArea.TextView;

			double unsynced = isLeft ? m_unsyncedOffsetLeft : m_unsyncedOffsetRight;
			bool sync = (Application.Current as App).Settings.LockScrolling && !(Math.Abs(view.ScrollOffset.Y - unsynced) < 1);
			if (isLeft)
				m_unsyncedOffsetLeft = double.NaN;
			else
				m_unsyncedOffsetRight = double.NaN;

			if (sync && view.DefaultLineHeight > 0)
			{
				double line = view.ScrollOffset.Y / view.DefaultLineHeight;
				double otherLine = line;
				if (Doc.Edits.Count > 0)
					otherLine = isLeft ? Doc.GetRightLineNumberFromLeft(line) : Doc.GetLeftLineNumberFromRight(line);
				double target = Math.Max(0, otherLine * to.TextArea.TextView.DefaultLineHeight);
				TextView toView = to.TextArea.TextView;
				target = Math.Min(target, Math.Max(0, toView.DocumentHeight - toView.ActualHeight));
				if (Math.Abs(to.VerticalOffset - target) >= 1)
					ScrollToVerticalOffset(to, target, false);
			}

			Thumbnail.Update(true);
			UpdateSplitter();
		}

		private void TextView_VisualLinesChanged(object sender, EventArgs e)
		{
			UpdateSplitter();
		}

		/// <summary>
		/// Zero-based first and last line in view of one editor.
		/// </summary>
		public void GetVisibleLines(bool isLeft, out int begin, out int end)
		{
			TextView view = (isLeft ? LeftTextEditor : RightTextEditor).TextArea.TextView;
			double lineHeight = MathUtils.Max(view.DefaultLineHeight, 1);
			begin = (int)(view.ScrollOffset.Y / lineHeight);
			end = (int)((view.ScrollOffset.Y + view.ActualHeight) / lineHeight);
		}

		/// <summary>
		/// Scrolls a zero-based line to a third of the view unless it is already in view; with
		/// syncOtherSide the other editor follows as for a user's scroll.
		/// </summary>
		private void ScrollLineIntoView(TextEditor editor, int zeroBasedLine, bool syncOtherSide = true)
		{
			GetVisibleLines(IsLeftEditor(editor), out int begin, out int end);
			if (zeroBasedLine > begin && zeroBasedLine < end - 1)
				return;
			TextView view = editor.TextArea.TextView;
			double lineHeight = view.DefaultLineHeight;
			double visibleLines = view.ActualHeight / MathUtils.Max(lineHeight, 1);
			ScrollToVerticalOffset(editor, (zeroBasedLine - visibleLines / 3) * lineHeight, syncOtherSide);
		}

		// Thumbnail and splitter

		private void ThumbGrid_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			Thumbnail.OnParentSizeChanged(e.NewSize.Height);
			Thumbnail.Update(false);
		}

		private void ThumbGrid_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			m_thumbDragging = ThumbGrid.CaptureMouse();
			ThumbScrollTo(e.GetPosition(Thumbnail));
		}

		private void ThumbGrid_MouseMove(object sender, MouseEventArgs e)
		{
			if (m_thumbDragging)
				ThumbScrollTo(e.GetPosition(Thumbnail));
		}

		private void ThumbGrid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			m_thumbDragging = false;
			ThumbGrid.ReleaseMouseCapture();
		}

		/// <summary>
		/// Centers the clicked thumbnail row in the editor of the clicked column; both columns use
		/// the longer text's scale.
		/// </summary>
		private void ThumbScrollTo(Point position)
		{
			double height = Thumbnail.ActualHeight;
			if (height < 1)
				return;
			int totalLines = Math.Max(Doc.Left.LinesCount, Doc.Right.LinesCount);
			double line = MathUtils.Clamp(position.Y / height, 0, 1) * totalLines;
			TextEditor editor = position.X < Thumbnail.ActualWidth / 2 ? LeftTextEditor : RightTextEditor;
			TextView view = editor.TextArea.TextView;
			double visibleLines = view.ActualHeight / MathUtils.Max(view.DefaultLineHeight, 1);
			ScrollToVerticalOffset(editor, (line - visibleLines / 2) * view.DefaultLineHeight, true);
		}

		private void TheGridSplitter_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			m_splitterIndicator.OnSizeChanged();
		}

		public void UpdateSplitter()
		{
			m_splitterIndicator.Update();
		}

		/// <summary>
		/// Syntax-colors both texts up to the last difference ahead of time, so a large file scrolls
		/// smoothly there once shown: constructing a visual line highlights every line above it.
		/// </summary>
		public void SyntaxColorizeUpToLastNonMatchEdit()
		{
			LineEdit last = Doc.GetLastNonMatchEdit();
			if (last == null)
				return;
			ColorizeUpTo(LeftTextEditor, last.LeftIndex + last.LeftLength);
			ColorizeUpTo(RightTextEditor, last.RightIndex + last.RightLength);
		}

		private static void ColorizeUpTo(TextEditor editor, int lineNumber)
		{
			TextDocument document = editor.Document;
			if (editor.SyntaxHighlighting == null || document.LineCount < 1)
				return;
			lineNumber = MathUtils.Clamp(lineNumber, 1, document.LineCount);
			editor.TextArea.TextView.GetOrConstructVisualLine(document.GetLineByNumber(lineNumber));
		}

		// Edit selection and navigation

		/// <summary>
		/// Selects the edit block under the caret of the last selected editor, or nothing when the
		/// caret is in matching lines.
		/// </summary>
		public void UpdateEditSelectionFromCaretPosition(bool showIndicator)
		{
			if (Doc.Edits.Count > 0)
			{
				TextEditor editor = GetLastSelectedTextEditor();
				bool isLeft = IsLeftEditor(editor);
				int line = editor.TextArea.Caret.Line - 1;
				int index = (isLeft ? Doc.Left : Doc.Right).GetEditIndex(line);
				// A caret on the line above a block that exists only in the other text selects it.
				if (Doc.IsLastLineInOnlyFollowing(line, isLeft, out _))
					index++;

				if (index < 0 || index >= Doc.Edits.Count || Doc.Edits[index].DisplayType == SequenceEditType.Match)
				{
					Doc.ClearSelectedEdits();
				}
				else
				{
					int first = index;
					if ((Application.Current as App).Settings.GroupAdjacentEdits)
					{
						while (first > 0 && Doc.Edits[first - 1].DisplayType != SequenceEditType.Match)
							first--;
					}
					Doc.GetEditBlockAtIndex(first, true, out _, out _, out _, out _, out int count, out _);
					Doc.SetSelectedEdits(first, count);
				}
			}

			if (showIndicator)
				Thumbnail.Update(true);
			UpdateSplitter();
			LeftTextEditor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
			RightTextEditor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
			UpdateNextPreviousButtons();
		}

		/// <summary>
		/// Index of the first edit from start, stepping by step, whose display type is (or is not)
		/// Match; -1 when there is none.
		/// </summary>
		private int FindEdit(int start, int step, bool match)
		{
			for (int i = start; i >= 0 && i < Doc.Edits.Count; i += step)
			{
				LineEdit edit = Doc.Edits[i];
				bool isMatch = edit.DisplayType == SequenceEditType.Match;
				if (isMatch == match && (!match || edit.LeftLength > 0 || edit.RightLength > 0))
					return i;
			}
			return -1;
		}

		/// <summary>
		/// First edit after (or before) the selection, or after (or before) the caret's edit when
		/// nothing is selected.
		/// </summary>
		private int GetStepStart(bool down)
		{
			if (Doc.SelectedEditsCount > 0)
				return down ? Doc.SelectedEditsIndex + Doc.SelectedEditsCount : Doc.SelectedEditsIndex - 1;
			TextEditor editor = GetLastSelectedTextEditor();
			int index = (IsLeftEditor(editor) ? Doc.Left : Doc.Right).GetEditIndex(editor.TextArea.Caret.Line - 1);
			return down ? index + 1 : index - 1;
		}

		private void UpdateNextPreviousButtons()
		{
			MainWindow win = (Application.Current as App).Win;
			if (win == null || win.GetActiveTabControl() != this)
				return;
			UIButtons buttons = GetEnabledButtons();
			win.SetNextButtonEnabledStatus((buttons & UIButtons.Next) != 0);
			win.SetPreviousButtonEnabledStatus((buttons & UIButtons.Previous) != 0);
		}

		/// <summary>
		/// Selects the block that holds edit index (searching down from its first edit, or up from
		/// its last), puts both carets on it and scrolls both editors to it.
		/// </summary>
		private void SelectEditBlock(int index, bool searchDown)
		{
			Doc.GetEditBlockAtIndex(index, searchDown, out int leftLine, out int rightLine, out int leftLength, out int rightLength, out int count, out bool isNonMatch);
			int first = searchDown ? index : index - count + 1;
			if (isNonMatch)
				Doc.SetSelectedEdits(first, count);
			else
				Doc.ClearSelectedEdits();

			// A side without lines in the block gets its caret on the line above the gap, where
			// UpdateEditSelectionFromCaretPosition also finds the block.
			MoveCaret(LeftTextEditor, leftLength > 0 ? leftLine : leftLine - 1);
			MoveCaret(RightTextEditor, rightLength > 0 ? rightLine : rightLine - 1);
			ScrollLineIntoView(LeftTextEditor, leftLine, syncOtherSide: false);
			ScrollLineIntoView(RightTextEditor, rightLine, syncOtherSide: false);

			Thumbnail.Update(true);
			UpdateSplitter();
			LeftTextEditor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
			RightTextEditor.TextArea.TextView.InvalidateLayer(KnownLayer.Background);
			UpdateFocusedViewPane();
			UpdateNextPreviousButtons();
		}

		private void MoveCaret(TextEditor editor, int zeroBasedLine)
		{
			m_navigating = true;
			try
			{
				editor.TextArea.Caret.Line = MathUtils.Clamp(zeroBasedLine + 1, 1, MathUtils.Max(1, editor.Document.LineCount));
				editor.TextArea.Caret.Column = 1;
			}
			finally
			{
				m_navigating = false;
			}
		}

		/// <summary>
		/// Selects the block at index when there is one (index is not -1).
		/// </summary>
		private bool SelectFoundBlock(int index, bool searchDown)
		{
			if (index == -1)
				return false;
			SelectEditBlock(index, searchDown);
			return true;
		}

		public bool NextEditBlock()
		{
			if (SelectFoundBlock(FindEdit(GetStepStart(true), 1, false), true))
				return true;
			UpdateNextPreviousButtons();
			return false;
		}

		public bool PreviousEditBlock()
		{
			if (SelectFoundBlock(FindEdit(GetStepStart(false), -1, false), false))
				return true;
			UpdateNextPreviousButtons();
			return false;
		}

		public bool FirstEditBlock() => SelectFoundBlock(FindEdit(0, 1, false), true);

		public bool LastEditBlock() => SelectFoundBlock(FindEdit(Doc.Edits.Count - 1, -1, false), false);

		public bool NextMatchBlock() => SelectFoundBlock(FindEdit(GetStepStart(true), 1, true), true);

		public bool PreviousMatchBlock() => SelectFoundBlock(FindEdit(GetStepStart(false), -1, true), false);

		/// <summary>
		/// Selects the next (or previous) changed characters on the caret line of the last selected
		/// editor; with step, the search goes on to the following (or preceding) lines.
		/// </summary>
		public bool NextLineDiff(bool step) => StepLineDiff(true, step);

		public bool PreviousLineDiff(bool step) => StepLineDiff(false, step);

		private bool StepLineDiff(bool down, bool step)
		{
			TextEditor editor = GetLastSelectedTextEditor();
			bool isLeft = IsLeftEditor(editor);
			TextDocument document = editor.Document;
			int caretLine = editor.TextArea.Caret.Line - 1;
			DocumentLine caretDocLine = document.GetLineByNumber(caretLine + 1);
			int caretColumn = down ? editor.SelectionStart + editor.SelectionLength - caretDocLine.Offset : editor.SelectionStart - caretDocLine.Offset;
			if (editor.SelectionLength == 0)
				caretColumn = editor.TextArea.Caret.Column - 1;

			for (int line = caretLine; line >= 0 && line < document.LineCount; line += down ? 1 : -1)
			{
				IList<StringEdit> edits = Doc.GetStringEdits(line, isLeft);
				if (edits != null)
				{
					for (int n = 0; n < edits.Count; n++)
					{
						StringEdit edit = edits[down ? n : edits.Count - 1 - n];
						int index = isLeft ? edit.LeftIndex : edit.RightIndex;
						int length = isLeft ? edit.LeftLength : edit.RightLength;
						if (edit.DisplayType == SequenceEditType.Match || length == 0)
							continue;
						if (line == caretLine && (down ? index < caretColumn : index + length > caretColumn))
							continue;
						DocumentLine docLine = document.GetLineByNumber(line + 1);
						// Edits from before later typing may reach past the line's end.
						if (index + length > docLine.Length)
							continue;
						editor.Select(docLine.Offset + index, length);
						ScrollLineIntoView(editor, line);
						return true;
					}
				}
				if (!step)
					break;
			}
			return false;
		}

		public void GotoLine()
		{
			TextEditor editor = GetLastSelectedTextEditor();
			var dialog = new GotoLineDialog(editor) { Owner = (Application.Current as App).Win };
			if (dialog.ShowDialog() == true && int.TryParse(dialog.Input.Text, out int line))
			{
				editor.TextArea.Caret.Line = MathUtils.Clamp(line, 1, editor.Document.LineCount);
				editor.TextArea.Caret.Column = 1;
				ScrollLineIntoView(editor, line - 1);
				editor.TextArea.Focus();
			}
		}

		public void SwitchInputFocus()
		{
			TextEditor other = IsLeftEditor(GetLastSelectedTextEditor()) ? RightTextEditor : LeftTextEditor;
			other.TextArea.Focus();
		}

		// Copying and editing

		/// <summary>
		/// Whether the selected edits can be copied into the left (or right) text.
		/// </summary>
		public bool CanCopyLeft() => Doc.SelectedEditsCount > 0 && !LeftTextEditor.IsReadOnly;
		public bool CanCopyRight() => Doc.SelectedEditsCount > 0 && !RightTextEditor.IsReadOnly;

		public void CopySelectedEdits(bool leftToRight, bool stepAfterCopy)
		{
			if (Doc.SelectedEditsCount <= 0)
				return;
			Doc.CopySelectedEdits(leftToRight);
			if (stepAfterCopy)
				NextEditBlock();
		}

		/// <summary>
		/// The selected edits, or all edits when none are selected, as a unified-style listing: plain
		/// text and HTML go to the clipboard together.
		/// </summary>
		public void CopyAsUnifiedDiff()
		{
			int index = 0;
			int count = Doc.Edits.Count;
			if (Doc.SelectedEditsCount > 0)
			{
				index = Doc.SelectedEditsIndex;
				count = Doc.SelectedEditsCount;
			}
			Doc.GetStringRepresentation(index, count, out string text, out string html);

			var data = new DataObject();
			data.SetText(text);
			data.SetData(DataFormats.Html, CreateClipboardHtml(ComparisonDocument.UniDiffCss, html));
			try
			{
				Clipboard.SetDataObject(data, true);
			}
			catch (Exception exception)
			{
				MiscUtils.ShowMessageBox("Copying text to clipboard failed with message:\n\n" + exception.Message, MessageBoxButton.OK, MessageBoxImage.Error);
			}
		}

		/// <summary>
		/// Wraps a fragment in the clipboard's HTML format, whose header gives UTF-8 byte offsets.
		/// </summary>
		private static string CreateClipboardHtml(string head, string fragment)
		{
			const string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
			string before = "<html><head>" + head + "</head><body><!--StartFragment-->";
			const string after = "<!--EndFragment--></body></html>";
			int startHtml = string.Format(header, 0, 0, 0, 0).Length;
			int startFragment = startHtml + Encoding.UTF8.GetByteCount(before);
			int endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
			int endHtml = endFragment + Encoding.UTF8.GetByteCount(after);
			return string.Format(header, startHtml, endHtml, startFragment, endFragment) + before + fragment + after;
		}

		/// <summary>
		/// Sorts or filters the selected lines (all lines when nothing is selected) of the last
		/// selected editor with the options chosen in SortLinesDialog.
		/// </summary>
		public void SortSelectedLines()
		{
			var app = Application.Current as App;
			var dialog = new SortLinesDialog { Owner = app.Win };
			if (dialog.ShowDialog() != true)
				return;

			SettingsData s = app.Settings;
			SortLinesOptions options = 0;
			if (s.SortLinesAlphabetically)
				options |= SortLinesOptions.SortAlphabetically;
			if (s.SortLinesIgnoreCharacterCasing)
				options |= SortLinesOptions.IgnoreCasing;
			if (s.SortLinesIgnoreWhitespace)
				options |= SortLinesOptions.IgnoreStartingWhitespace;
			if (s.SortLinesReverseSorting)
				options |= SortLinesOptions.Reverse;
			if (s.SortLinesRemoveEmptyLines)
				options |= SortLinesOptions.RemoveEmptyLines;
			if (s.SortLinesRemoveDuplicateLines)
				options |= SortLinesOptions.RemoveDuplicates;

			TextEditor editor = GetLastSelectedTextEditor();
			TextDocument document = editor.Document;
			int firstLine = 1;
			int lastLine = document.LineCount;
			// With nothing selected, the empty line after a final break is not part of the block.
			if (lastLine > 1 && document.GetLineByNumber(lastLine).Length == 0)
				lastLine--;
			if (editor.SelectionLength > 0)
			{
				firstLine = document.GetLineByOffset(editor.SelectionStart).LineNumber;
				DocumentLine endLine = document.GetLineByOffset(editor.SelectionStart + editor.SelectionLength);
				lastLine = endLine.LineNumber;
				// A selection ending at the start of a line does not take that line.
				if (lastLine > firstLine && endLine.Offset == editor.SelectionStart + editor.SelectionLength)
					lastLine--;
			}
			LinesOperations.SortAndFilterLines(IsLeftEditor(editor) ? Doc.Left : Doc.Right, options, firstLine, lastLine - firstLine + 1,
				SettingsData.SortDlgFilterLinesContainingString, SettingsData.SortDlgFilterLinesNotContainingString);
		}

		/// <summary>
		/// Starts an alignment marker at the caret line; the next click in the other editor picks the
		/// line it is aligned with.
		/// </summary>
		public void AddManualAlignmentMarker()
		{
			TextEditor editor = GetLastSelectedTextEditor();
			m_alignMarkerIsLeft = IsLeftEditor(editor);
			m_alignMarkerLine = editor.TextArea.Caret.Line - 1;
			NotificationText = "Click the line in the " + (m_alignMarkerIsLeft ? "right" : "left") + " text to align with line " + (m_alignMarkerLine + 1) + ".";
			(Application.Current as App).Win.UpdateNotificationArea();
		}

		/// <summary>
		/// Aligns the two lines and rediffs: an empty block at them splits the diff there (the engine
		/// drops Locked edits afterwards, so they must cover no lines). Markers that would cross or
		/// share a line with the new one are dropped, so the blocks stay ascending on both sides.
		/// </summary>
		private void AddLockedBlock(int leftLine, int rightLine)
		{
			List<LockedBlock> blocks = Doc.LockedBlocks;
			blocks.RemoveAll(b => b.LeftLineNumber == leftLine || b.RightLineNumber == rightLine || ((b.LeftLineNumber < leftLine) != (b.RightLineNumber < rightLine)));
			int insertAt = blocks.FindIndex(b => b.LeftLineNumber > leftLine);
			blocks.Insert(insertAt < 0 ? blocks.Count : insertAt, new LockedBlock { LeftLineNumber = leftLine, LeftCount = 0, RightLineNumber = rightLine, RightCount = 0 });
			Doc.Reload(true, false, false);
			(Application.Current as App).Win.UpdateNotificationArea();
		}

		public void ClearManualAlignmentMarkers()
		{
			m_alignMarkerLine = -1;
			Doc.LockedBlocks.Clear();
			Doc.Reload(true, false, false);
		}

		// Find and highlights

		/// <summary>
		/// Highlights the selected text (or the last searched text) in both editors and selects its
		/// next occurrence in the last selected editor, wrapping at the end.
		/// </summary>
		public void Find()
		{
			TextEditor editor = GetLastSelectedTextEditor();
			string search = editor.SelectedText;
			if (string.IsNullOrEmpty(search) || search.IndexOfAny(new[] { '\r', '\n' }) != -1)
				search = (IsLeftEditor(editor) ? LeftStringHighlights : RightStringHighlights).String;
			if (string.IsNullOrEmpty(search))
				return;

			LeftStringHighlights.String = search;
			RightStringHighlights.String = search;
			UpdateHighlights();
			Thumbnail.Update(false);

			StringComparison comparison = (Application.Current as App).Settings.SelectionHighlightingIgnoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
			string text = editor.Document.Text;
			int index = text.IndexOf(search, MathUtils.Min(text.Length, editor.SelectionStart + editor.SelectionLength), comparison);
			if (index == -1)
				index = text.IndexOf(search, 0, comparison);
			if (index != -1)
			{
				editor.Select(index, search.Length);
				ScrollLineIntoView(editor, editor.Document.GetLineByOffset(index).LineNumber - 1);
			}
		}

		public void UpdateHighlights()
		{
			SettingsData s = (Application.Current as App).Settings;
			LeftStringHighlights.Update(LeftTextEditor, !s.SelectionHighlightingIgnoreCase, s.SelectionHighlightingWholeWord);
			RightStringHighlights.Update(RightTextEditor, !s.SelectionHighlightingIgnoreCase, s.SelectionHighlightingWholeWord);
			LeftTextEditor.TextArea.TextView.InvalidateLayer(KnownLayer.Selection);
			RightTextEditor.TextArea.TextView.InvalidateLayer(KnownLayer.Selection);
		}

		public void ResetHighlights(bool resetLeft, bool resetRight)
		{
			if (resetLeft)
				LeftStringHighlights.Clear();
			if (resetRight)
				RightStringHighlights.Clear();
			LeftTextEditor.TextArea.TextView.InvalidateLayer(KnownLayer.Selection);
			RightTextEditor.TextArea.TextView.InvalidateLayer(KnownLayer.Selection);
		}

		// Files

		/// <summary>
		/// Saves each side with unsaved changes; false when a save failed or was cancelled.
		/// </summary>
		public bool Save()
		{
			bool saveLeft = LeftTextIsDirty;
			bool saveRight = RightTextIsDirty;
			bool ok = true;
			if (saveLeft)
				ok = Doc.Left.Save(false, rediff: !saveRight);
			if (ok && saveRight)
				ok = Doc.Right.Save(false);
			UpdateHeaderText();
			return ok;
		}

		public bool SaveLeft(bool saveAs)
		{
			bool ok = Doc.Left.Save(saveAs);
			UpdateHeaderText();
			return ok;
		}

		public bool SaveRight(bool saveAs)
		{
			bool ok = Doc.Right.Save(saveAs);
			UpdateHeaderText();
			return ok;
		}

		public void Rediff()
		{
			Doc.Reload(true, false, false);
			m_lastDiffSettings = (Application.Current as App).Settings.Clone();
		}

		public void ReloadTab()
		{
			if ((LeftTextIsDirty && !ConfirmDiscardChanges(true)) || (RightTextIsDirty && !ConfirmDiscardChanges(false)))
				return;
			Doc.Reload(true);
			m_lastDiffSettings = (Application.Current as App).Settings.Clone();
		}

		/// <summary>
		/// Reads one side again with the given encoding; null goes back to detection.
		/// </summary>
		public void SetEncodingOverride(bool isLeft, Encoding encoding)
		{
			if ((isLeft ? LeftTextIsDirty : RightTextIsDirty) && !ConfirmDiscardChanges(isLeft))
				return;
			(isLeft ? Doc.Left : Doc.Right).SetEncodingUserOverride(encoding);
			Doc.Reload(true, isLeft, !isLeft);
		}

		private void EncodingLabel_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			bool isLeft = sender == LeftStatusPart3;
			var menu = new ContextMenu();
			EncodingMenuHelper.AddEncodingMenuItems(menu, (item, args) =>
			{
				var menuItem = (MenuItem)item;
				Encoding encoding = menuItem.Tag is EncodingInfo info ? info.GetEncoding() : EncodingMenuHelper.GetEncodingFromSelectableEncodings((SelectableEncodings)(int)menuItem.Tag);
				SetEncodingOverride(isLeft, encoding);
			});
			menu.PlacementTarget = (UIElement)sender;
			menu.IsOpen = true;
		}

		public void SwapLeftRight()
		{
			Doc.SwapLeftRight();
			UpdatePathColors();
			UpdateHeaderText();
		}

		/// <summary>
		/// Offers to save each side with unsaved changes; false keeps the tab open.
		/// </summary>
		public bool OnClose()
		{
			foreach (bool isLeft in new[] { true, false })
			{
				if (!(isLeft ? LeftTextIsDirty : RightTextIsDirty))
					continue;
				ComparisonText text = isLeft ? Doc.Left : Doc.Right;
				string path = text.FilePath(true);
				MessageBoxResult result = MiscUtils.ShowMessageBox("Save changes to the " + (isLeft ? "left" : "right") + " text" +
					(string.IsNullOrWhiteSpace(path) ? "?" : ":\n\n" + path), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
				if (result == MessageBoxResult.Cancel)
					return false;
				if (result == MessageBoxResult.Yes && !text.Save(false, false))
					return false;
			}

			return true;
		}

		/// <summary>
		/// The undocked tab reads its files from disk, so unsaved changes must be saved first.
		/// </summary>
		public bool TryUndock()
		{
			if (!LeftTextIsDirty && !RightTextIsDirty)
				return true;
			if (MiscUtils.ShowMessageBox("The texts must be saved before the tab can be undocked. Save now?", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
				return false;
			return Save();
		}

		public void GetPaths(out string leftPath, out string rightPath)
		{
			leftPath = Doc.Left.FilePath(true) ?? "";
			rightPath = Doc.Right.FilePath(true) ?? "";
		}

		public UIButtons GetEnabledButtons()
		{
			UIButtons buttons = UIButtons.Reload;
			if (FindEdit(GetStepStart(true), 1, false) != -1)
				buttons |= UIButtons.Next;
			if (FindEdit(GetStepStart(false), -1, false) != -1)
				buttons |= UIButtons.Previous;
			return buttons;
		}

		/// <summary>
		/// Escape cancels a pending alignment marker (closing the tab on Escape is the window's).
		/// </summary>
		public void PreviewKeyPress(KeyEventArgs e)
		{
			if (e.Key == Key.Escape && m_alignMarkerLine >= 0)
			{
				m_alignMarkerLine = -1;
				NotificationText = "";
				(Application.Current as App).Win.UpdateNotificationArea();
				e.Handled = true;
			}
		}

		// Settings

		public void InvalidateSettings()
		{
			m_settingsInvalidated = true;
		}

		public void ApplySettings(SettingsData set)
		{
			m_settingsInvalidated = false;

			var fontFamily = new FontFamily(set.Font);
			// The setting is in points, WPF sizes are in 1/96 inch.
			double fontSize = set.FontSize * 96.0 / 72.0 * SettingsData.TextZoomPercent / 100.0;
			Brush selectionBrush = new SolidColorBrush(set.SelectionColor);
			Brush selectionForeground = new SolidColorBrush(set.SelectionForegroundColor);
			foreach (TextEditor editor in new[] { LeftTextEditor, RightTextEditor, ViewPaneTop, ViewPaneBottom })
			{
				editor.FontFamily = fontFamily;
				editor.FontSize = fontSize;
				editor.FontWeight = set.FontIsBold ? FontWeights.Bold : FontWeights.Normal;
				editor.Foreground = ColorManager.TextBrush;
				editor.Background = ColorManager.BackgroundBrush;
				editor.Options.IndentationSize = set.TabSize;
				editor.Options.ConvertTabsToSpaces = set.InsertSpacesInsteadOfTabs;
				editor.TextArea.SelectionBrush = selectionBrush;
				editor.TextArea.SelectionForeground = selectionForeground;
			}
			LeftTextEditor.ShowLineNumbers = set.ShowLeftLineNumbers;
			RightTextEditor.ShowLineNumbers = set.ShowRightLineNumbers;
			DiffLineBackgroundRenderer.UpdateWhitespaceCharacterStrings(fontFamily, fontSize);

			// The view pane editors hold one line each.
			ViewPaneTop.Height = ViewPaneBottom.Height = Math.Ceiling(fontSize * fontFamily.LineSpacing) + 4;
			ViewPaneGrid.Visibility = set.ShowViewPane ? Visibility.Visible : Visibility.Collapsed;
			StatusBarGrid.Visibility = set.ShowStatusbar ? Visibility.Visible : Visibility.Collapsed;
			Grid.SetColumn(ThumbGrid, set.ThumbScrollLeft ? 0 : 4);
			ThumbLeftColumn.Width = set.ThumbScrollLeft ? GridLength.Auto : new GridLength(0);
			ThumbRightColumn.Width = set.ThumbScrollLeft ? new GridLength(0) : GridLength.Auto;
			Thumbnail.SetWidth(set.ThumbScrollWidth);
			SplitterIndicator.SplitterWidth = set.SplitterWidth;
			SplitterColumn.Width = new GridLength(set.SplitterWidth);

			Doc.Left.UpdateSyntaxHighlighting();
			Doc.Right.UpdateSyntaxHighlighting();
			UpdatePathColors();

			set.UpdateDiffRules(Doc.CurrentDiffRules);
			Doc.CurrentDiffRules.SetSpacesPerTab(set.TabSize);
			if (m_hasBeenLoadedOnce && m_lastDiffSettings != null && set.NeedReDiff(m_lastDiffSettings))
				Doc.Reload(true, false, false);
			m_lastDiffSettings = set.Clone();

			UpdateHighlights();
			UpdateCaretInfo();
			RefreshViews();
		}

		public void TabHeaderSettingsChanged()
		{
			UpdateHeaderText(updateWindowHeader: false);
		}

		// Header, status bar, view pane and notifications

		/// <summary>
		/// Number of difference blocks, grouped as navigation groups them.
		/// </summary>
		private int CountEditBlocks()
		{
			int blocks = 0;
			for (int i = 0; i < Doc.Edits.Count;)
			{
				Doc.GetEditBlockAtIndex(i, true, out _, out _, out _, out _, out int count, out bool isNonMatch);
				if (isNonMatch)
					blocks++;
				i += count;
			}
			return blocks;
		}

		public void UpdateHeaderText(bool updateWindowHeader = true, bool forceHideDiffCount = false)
		{
			var app = Application.Current as App;
			if (app.Win == null)
				return;
			GetPaths(out string leftPath, out string rightPath);
			int diffCount = forceHideDiffCount || !Doc.DiffCompletedSuccessfully ? -1 : CountEditBlocks();
			bool isDirty = LeftTextIsDirty || RightTextIsDirty;
			m_wasDirty = isDirty;

			if (updateWindowHeader && (app.Win.TabControl == null || app.Win.GetActiveTabControl() == this))
				app.Win.Title = MiscUtils.CreateWindowTitle(leftPath, rightPath, true, diffCount, isDirty);

			TabItem tab = MiscUtils.GetUIElementOwnerOfType<TabItem>(this);
			if (tab != null)
				app.Win.SetTabHeader(tab, MiscUtils.CreateTabHeader(leftPath, rightPath, true, diffCount, isDirty, "Text diff"));
		}

		public void UpdatePathColors()
		{
			bool leftActive = IsLeftEditor(GetLastSelectedTextEditor());
			PathToLeft.UpdateColorsAndBorders(leftActive, Doc.Left.FailedToLoadFromFile);
			PathToRight.UpdateColorsAndBorders(!leftActive, Doc.Right.FailedToLoadFromFile);
		}

		public void UpdateCaretInfo()
		{
			LeftStatusPart1.Text = "Ln " + LeftTextEditor.TextArea.Caret.Line + ", Col " + LeftTextEditor.TextArea.Caret.Column;
			RightStatusPart1.Text = "Ln " + RightTextEditor.TextArea.Caret.Line + ", Col " + RightTextEditor.TextArea.Caret.Column;
			LeftStatusPart2.Text = LeftTextEditor.Document.LineCount + " lines";
			RightStatusPart2.Text = RightTextEditor.Document.LineCount + " lines";
		}

		/// <summary>
		/// Marks both encoding labels when the two sides are read with different encodings.
		/// </summary>
		public void UpdateStatusBarEncodingHighlight()
		{
			Brush background = LeftStatusPart3.Text != RightStatusPart3.Text ? ColorManager.InvalidPathBackgroundBrush : ColorManager.TransparentBrush;
			LeftStatusPart3.Background = background;
			RightStatusPart3.Background = background;
		}

		/// <summary>
		/// Shows the caret line of the last selected editor and its counterpart, one above the other,
		/// with their changed characters.
		/// </summary>
		public void UpdateFocusedViewPane()
		{
			if (ViewPaneGrid.Visibility != Visibility.Visible)
				return;

			TextEditor editor = GetLastSelectedTextEditor();
			bool isLeft = IsLeftEditor(editor);
			int line = editor.TextArea.Caret.Line - 1;
			int otherLine = line;
			if (Doc.Edits.Count > 0)
			{
				SequenceEdit edit = isLeft ? Doc.GetEditFromLeftLineNumber(line) : Doc.GetEditFromRightLineNumber(line);
				if (edit != null && (isLeft ? edit.RightLength : edit.LeftLength) == 0)
					otherLine = -1;
				else
					otherLine = (int)(isLeft ? Doc.GetRightLineNumberFromLeft(line) : Doc.GetLeftLineNumberFromRight(line));
			}

			SetViewPaneLine(ViewPaneTop, m_viewPaneTopRenderer, LeftTextEditor, isLeft ? line : otherLine, true);
			SetViewPaneLine(ViewPaneBottom, m_viewPaneBottomRenderer, RightTextEditor, isLeft ? otherLine : line, false);
		}

		private void SetViewPaneLine(TextEditor pane, DiffLineViewPaneBackgroundRenderer renderer, TextEditor source, int zeroBasedLine, bool isLeft)
		{
			TextDocument document = source.Document;
			if (zeroBasedLine < 0 || zeroBasedLine >= document.LineCount)
			{
				pane.Text = "";
				renderer.Edits = null;
				renderer.LineDelimiter = null;
			}
			else
			{
				DocumentLine line = document.GetLineByNumber(zeroBasedLine + 1);
				pane.Text = document.GetText(line.Offset, line.Length);
				renderer.Edits = Doc.GetStringEdits(zeroBasedLine, isLeft);
				renderer.LineDelimiter = DiffLineBackgroundRenderer.GetLineDelimiter(line, document);
			}
			if (pane.SyntaxHighlighting != source.SyntaxHighlighting)
				pane.SyntaxHighlighting = source.SyntaxHighlighting;
			pane.TextArea.TextView.Redraw();
		}

		/// <summary>
		/// Queues UpdatePopupAndNotifications until the dispatcher is idle, so the file-changed popup
		/// comes after the load or window activation that asked for it.
		/// </summary>
		public void UpdatePopupAndNotificationsDelayed()
		{
			if (m_popupUpdatePending)
				return;
			m_popupUpdatePending = true;
			Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(UpdatePopupAndNotifications));
		}

		/// <summary>
		/// On the active tab, asks (or per FileChangedOnDiskSetting decides) whether to reload files
		/// changed on disk; then refreshes the notification text and the main window's area.
		/// </summary>
		private void UpdatePopupAndNotifications()
		{
			m_popupUpdatePending = false;
			var app = Application.Current as App;
			MainWindow win = app.Win;
			if (win == null || win.MainWindowIsClosed || win.GetActiveTabControl() != this)
				return;

			bool changedLeft = Doc.Left.ShowChangedOnDiskRequested;
			bool changedRight = Doc.Right.ShowChangedOnDiskRequested;
			if (changedLeft || changedRight)
			{
				Doc.Left.ShowChangedOnDiskRequested = false;
				Doc.Right.ShowChangedOnDiskRequested = false;
				SettingsData settings = app.Settings;
				bool reload = settings.FileChangedOnDiskSetting == SettingsData.FileChangedOnDiskBehaviour.AlwaysReload;
				if (settings.FileChangedOnDiskSetting == SettingsData.FileChangedOnDiskBehaviour.ShowPopUp)
				{
					string which = changedLeft && changedRight ? "Both files have" : (changedLeft ? "The left file has" : "The right file has");
					bool dirty = (changedLeft && LeftTextIsDirty) || (changedRight && RightTextIsDirty);
					var popup = new CustomizablePopupDialog(which + " changed on disk:\n\n" +
						(changedLeft ? Doc.Left.FilePath(true) + "\n" : "") + (changedRight ? Doc.Right.FilePath(true) + "\n" : "") +
						"\nReload" + (dirty ? " and lose the unsaved changes" : "") + "?", CustomDialogIcon.Question, false, CustomPopupDialogStacking.BottomRight);
					popup.AddOption("_Yes", CustomDialogResult.Yes, true);
					popup.AddOption("_No", CustomDialogResult.No);
					popup.AddOption("_Always", CustomDialogResult.Always);
					popup.AddOption("Ne_ver", CustomDialogResult.Never);
					popup.ShowDialog();
					reload = popup.CustomResult == CustomDialogResult.Yes || popup.CustomResult == CustomDialogResult.Always;
					if (popup.CustomResult == CustomDialogResult.Always || popup.CustomResult == CustomDialogResult.Never)
					{
						settings.FileChangedOnDiskSetting = popup.CustomResult == CustomDialogResult.Always ?
							SettingsData.FileChangedOnDiskBehaviour.AlwaysReload : SettingsData.FileChangedOnDiskBehaviour.NeverReload;
						settings.Save();
					}
				}
				if (reload)
					Doc.Reload(true, changedLeft, changedRight);
			}

			if (m_alignMarkerLine < 0)
				NotificationText = GetNotificationText();
			win.UpdateNotificationArea();
			NotificationForceUseAnimation = false;
		}

		private string GetNotificationText()
		{
			if (Doc.Left.FailedToLoadFromFile || Doc.Right.FailedToLoadFromFile)
				return "Failed to open the " + (Doc.Left.FailedToLoadFromFile ? (Doc.Right.FailedToLoadFromFile ? "left and right files" : "left file") : "right file") + ".";
			if (!Doc.DiffCompletedSuccessfully)
				return "";
			switch (WhitespaceUtils.EditsOnlyContainWhitespaceChanges(this))
			{
				case WhitespaceUtils.EditsContentResult.Match: return "The texts are identical.";
				case WhitespaceUtils.EditsContentResult.WhitespaceChangesOnly: return "The texts differ only in whitespace.";
				default: return "";
			}
		}
	}

	/// <summary>
	/// A highlighted string of one side and, per line, where it occurs; filled by
	/// HighlightsBackgroundRenderer.CreateHighlights.
	/// </summary>
	public sealed class StringHighlights
	{
		private FastList<Highlight>[] m_lines;

		public string String { get; set; }

		public FastList<Highlight> GetHighlightsForLine(int zeroBasedLineNumber)
		{
			if (m_lines == null || zeroBasedLineNumber < 0 || zeroBasedLineNumber >= m_lines.Length)
				return null;
			return m_lines[zeroBasedLineNumber];
		}

		public void Update(TextEditor editor, bool caseSensitive, bool wholeWord)
		{
			// Nothing to find and nothing found before: skip the scan of the text.
			if (string.IsNullOrEmpty(String) && m_lines == null)
				return;
			HighlightsBackgroundRenderer.CreateHighlights(ref m_lines, editor, String, caseSensitive, wholeWord);
		}

		public void Clear()
		{
			String = null;
			m_lines = null;
		}
	}

	/// <summary>
	/// Drawing half of the renderer whose other half (fields, layer, CreateHighlights) is in MiscUtils.cs.
	/// </summary>
	public sealed partial class HighlightsBackgroundRenderer
	{
		public void Draw(TextView textView, DrawingContext drawingContext)
		{
			SettingsData s = (Application.Current as App).Settings;
			StringHighlights highlights = m_isLeft ? m_owner.LeftStringHighlights : m_owner.RightStringHighlights;
			if (!s.SelectionHighlightingInText || string.IsNullOrEmpty(highlights.String) || !textView.VisualLinesValid)
				return;

			var brush = new SolidColorBrush(s.SelectionHighlightColor);
			int length = highlights.String.Length;
			foreach (VisualLine visualLine in textView.VisualLines)
			{
				FastList<Highlight> onLine = highlights.GetHighlightsForLine(visualLine.FirstDocumentLine.LineNumber - 1);
				if (onLine == null)
					continue;
				foreach (Highlight highlight in onLine.ReadOnlySpan)
				{
					foreach (Rect r in BackgroundGeometryBuilder.GetRectsFromVisualSegment(textView, visualLine, highlight.WordOffset, highlight.WordOffset + length))
						drawingContext.DrawRectangle(brush, null, r);
				}
			}
		}
	}
}
