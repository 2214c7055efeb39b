/*
 * Keeps one pane's side of a comparison in step with its file, its AvalonEdit editor and the
 * shared edit list. A path goes through ExamineFilePath and SetFilePath, which pick a highlighter
 * and restart the FileSystemWatcher. UpdateFromFile then detects the encoding, reads the bytes,
 * hands the text to the owner and clears the dirty mark. Setup builds m_linesInfo, a per-line
 * table mapping each line to its index in the owner's edit list. LineInserted, LineRemoved and
 * EditRemoved keep that table and the edits' line ranges shifted as the user types. Save writes
 * through the editor while the watcher is paused, so the app's own write raises no change notice.
 */
using DiffCore;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ICSharpCode.AvalonEdit;
using AvalonEdit = ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using Lidgren.Core;

namespace Diffinity
{
	/// <summary>
	/// A class representing either the left or right text (document) in a diff tab.
	/// </summary>
	sealed class ComparisonText
	{
		/// <summary>
		/// The tab that holds both editors and the shared comparison document; every edit list,
		/// rule set and status label used here is reached through it.
		/// </summary>
		private readonly DiffTabControl m_owner;

		/// <summary>
		/// Picks which side of each edit (the Left or Right fields) this instance reads and shifts,
		/// and which editor, label and recent-path list it uses.
		/// </summary>
		private bool m_isLeft;

		/// <summary>
		/// Set when a path is given but its contents could not be read; an empty path never counts
		/// as a failure.
		/// </summary>
		private bool m_failedToLoadFromFile;

		/// <summary>
		/// True when the previous watcher event was a rename or delete; a rename that follows is
		/// then treated as a content change.
		/// </summary>
		private bool m_vsHackDeleteTriggeredOnFile;

		/// <summary>
		/// Widest line in columns after tab expansion; reset to zero on reload and refilled by
		/// UpdateMaxColumns.
		/// </summary>
		private int m_maxColumns;

		/// <summary>
		/// May carry the \\?\ long-path prefix; FilePath(true) strips it for display.
		/// </summary>
		private string m_filePath;

		/// <summary>
		/// Path used by the latest UpdateFromFile, whether or not the read worked;
		/// HasTriedToLoadFile compares it with m_filePath.
		/// </summary>
		private string m_lastLoadedFilePath;

		/// <summary>
		/// Encoding used for reading, for the editor's save encoding and for the status label; it
		/// comes from the override or from detection.
		/// </summary>
		private Encoding m_currentEncoding;

		/// <summary>
		/// When non-null it replaces detection in UpdateEncodingForCurrentFile; Save sets it to
		/// UTF-8 when the user agrees.
		/// </summary>
		private Encoding m_encodingUserOverride;

		/// <summary>
		/// Both bounds are -1 when no edit is selected; see UpdateSelectedEditLines.
		/// </summary>
		private int m_selectedEditsLinesStart;

		private int m_selectedEditsLinesEnd;

		/// <summary>
		/// Watches only this one file name in its folder; it is replaced whenever the path changes
		/// and paused around saves.
		/// </summary>
		private FileSystemWatcher m_fileWatcher;

		/// <summary>
		/// One entry per line of this pane, holding the index into the owner's edit list and the
		/// line's string edits; its count must match the editor's line count, which Validate
		/// checks.
		/// </summary>
		private readonly FastList<LineInfo> m_linesInfo = new FastList<LineInfo>(128);

		/// <summary>
		/// Whether the text is altered after loading.
		/// </summary>
		public bool HasChangedOnDisk
		{
			// Set from the watcher callback and cleared by UpdateFromFile once the file has been
			// read again.
			get;
			set;
		}

		/// <summary>
		/// Whether to show the notification about the text being changed on disk.
		/// If the tab is not active, this flag is used to show the notification when it gets re-activated.
		/// </summary>
		public bool ShowChangedOnDiskRequested
		{
			// Stays set while the tab is inactive, so the notice can be shown when the tab is
			// activated.
			get;
			set;
		}

		/// <summary>
		/// Whether the loading attempt failed (unable to open a file).
		/// </summary>
		public bool FailedToLoadFromFile
		{
			get
			{
				return m_failedToLoadFromFile;
			}
		}

		/// <summary>
		/// Whether the loading attempt is already tried.
		/// </summary>
		public bool HasTriedToLoadFile
		{
			get
			{
				// True only after UpdateFromFile ran for the current path; a later SetFilePath
				// with a different path makes it false again, and an empty path always gives
				// false.
				return (!string.IsNullOrWhiteSpace(m_filePath) && m_lastLoadedFilePath == m_filePath);
			}
		}

		/// <summary>
		/// Whether the file is read only (only applicable if a file path is set).
		/// </summary>
		public bool IsReadOnly
		{
			get
			{
				// Existence is checked first because GetAttributes throws for a missing file; a
				// null or empty path gives false.
				return File.Exists(m_filePath) &&
					((File.GetAttributes(m_filePath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly);
			}
		}

		/// <summary>
		/// Whether the file exists or not.
		/// </summary>
		public bool FileExists
		{
			get
			{
				return File.Exists(m_filePath);
			}
		}

		/// <summary>
		/// The maximum length of any line in the document (as number of columns when tabs are expanded).
		/// </summary>
		public int MaxColumns
		{
			get
			{
				return m_maxColumns;
			}
		}

		/// <summary>
		/// The count of lines in the document (should match the line count in the AvalonEdit document).
		/// </summary>
		public int LinesCount
		{
			get
			{
				return m_linesInfo.Count;
			}
		}

		/// <summary>
		/// Start zero based line number of any selected edit in this document.
		/// </summary>
		public int SelectedEditsLinesStart
		{
			get
			{
				return m_selectedEditsLinesStart;
			}
		}

		/// <summary>
		/// End zero based line number of any selected edit in this document.
		/// </summary>
		public int SelectedEditsLinesEnd
		{
			get
			{
				return m_selectedEditsLinesEnd;
			}
		}

		/// <summary>
		/// Whether this is the left text of the tab or not.
		/// </summary>
		public bool IsLeft
		{
			get
			{
				return m_isLeft;
			}
			set
			{
				m_isLeft = value;
			}
		}

		/// <summary>
		/// Convenience accessor to get this text's corresponding AvalonEdit TextEditor instance.
		/// </summary>
		public AvalonEdit.TextEditor TextEditor
		{
			get
			{
				return m_isLeft ? m_owner.LeftTextEditor : m_owner.RightTextEditor;
			}
		}

		/// <summary>
		/// A list of edits that have been edited in this document.
		/// This allows to keep track of which text string edits
		/// should be reset when a rule change happens and causes a rediff.
		/// </summary>
		public HashSet<SequenceEdit> ModifiedEdits
		{
			// EditorDocumentChanged recomputes string edits for the entries that are still Modify
			// and empties the set on the next change in this pane.
			get;
			set;
		}

		public ComparisonText(bool isLeft, DiffTabControl owner)
		{
			m_owner = owner;
			m_isLeft = isLeft;
			// Starts empty so EditorDocumentChanged can iterate it without a null check.
			ModifiedEdits = new HashSet<SequenceEdit>();
		}

		/// <summary>
		/// Gets the text document file path (can be null if no file for this text).
		/// </summary>
		public string FilePath(bool removeAnyPrefix)
		{
			// Example: \\?\C:\dir\a.txt with removeAnyPrefix gives C:\dir\a.txt; the four removed
			// characters are the prefix itself, and a path without the prefix is returned
			// unchanged.
			if (!removeAnyPrefix ||
				m_filePath == null ||
				!m_filePath.StartsWith("\\\\?\\"))
			{
				return m_filePath;
			}
			else
			{
				return m_filePath.Remove(0, 4);
			}
		}

		/// <summary>
		/// Notifies this instance that the document changed.
		/// </summary>
		public void EditorDocumentChanged(object sender, EventArgs e)
		{
			// Reloads and edit copies rewrite the text themselves and rebuild the line table, so
			// their change events are ignored here.
			if (m_owner.Doc.InProgress == OperationInProgress.Reloading ||
				m_owner.Doc.InProgress == OperationInProgress.CopyEdits)
			{
				return;
			}

			// Highlights are refreshed for every other change, including ones raised by the other
			// pane's editor.
			m_owner.UpdateHighlights();

			AvalonEdit.TextEditor avalonEdit = TextEditor;

			if (m_owner.Doc.ForceRediffTriggeredByAvalonEdit)
			{
				// Some edit happened but AvalonEdit didn't give the change information.
				// We have to rediff everything, expensive but rare.
				m_owner.Doc.ForceRediffTriggeredByAvalonEdit = false;
				m_owner.Doc.Reload(true, false, false);
			}
			else if (avalonEdit == sender)
			{
				// LineInserted ignores new lines while the edit list is empty, so a full reload is
				// used instead of patching.
				if (m_owner.Doc.Edits.Count == 0)
				{
					m_owner.Doc.Reload(true, false, false);
				}
				else
				{
					// To reduce overhead, we only set TextNeedsRediff after changes
					//   instead of updating diff immediately.
					// The actual rediff happens on a timer:
					//   - after slight delay
					//   - when text contents are guaranteed to be in sync
					//   - to keep UI responsive
					m_owner.Doc.TextNeedsRediff = true;

					// Edits touched since the last change get their string edits recomputed
					// against the current rules; the set is then emptied so each is handled once.
					if (ModifiedEdits.Count > 0)
					{
						foreach (SequenceEdit edit in ModifiedEdits)
						{
							// Only edits that are still modifications get their string edits updated.
							if (edit.DiffType == SequenceEditType.Changed)
							{
								m_owner.Doc.UpdateMatchStringEditsForEdit(edit,
									m_owner.Doc.CurrentDiffRules, false);
							}
						}
						ModifiedEdits.Clear();
					}
				}
			}

			// A pane with no file that has been emptied is marked clean, so clearing it leaves no
			// unsaved-changes mark.
			if (string.IsNullOrWhiteSpace(m_filePath) == true &&
				avalonEdit == sender &&
				avalonEdit.Document.TextLength == 0)
			{
				MarkAsNotDirty();
			}
		}
		/// <summary>
		/// Characters stripped only from the ends of a path, so a quoted or newline-terminated
		/// paste still resolves; a drive colon inside the path is untouched.
		/// </summary>
		private static char[] s_badChars = new char[] { '\n','\r','\t','<' ,'>' ,':' ,'"' ,'|' ,'?' ,'*' };

		/// <summary>
		/// Examines the provided file path to ensure it doesn't have common problems
		/// such as newlines, prefix marker chars or long path marker prefix.
		/// </summary>
		public static string ExamineFilePath(string path, out bool exists)
		{
			if (path != null)
			{
				// Example: a pasted "C:\dir\a.txt" with its quotes and a trailing line break
				// becomes C:\dir\a.txt.
				path = path.TrimEnd(s_badChars);
				path = path.TrimStart(s_badChars);
			}

			// A null, empty or fully trimmed path yields an empty string and exists=false.
			if (string.IsNullOrWhiteSpace(path))
			{
				exists = false;
				return "";
			}

			string result = path;

			try
			{
				// Try without any "\\?\" prefix marker first:
				result = Path.GetFullPath(path);
				// GetFullPath also resolves relative paths against the current directory; for
				// malformed input it throws, and the next attempt then works on the trimmed input.
				if (File.Exists(result))
				{
					exists = true;
					return result;
				}
			}
			catch
			{
			}

			try
			{
				// Try toggling the "\\?\" prefix marker next.
				string withPrefix = result;
				// Toggle: a prefixed path is tried without the prefix and a plain one with it, so
				// either form of a long path can be found.
				if (withPrefix.StartsWith("\\\\?\\"))
				{
					withPrefix = withPrefix.Remove(0, 4);
				}
				else
				{
					withPrefix = "\\\\?\\" + withPrefix;
				}
				if (File.Exists(withPrefix))
				{
					exists = true;
					return withPrefix;
				}
			}
			catch
			{
			}

			// When neither form exists, the full path (or the trimmed input if GetFullPath threw)
			// is returned so the caller can still show it or save to it.
			exists = false;
			return result;
		}

		/// <summary>
		/// Sets up the internal file path using the provided path.
		/// Automatically determines whether the file exists.
		/// </summary>
		public void SetFilePath(string path, TimingBase timing = null)
		{
			bool exists;

			m_filePath = ExamineFilePath(path, out exists);

			// Highlighting follows the extension, so it is reselected on every path change; the
			// watcher only starts for an existing file.
			UpdateSyntaxHighlighting(timing);
			SetFileToWatch(exists ? m_filePath : null);
		}

		/// <summary>
		/// Sets up the internal file path using the provided path.
		/// Uses the provided exists flag, this is expensive enough that this
		/// might be called from a background thread, then using the earlier determined value here.
		/// </summary>
		public void SetProcessedFilePath(string path, bool exists, TimingBase timing = null)
		{
			// The path is taken as given, so callers must already have run it through
			// ExamineFilePath.
			m_filePath = path;

			UpdateSyntaxHighlighting(timing);
			SetFileToWatch(exists ? m_filePath : null);
		}

		private void SetFileToWatch(string fileToWatch)
		{
			try
			{
				// The old watcher is detached first so no event for a previous path reaches this
				// instance; the rename/delete flag is reset with it.
				if (m_fileWatcher != null)
				{
					m_fileWatcher.EnableRaisingEvents = false;
					m_fileWatcher.Changed -= FileWatcher_Changed;
					m_fileWatcher.Renamed -= FileWatcher_Changed;
					m_fileWatcher.Deleted -= FileWatcher_Changed;
					m_fileWatcher.Dispose();
					m_fileWatcher = null;
					m_vsHackDeleteTriggeredOnFile = false;
				}

				// A null or blank path means stop watching, which Save uses around its own write.
				if (!string.IsNullOrWhiteSpace(fileToWatch))
				{
					string dir = Path.GetDirectoryName(fileToWatch);
					string file = Path.GetFileName(fileToWatch);

					if (m_fileWatcher == null ||
						m_fileWatcher.Path != dir ||
						m_fileWatcher.Filter != file)
					{
						// The filter is the bare file name, so only events for that file in its
						// directory are raised.
						m_fileWatcher = new FileSystemWatcher(dir, file);
						m_fileWatcher.EnableRaisingEvents = true;
						m_fileWatcher.Changed += FileWatcher_Changed;
						m_fileWatcher.Renamed += FileWatcher_Changed;
						m_fileWatcher.Deleted += FileWatcher_Changed;
					}
				}
			}
			catch (Exception ex)
			{
				// Happens with malformed file names.
				m_fileWatcher = null;
			}
		}

		/// <summary>
		/// FileSystemWatcher raises events on a thread-pool thread, so the UI work below is
		/// marshalled through the main window's dispatcher.
		/// </summary>
		private void FileWatcher_Changed(object sender, FileSystemEventArgs e)
		{
			// A Changed event always counts; a Renamed event counts only right after a rename or
			// delete of this file. A Deleted event on its own only sets the flag below.
			if (e.ChangeType == WatcherChangeTypes.Changed ||
				(m_vsHackDeleteTriggeredOnFile &&
				e.ChangeType == WatcherChangeTypes.Renamed))
			{
				// The flags are set before the dispatcher call, so an inactive tab still has them
				// when it is activated later.
				HasChangedOnDisk = true;
				ShowChangedOnDiskRequested = true;

				App app = (Application.Current as App);

				app.Win.Dispatcher.Invoke(delegate()
				{
					if (app == null || app.Win == null || app.Win.MainWindowIsClosed)
					{
						return;
					}

					// The notice is shown at once only when the window is focused and this tab is
					// the active one; otherwise ShowChangedOnDiskRequested stays set.
					if (ShowChangedOnDiskRequested &&
						app.Win.IsActive &&
						app.Win.GetActiveDiffTabControl() == m_owner)
					{
						m_owner.UpdatePopupAndNotificationsDelayed();
					}
				});
			}

			// Some editors overwrite a file by deleting or renaming it first,
			// so a following rename is treated as a change as well.
			m_vsHackDeleteTriggeredOnFile = (e.ChangeType == WatcherChangeTypes.Renamed ||
				e.ChangeType == WatcherChangeTypes.Deleted);
		}

		/// <summary>
		/// Update the syntax highlighting.
		/// </summary>
		public void UpdateSyntaxHighlighting(TimingBase timing = null)
		{
			try
			{
				// Path.GetExtension returns the extension with its dot, for example .cs, or an
				// empty string when there is none.
				var extension = string.IsNullOrWhiteSpace(m_filePath) ? null : Path.GetExtension(m_filePath);

				IHighlightingDefinition newHighlighter = GetHighlighterForExtension(extension);

				AvalonEdit.TextEditor textEditor = TextEditor;

				// Assigning only on change avoids re-highlighting the whole document for nothing.
				if (textEditor.SyntaxHighlighting != newHighlighter)
				{
					textEditor.SyntaxHighlighting = newHighlighter;
				}
			}
			catch
			{
				// Failed to highlight, maybe setting had invalid highlighter name
			}
			finally
			{
			}
		}

		private static IHighlightingDefinition GetHighlighterForExtension(string extension)
		{
			var settings = ((App)Application.Current).Settings;

			// With syntax colours turned off, every file is shown plain, and the default
			// highlighter is not used either.
			if (!settings.UseSyntaxColors)
			{
				return null;
			}

			if (!string.IsNullOrWhiteSpace(extension))
			{
				// Custom bindings first
				foreach (string entry in settings.CustomSyntaxHighlightingBindings)
				{
					if (!string.IsNullOrWhiteSpace(entry))
					{
						int index = entry.IndexOf('|');
						if (index != -1)
						{
							if (entry.Substring(0, index).Equals(extension, StringComparison.OrdinalIgnoreCase))
							{
								var definition = HighlightingManager.Instance.GetDefinition(entry.Substring(index + 1));
								if (definition == null)
								{
									// Stop here since custom definition name is broken
									// (next checks could coincidentally match and mess up colors)
									break;
								}
								else
								{
									return definition;
								}
							}
						}
					}
				}

				// Falls back to AvalonEdit's built-in mapping from extensions to definitions.
				var foundForExtension = HighlightingManager.Instance.GetDefinitionByExtension(extension);
				if (foundForExtension != null)
				{
					return foundForExtension;
				}
			}

			// Reached for files without an extension or without a match; an unknown name makes
			// GetDefinition return null.
			if (!string.IsNullOrWhiteSpace(settings.DefaultSyntaxHighlighter))
			{
				// Settings default as backup
				return HighlightingManager.Instance.GetDefinition(settings.DefaultSyntaxHighlighter);
			}

			return null;
		}

		/// <summary>
		/// Sets the encoding to always use for reading this file, or null to use automatic detection.
		/// </summary>
		public void SetEncodingUserOverride(Encoding encoding)
		{
			// The new encoding is applied at once to the editor and status label; the text is not
			// read again here.
			m_encodingUserOverride = encoding;
			UpdateEncodingForCurrentFile();
		}

		/// <summary>
		/// Informs the line info instance that the edit (line diff) is removed (widely done when copying edits).
		/// </summary>
		public void EditRemoved(int editIndex)
		{
			// Example: removing edit 2 turns lines owned by edits 2 and 5 into 1 and 4, so lines
			// of the removed edit join the edit before it.
			for (int n = 0; n < m_linesInfo.Count; n++)
			{
				// LineInfo is a struct, so it is copied out, changed and stored back.
				LineInfo info = m_linesInfo[n];
				if (info.EditIndex >= editIndex)
				{
					info.EditIndex--;
					m_linesInfo[n] = info;
				}
			}
		}

		/// <summary>
		/// Informs this instance of a line removal (removes it without changing the edit list).
		/// </summary>
		public void RemoveLinesInfo(int zeroBasedLineNumber)
		{
			// Only the line table changes; the caller keeps the edit list and document in step.
			m_linesInfo.RemoveAt(zeroBasedLineNumber);
		}

		/// <summary>
		/// Informs this instance of a line info insert (inserts without manipulating the edits list).
		/// </summary>
		public void InsertLinesInfo(int zeroBasedLineNumber, int editIndex, StringEdit[] edits)
		{
			m_linesInfo.Insert(zeroBasedLineNumber, new LineInfo
			{
				EditIndex = editIndex,
				StringEdits = edits,
			});
		}

		/// <summary>
		/// Sets the line info for a specific line (updates without touching the edits list).
		/// </summary>
		public void SetLinesInfo(int zeroBasedLineNumber, int editIndex, StringEdit[] edits)
		{
			m_linesInfo[zeroBasedLineNumber] = new LineInfo
			{
				EditIndex = editIndex,
				StringEdits = edits,
			};
		}

		/// <summary>
		/// Removes all stored line information.
		/// </summary>
		public void Reset()
		{
			// LinesCount stays zero until Setup runs again; GetEditIndex then returns 0 and
			// GetThumbColor returns Transparent.
			m_linesInfo.Clear();
		}

		/// <summary>
		/// Updates and reloads the text from files (or from memory if there is no file path).
		/// The same path is still used, so to change the path a new file, use SetFilePath first.
		/// </summary>
		public bool UpdateFromFile(bool forceSkipLoad = false)
		{
			App app = (Application.Current as App);
			SettingsData settings = app.Settings;
			MainWindow win = app.Win;

			// Update text path textbox to be in sync with the actual file path setting.
			UpdateFilePathTextbox();

			// forceSkipLoad acts as if the file were missing, so the editor text is kept and no
			// error is shown.
			bool fileExists = !forceSkipLoad && File.Exists(m_filePath);
			bool canLoadFileContents = string.IsNullOrWhiteSpace(m_filePath) ? false : fileExists;

			// The encoding is detected again for an existing file or a pane with no path; a
			// missing file keeps the last known encoding if there is one.
			if (fileExists || string.IsNullOrWhiteSpace(m_filePath) || m_currentEncoding == null)
			{
				UpdateEncodingForCurrentFile();
			}

			string newContents = null;
			string resultErrorMsg = "";

			try
			{
				if (canLoadFileContents)
				{
					// Open the text file using a stream reader (as read-only so we can read from active editor documents too).
					Encoding encoding = m_currentEncoding ?? Encoding.Default;

					// FileShare.ReadWrite lets the read succeed while another program holds the
					// file open for writing.
					using (var fs = new FileStream(m_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						var r = new BinaryReader(fs);

						// The length comes from FileInfo, so the whole file is read in one call
						// and decoded in one step.
						long length = new FileInfo(m_filePath).Length;
						byte[] data = r.ReadBytes((int)length);

						newContents = encoding.GetString(data);
					}

					// A decoded byte-order mark shows up as U+FEFF at the start; it is dropped so
					// it does not appear as text in the editor.
					if (newContents.Length > 0 && newContents[0] == '\uFEFF')
					{
						newContents = newContents.Substring(1);
					}
				}
			}
			catch (Exception ex)
			{
				// Treat this the same as if the file isn't there (but show a warning to the user).
				resultErrorMsg = ex.Message;
				canLoadFileContents = false;
			}

			// Recorded even on failure, so HasTriedToLoadFile reports that the attempt was made.
			m_lastLoadedFilePath = m_filePath;
			// An empty path is not a failure: it means a pane with no file.
			m_failedToLoadFromFile = !canLoadFileContents && !string.IsNullOrWhiteSpace(m_filePath);
			m_owner.UpdatePathColors();

			// The message is skipped when loading was deliberately skipped or when the owner
			// suppresses the initial open failure.
			if (m_failedToLoadFromFile && !forceSkipLoad && !m_owner.SuppressInitialOpenFileFailed)
			{
				MiscUtils.ShowMessageBox(
					"Failed to open file: " +
					this.FilePath(true) + "\r\n\r\n" +
					resultErrorMsg, MessageBoxButton.OK, MessageBoxImage.Error, null);
			}

			// On failure the editor text is left as it was; for a pane without a path, newContents
			// is still null here and is passed on as such.
			if (!m_failedToLoadFromFile)
			{
				m_maxColumns = 0;
				m_owner.SetText(newContents, m_isLeft);
			}

			// Only files that were actually read are added to this side's recent-paths list,
			// capped at RecentFilesCount.
			if (canLoadFileContents)
			{
				MiscUtils.RecentInclude(
					m_isLeft ? settings.RecentLeftPaths : settings.RecentRightPaths,
					this.m_filePath,
					settings.RecentFilesCount);
			}

			if (!m_failedToLoadFromFile)
			{
				// Since the reload didn't fail,
				//   we can make sure this document is not marked as dirty
				MarkAsNotDirty();
			}

			// The file has been read so changes are no longer pending.
			HasChangedOnDisk = false;
			ShowChangedOnDiskRequested = false;

			// Update the title bar to contain a dirty flag if the other pane has dirty text.
			win.UpdateDirtyVisuals();

			// True only when the file contents were read.
			return canLoadFileContents;
		}

		/// <summary>
		/// Marks the current contents (after a file save, swap, etc.) as not being edited.
		/// </summary>
		public void MarkAsNotDirty()
		{
			// After this, UndoStack.IsOriginalFile is true until the next edit, and undoing back
			// to this point makes it true again.
			TextEditor.Document.UndoStack.MarkAsOriginalFile();
		}

		/// <summary>
		/// Updates the internal encoding value after a change or after a reload.
		/// </summary>
		public void UpdateEncodingForCurrentFile()
		{
			// If encoding is specified, we always use that, otherwise detect from file contents.
			if (m_encodingUserOverride != null)
			{
				m_currentEncoding = m_encodingUserOverride;
			}
			else
			{
				m_currentEncoding = EncodingsUtils.DetectEncoding(m_filePath);
			}

			// TextEditor.Save writes with the editor's Encoding, so reading and saving use the
			// same encoding.
			TextEditor.Encoding = m_currentEncoding;

			// True for an encoding that can carry a BOM but whose preamble is empty; the label
			// then says it writes none and notes if the file has one anyway.
			bool writesNoBom = EncodingsUtils.EncodingSupportsBom(m_currentEncoding) &&
				m_currentEncoding.GetPreamble().Length == 0;

			EncodingsUtils.HasBom encodingHasBom = EncodingsUtils.CheckBom(m_filePath, m_currentEncoding);

			TextBlock encodingLabel = m_isLeft ?
				m_owner.LeftStatusPart3 :
				m_owner.RightStatusPart3;

			encodingLabel.Text = m_currentEncoding.EncodingName;
			if (writesNoBom)
			{
				encodingLabel.Text += " without BOM";
				if (encodingHasBom == EncodingsUtils.HasBom.BomPresent)
				{
					encodingLabel.Text += " (file has BOM)";
				}
			}
			else
			{
				// For other encodings, the label is flagged when CheckBom reports that the file
				// lacks the expected mark.
				if (encodingHasBom == EncodingsUtils.HasBom.BomMissing)
				{
					// Signature was lost for some reason
					encodingLabel.Text += " (BOM is missing)";
				}
			}

			m_owner.UpdateStatusBarEncodingHighlight();
		}

		/// <summary>
		/// Save the file with option to select a different path at any time.
		/// </summary>
		public bool Save(bool forceSaveAs = false, bool rediff = true)
		{
			App app = (Application.Current as App);

			string newFilePath = m_filePath;

			// Save As is forced when there is no path or the file no longer exists, since there is
			// no known place to write.
			bool saveAs = forceSaveAs || string.IsNullOrWhiteSpace(newFilePath) || !File.Exists(newFilePath);

			if (saveAs)
			{
				newFilePath = ShowSaveAsDialog(FilePath(true), m_isLeft);
				// A cancelled dialog returns null and the save stops with false.
				if (string.IsNullOrWhiteSpace(newFilePath))
				{
					return false;
				}
			}

			try
			{
				// Save the text file
				AvalonEdit.TextEditor editor = TextEditor;

				// Make sure we don't save characters the encoding can't hold unless the user confirms
				if ((m_currentEncoding == null ||
						m_currentEncoding.CodePage != Encoding.UTF8.CodePage) &&
					!EncodingHelper.ValidateEncodingOk(editor.Text, m_currentEncoding))
				{
					// UTF-8 is left out of the check because it can encode any string. Yes
					// switches to UTF-8 before writing, No writes with the current encoding, and
					// Cancel stops with false.
					MessageBoxResult result = MiscUtils.ShowMessageBox(
						"The text contains characters that cannot be encoded with the selected encoding, save using UTF-8 instead?",
						MessageBoxButton.YesNoCancel,
						MessageBoxImage.Warning, null);

					if (result == MessageBoxResult.Cancel)
					{
						return false;
					}
					else
					if (result == MessageBoxResult.Yes)
					{
						// This also updates the editor's Encoding, so the write below produces
						// UTF-8.
						SetEncodingUserOverride(Encoding.UTF8);
					}
				}

				// Stop watching for external modifications because we're just about to save
				// myself and don't want to have a notification for my own change.
				SetFileToWatch(null);

				editor.Save(newFilePath);

				// Watching resumes on the path just written, which differs from the old one after
				// Save As.
				SetFileToWatch(newFilePath);

				// Update the path label (and internal member) to this new path if part of save as operation
				if (saveAs)
				{
					// SetFilePath repeats the path cleanup, highlighter choice for the new
					// extension and watcher setup.
					SetFilePath(newFilePath);
					m_failedToLoadFromFile = !string.IsNullOrWhiteSpace(m_filePath) &&
						!File.Exists(m_filePath);
					m_owner.UpdatePathColors();

					if (!m_failedToLoadFromFile)
					{
						// Update history
						SettingsData settings = app.Settings;
						MiscUtils.RecentInclude(
							m_isLeft ? settings.RecentLeftPaths : settings.RecentRightPaths,
							this.m_filePath,
							settings.RecentFilesCount);
					}

					UpdateFilePathTextbox();
				}

				// Run again so the label shows any override set above and the BOM state of the
				// written file.
				UpdateEncodingForCurrentFile();

				// Since the texts are now in sync with files, remove the "dirty" visual on both panes.
				app.Win.UpdateDirtyVisuals();
			}
			catch (Exception ex)
			{
				try
				{
					// Only a read-only file gets the three-way dialog; any other failure, or an
					// exception while handling it, ends in the plain error message below.
					if (IsReadOnly)
					{
						// If read-only, write user a confirmation popup instead of an error message.
						var popup = new CustomizablePopupDialog(
							"Save failed, the " + (m_isLeft ? "left" : "right") + " file is read only:\n\n" +
							FilePath(true),
							CustomDialogIcon.Warning,
							true,
							CustomPopupDialogStacking.BottomRight);

						popup.AddOption("Remove write protection and save", CustomDialogResult.OverwriteAndRemoveReadOnly);
						popup.AddOption("Save to a different location", CustomDialogResult.WriteToDifferentLocation);
						popup.AddOption("Cancel", CustomDialogResult.Cancel, true);

						popup.ShowDialog();

						if (popup.CustomResult == CustomDialogResult.Cancel)
						{
							return false;
						}
						else
						if (popup.CustomResult == CustomDialogResult.OverwriteAndRemoveReadOnly)
						{
							// Try to remove write protection and do a new save operation.
							try
							{
								// Only the ReadOnly flag is cleared; other attributes are kept.
								FileAttributes attrs = File.GetAttributes(m_filePath);
								FileAttributes newAttrs = attrs & (~FileAttributes.ReadOnly);
								File.SetAttributes(m_filePath, newAttrs);
							}
							catch
							{
								MiscUtils.ShowMessageBox(
									"Failed to remove write protection.",
									MessageBoxButton.OK, MessageBoxImage.Error, null);
							}

							// Retries on the same path; if the file is still read-only, the nested
							// save shows the dialog again.
							return Save(false);
						}
						else
						{
							// The different-location choice goes through a forced Save As.
							return Save(true);
						}
					}
				}
				catch (Exception ex2)
				{
				}

				// Not able to handle gracefully, show error message and fail operation.
				MiscUtils.ShowMessageBox(
					"Failed to save the " + (m_isLeft ? "left" : "right") + " file.\n\n" + ex.Message,
					MessageBoxButton.OK, MessageBoxImage.Error, null);

				return false;
			}

			// Reload the diff after saving so that dirty markers in scrollbars are updated,
			// unless the last diff took longer than 3 seconds.
			if (m_owner.Doc.LastDiffSeconds <= 3.0 && rediff)
			{
				m_owner.Doc.Reload(true, false, false);
			}
			return true;
		}

		/// <summary>
		/// Shows the "Save As..." dialog.
		///
		/// Use null for isLeft to hide the left/right comparison label for file saves
		/// that don't happen in the diff viewer.
		/// </summary>
		public static string ShowSaveAsDialog(string original, bool? isLeft = null)
		{
			var dialog = new SaveFileDialog();

			bool useExtensionFilter = true;

			if (!string.IsNullOrWhiteSpace(original))
			{
				try
				{
					// GetFullPath lets the dialog open in the file's folder even for a relative
					// path; it throws for paths that are too long, and the defaults below are used
					// then.
					string fullPath = Path.GetFullPath(original);
					dialog.FileName = Path.GetFileName(original);
					dialog.InitialDirectory = Path.GetDirectoryName(fullPath);

					string extensionFilter = "";
					string extension = Path.GetExtension(original);
					if (!string.IsNullOrWhiteSpace(extension))
					{
						// Example: .cs gives the filter Cs files (*.cs)|*.cs|All files (*.*)|*.*,
						// with the extension filter listed first so it is the one preselected.
						extension = extension.TrimStart('.');
						string capitalized = char.ToUpper(extension[0]) + extension.Substring(1);
						extensionFilter = $"{capitalized} files (*.{extension})|*.{extension}|";
					}
					extensionFilter += "All files (*.*)|*.*";

					dialog.Filter = extensionFilter;

					// Cleared here so the default txt filter is not applied after a successful
					// setup.
					useExtensionFilter = false;
				}
				catch (Exception ex)
				{
					// Fails on too long path names and trailing slashes.
				}
			}

			// Reached when there is no original path or building the filter threw.
			if (useExtensionFilter)
			{
				// No original path to use (not an existing file), use defaults.
				dialog.FileName = "";
				dialog.RestoreDirectory = true;
				dialog.Filter =
					"Txt files (*.txt)|*.txt|"+
					"All files (*.*)|*.*";
			}

			if (isLeft != null)
			{
				dialog.Title = "Save " + (isLeft.Value ? "left" : "right") + " file as...";
			}
			else
			{
				dialog.Title = "Save file as...";
			}

			dialog.ValidateNames = true;
			dialog.OverwritePrompt = true;
			dialog.CheckPathExists = true;

			bool? dialogResult = dialog.ShowDialog();
			// ShowDialog returns null or false when the user cancels.
			if (dialogResult == null || dialogResult == false)
			{
				return null;
			}

			return dialog.FileName;
		}

		/// <summary>
		/// Retrieves the edit index that owns the specified line.
		/// </summary>
		public int GetEditIndex(int zeroBasedLineNumber)
		{
			int count = m_linesInfo.Count;
			if (count == 0 || zeroBasedLineNumber < 0)
			{
				return 0;
			}
			if (zeroBasedLineNumber >= count)
			{
				return m_linesInfo[count - 1].EditIndex;
			}
			return m_linesInfo[zeroBasedLineNumber].EditIndex;
		}

		/// <summary>
		/// Retrieves the thumb color style for the specified line (always works on left or right
		/// based on whether this pane is the left or right text in the tab).
		/// </summary>
		public ThumbColorType GetThumbColor(ReadOnlySpan<LineEdit> edits, int zeroBasedLineNumber)
		{
			// Lines outside the table, or with no owning edit (-1 after Setup), are drawn
			// transparent.
			if (zeroBasedLineNumber < 0 || zeroBasedLineNumber >= m_linesInfo.Count)
			{
				return ThumbColorType.Transparent;
			}
			int editIndex = m_linesInfo[zeroBasedLineNumber].EditIndex;
			if (editIndex < 0 || editIndex >= edits.Length)
			{
				return ThumbColorType.Transparent;
			}
			return (ThumbColorType)edits[editIndex].DisplayType;
		}

		/// <summary>
		/// Used to determine whether a specific line is the last line in the only following difference
		/// in case of insert/delete.
		///
		/// We need to handle this specially - in case of a delete line diff it is understandable to have
		/// the cursor at the top part of the red block (to delete it) but in case of an insert or add block
		/// it is intuitive for the user to place the cursor at the end of the green block.
		/// </summary>
		public bool IsLastLineInOnlyFollowing(ReadOnlySpan<LineEdit> edits, int zeroBasedLineNumber, out bool isSelectedEdit)
		{
			isSelectedEdit = false;

			if (zeroBasedLineNumber >= m_linesInfo.Count)
			{
				return false;
			}

			int editIndex = m_linesInfo[zeroBasedLineNumber].EditIndex;
			// The last edit has no following edit, so it never qualifies.
			if (editIndex >= edits.Length - 1)
			{
				return false;
			}

			LineEdit edit = edits[editIndex];

			int last = m_isLeft ? (edit.LeftIndex + edit.LeftLength - 1) : (edit.RightIndex + edit.RightLength - 1);

			if (zeroBasedLineNumber != last)
			{
				return false;
			}

			SequenceEditType type = edits[editIndex + 1].DisplayType;

			if (m_isLeft)
			{
				return type == SequenceEditType.OnlyInRight;
			}
			else
			{
				return type == SequenceEditType.OnlyInLeft;
			}
		}

		/// <summary>
		/// Sets up a lookup table of edit indices per line to quickly get the edit index of a given line
		/// without searching through any arrays.
		/// </summary>
		public void Setup(FastList<LineEdit> edits, string[] leftLines, string[] rightLines, bool maintainStringEdits = false)
		{
			int linesCount = (m_isLeft ? leftLines.Length : rightLines.Length);

			// Without maintainStringEdits, the table is rebuilt with every line unowned (-1); with
			// it, each line keeps its string edits and only the owner index is rewritten.
			if (!maintainStringEdits)
			{
				m_linesInfo.Clear(linesCount);
				m_linesInfo.Fill(linesCount, new LineInfo { EditIndex = -1 });
			}

			DiffRules rules = m_owner.Doc.CurrentDiffRules;

			for (int n = 0; n < edits.Count; n++)
			{
				LineEdit edit = edits[n];

				int startIndex = (m_isLeft ? edit.LeftIndex : edit.RightIndex);
				int length = (m_isLeft ? edit.LeftLength : edit.RightLength);

				// Edits with no lines on this side own no lines here, so they leave the table
				// untouched.
				if (length == 0) // No lines
					continue;

				// Since we have to loop all lines anyway to fill m_linesInfo with data
				// we also use this opportunity to figure out what display type we should use
				// for each word edit (substitute word edit types with some other display type or not).
				SequenceEditType displayType = DetermineDisplayType(rules, edit, leftLines, rightLines);
				// The display type is stored on the edit itself, so both panes see it; it differs
				// from DiffType when the rules hide blank changes.
				edit.DisplayType = displayType;

				// This slow branch is only taken when keeping existing string edits
				if (maintainStringEdits)
				{
					for (int i = startIndex; i < startIndex + length; i++)
					{
						LineInfo info = m_linesInfo[i];
						info.EditIndex = n;
						m_linesInfo[i] = info;
					}
				}
				else
				{
					// Advancing the reference with Unsafe.Add walks consecutive entries without an
					// indexer call per line.
					ref LineInfo editRef = ref m_linesInfo[startIndex];
					for (int i = startIndex; i < startIndex + length; i++)
					{
						// Fastest way to assign struct memory
						editRef = new LineInfo { EditIndex = n };
						editRef = ref Unsafe.Add(ref editRef, 1);
					}
				}
			}

			// Max columns is recomputed from scratch here, so it can also shrink.
			UpdateMaxColumns(IsLeft ? leftLines : rightLines, false);
		}

		/// <summary>
		/// Updates the count of maximum columns (character positions with tab support)
		/// to match the current text.
		/// If onlyUpdateIfIncreased is true, it is only updated if the count is higher than the set count.
		/// </summary>
		public void UpdateMaxColumns(string[] lines, bool onlyUpdateIfIncreased)
		{
			int newMax = GetMaxColumns(lines, m_owner.Doc);

			// Example: a current value of 80 and a new value of 60 keeps 80 when
			// onlyUpdateIfIncreased is true, and sets 60 when it is false.
			if (newMax > m_maxColumns || !onlyUpdateIfIncreased)
			{
				m_maxColumns = newMax;
			}
		}

		public static int GetMaxColumns(string[] lines, ComparisonDocument doc)
		{
			// Requires SpacesPerTab above zero, since the tab step divides by it.
			int spacesPerTab = doc.CurrentDiffRules.SpacesPerTab;

			int maxColumns = 0;
			foreach (string line in lines)
			{
				int column = 0;

				foreach (char ch in line)
				{
					if (ch == '\t')
					{
						// Tabs jump to the next multiple of spacesPerTab. Example with 4: in
						// "ab\tc", a and b reach column 2, the tab adds 4 - 2 % 4 = 2 to reach 4,
						// and c makes 5.
						column += (spacesPerTab - (column % spacesPerTab));
					}
					else
					{
						++column;
					}
				}

				maxColumns = MathUtils.Max(maxColumns, column);
			}
			return maxColumns;
		}

		/// <summary>
		/// True when every line in the range is null, empty or whitespace; a zero-length range
		/// counts as blank.
		/// </summary>
		private static bool IsBlankEdit(string[] lines, int index, int length)
		{
			for (int n = 0; n < length; n++)
			{
				if (!string.IsNullOrWhiteSpace(lines[index + n]))
				{
					return false;
				}
			}
			return true;
		}

		private static SequenceEditType DetermineDisplayType(DiffRules rules, SequenceEdit edit,
			string[] leftLines, string[] rightLines)
		{
			// Deletes and adds made only of blank lines show as Equal when IgnoreAddedBlankLines
			// is on; a modify shows as Equal only when both sides are blank and
			// IgnoreWhitespaceLengthChanges is on. Every other case keeps its DiffType.
			switch (edit.DiffType)
			{
			case SequenceEditType.OnlyInLeft:
				if (rules.IgnoreAddedBlankLines)
				{
					if (IsBlankEdit(leftLines, edit.LeftIndex, edit.LeftLength))
					{
						return SequenceEditType.Match;
					}
				}
				return SequenceEditType.OnlyInLeft;

			case SequenceEditType.OnlyInRight:
				{
					if (rules.IgnoreAddedBlankLines)
					{
						if (IsBlankEdit(rightLines, edit.RightIndex, edit.RightLength))
						{
							return SequenceEditType.Match;
						}
					}
					return SequenceEditType.OnlyInRight;
				}

			case SequenceEditType.Changed:
				{
					if (rules.IgnoreWhitespaceLengthChanges)
					{
						if (IsBlankEdit(leftLines, edit.LeftIndex, edit.LeftLength) &&
							IsBlankEdit(rightLines, edit.RightIndex, edit.RightLength))
						{
							// Blank lines on both sides and ignoring whitespace, it's an "equal" line.
							return SequenceEditType.Match;
						}
					}

					return edit.DiffType;
				}

			default:
				{
					return edit.DiffType;
				}
			}
		}

		/// <summary>
		/// Updates the path group box above the text to let the user know what document
		/// the text is currently attached to (if any).
		/// </summary>
		public void UpdateFilePathTextbox()
		{
			// The \\?\ prefix is hidden in the box, and a missing path becomes empty text.
			string path = this.FilePath(true);
			if (string.IsNullOrWhiteSpace(path))
			{
				path = "";
			}

			FilePathTextBox textBox = m_isLeft ? m_owner.PathToLeft : m_owner.PathToRight;
			textBox.InitializePath(path);

			// Update history
			SettingsData settings = (Application.Current as App).Settings;
			if (m_isLeft)
			{
				textBox.SetHistory(settings.RecentLeftPaths);
			}
			else
			{
				textBox.SetHistory(settings.RecentRightPaths);
			}
		}

		/// <summary>
		/// Gets a string for the specified line numbers (inclusive) including any end of line characters.
		/// </summary>
		public string GetText(int fromZeroBasedLineNumber, int toZeroBasedLineNumber)
		{
			TextDocument doc = TextEditor.Document;

			int fromOffset = doc.Lines[fromZeroBasedLineNumber].Offset;
			int toOffset = doc.Lines[toZeroBasedLineNumber].Offset + doc.Lines[toZeroBasedLineNumber].TotalLength;
			return doc.GetText(fromOffset, toOffset - fromOffset);
		}

		/// <summary>
		/// Removes the lines specified (inclusive) from the corresponding AvalonEdit document.
		/// </summary>
		public void RemoveLines(int fromZeroBasedLineNumber, int toZeroBasedLineNumber)
		{
			var doc = TextEditor.Document;

			string left = fromZeroBasedLineNumber == 0 ? "" : GetText(0, fromZeroBasedLineNumber - 1);
			string right = toZeroBasedLineNumber >= doc.LineCount - 1 ? "" : GetText(toZeroBasedLineNumber + 1, doc.LineCount - 1);
			doc.Text = left + right;
		}

		/// <summary>
		/// Retrieves a reference to the backing AvalonEdit document.
		/// </summary>
		public TextDocument GetAvalonDocument()
		{
			return TextEditor.Document;
		}

		/// <summary>
		/// Inserts the given text at the specified zero based line number in the corresponding AvalonEdit document.
		/// </summary>
		public void InsertText(int zeroBasedLineNumber, string txt)
		{
			var doc = TextEditor.Document;

			string left = zeroBasedLineNumber == 0 ? "" : GetText(0, zeroBasedLineNumber - 1);
			// A line number equal to LineCount places the text after all existing text.
			string right = zeroBasedLineNumber == doc.LineCount ? "" : GetText(zeroBasedLineNumber, doc.LineCount - 1);
			doc.Text = left + txt + right;
		}

		/// <summary>
		/// Updates the line numbers that covers the current selection (if any).
		/// </summary>
		public void UpdateSelectedEditLines()
		{
			int index = m_owner.Doc.SelectedEditsIndex;
			int count = m_owner.Doc.SelectedEditsCount;
			// With no selection, both bounds are -1.
			if (count < 1)
			{
				m_selectedEditsLinesStart = -1;
				m_selectedEditsLinesEnd = -1;
			}
			else
			{
				// The bounds start at the extremes and become the union of the selected edits'
				// line ranges on this side, skipping edits with no lines here. Example: left
				// ranges 4-6 and 9-9 give 4 and 9. If no selected edit has lines here, the bounds
				// stay at int.MaxValue and int.MinValue.
				m_selectedEditsLinesStart = int.MaxValue;
				m_selectedEditsLinesEnd = int.MinValue;
				for (int n = 0; n < count; n++)
				{
					SequenceEdit edit = m_owner.Doc.Edits[index + n];

					if (m_isLeft)
					{
						if (edit.LeftLength > 0)
						{
							if (edit.LeftIndex < m_selectedEditsLinesStart)
							{
								m_selectedEditsLinesStart = edit.LeftIndex;
							}
							int end = edit.LeftIndex + edit.LeftLength - 1;
							if (end > m_selectedEditsLinesEnd)
							{
								m_selectedEditsLinesEnd = end;
							}
						}
					}
					else
					{
						if (edit.RightLength > 0)
						{
							if (edit.RightIndex < m_selectedEditsLinesStart)
							{
								m_selectedEditsLinesStart = edit.RightIndex;
							}
							int end = edit.RightIndex + edit.RightLength - 1;
							if (end > m_selectedEditsLinesEnd)
							{
								m_selectedEditsLinesEnd = end;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Informs this instance that the corresponding AvalonEdit TextDocument has removed a line.
		/// </summary>
		public void LineRemoved(int zeroBasedLineNumber)
		{
			FastList<LineEdit> edits = m_owner.Doc.Edits;

			if (zeroBasedLineNumber < 0 || zeroBasedLineNumber >= m_linesInfo.Count)
			{
				return;
			}

			int editIndex = m_linesInfo.ReadOnlySpan[zeroBasedLineNumber].EditIndex;
			LineEdit edit = edits[editIndex];

			// A modified block whose line count changes gets Edited as both its diff and
			// display type.
			if (edit.DiffType == SequenceEditType.Changed)
			{
				edit.DiffType = SequenceEditType.Edited;
				edit.DisplayType = SequenceEditType.Edited;
			}

			if (m_isLeft)
			{
				edit.LeftLength--;
				for (int n = editIndex + 1; n < edits.Count; n++)
				{
					edits[n].LeftIndex--;
				}
			}
			else
			{
				edit.RightLength--;
				for (int n = editIndex + 1; n < edits.Count; n++)
				{
					edits[n].RightIndex--;
				}
			}

			// The table entry is removed after the edit list has been adjusted.
			m_linesInfo.RemoveAt(zeroBasedLineNumber);
		}

		/// <summary>
		/// Informs this instance that the corresponding AvalonEdit TextDocument has inserted a line.
		/// </summary>
		public void LineInserted(int zeroBasedLineNumber)
		{
			FastList<LineEdit> edits = m_owner.Doc.Edits;

			int editIndex;

			LineEdit newEdit = null;
			if (edits.Count == 0)
			{
				// Ignoring any being added when no diff info (entire left
				// or right has been removed by user)
				return;
			}
			else
			if (zeroBasedLineNumber >= m_linesInfo.Count)
			{
				// A line appended past the end joins the last edit when that edit is already a
				// one-sided block for this pane (Delete on the left, Add on the right). Otherwise
				// a new empty edit of that kind is appended, starting where the last edit ends on
				// both sides.
				LineEdit lastEdit = edits[edits.Count - 1];
				if ((m_isLeft && lastEdit.DiffType == SequenceEditType.OnlyInLeft) ||
					(!m_isLeft && lastEdit.DiffType == SequenceEditType.OnlyInRight))
				{
					// Add directly to end previous edit
					editIndex = edits.Count - 1;
					newEdit = edits[editIndex];
				}
				else
				{
					// Add a virtual edit since we can't have an edit entry without an equal entry
					editIndex = edits.Count;
					edits.Add(new LineEdit
					{
						DiffType = m_isLeft ? SequenceEditType.OnlyInLeft : SequenceEditType.OnlyInRight,
						DisplayType = m_isLeft ? SequenceEditType.OnlyInLeft : SequenceEditType.OnlyInRight,
						LeftIndex = (edits.Count == 0 ? 0 : (lastEdit.LeftIndex + lastEdit.LeftLength)),
						RightIndex = (edits.Count == 0 ? 0 : (lastEdit.RightIndex + lastEdit.RightLength)),
						LeftLength = 0,
						RightLength = 0,
					});
					newEdit = edits[editIndex];
				}
			}
			else
			{
				// Inside the document, the new line belongs to the edit that owned the line now
				// pushed down.
				editIndex = m_linesInfo[zeroBasedLineNumber].EditIndex;
				newEdit = edits[editIndex];
			}

			// Both branches grow the owning edit by one line on this side, insert a table entry
			// owned by it and shift every later edit's start on this side by one; a Modify is also
			// turned into Edited.
			if (newEdit.DiffType == SequenceEditType.Changed)
			{
				newEdit.DiffType = SequenceEditType.Edited;
				newEdit.DisplayType = SequenceEditType.Edited;

				LineInfo info = new LineInfo { EditIndex = editIndex };
				if (zeroBasedLineNumber > m_linesInfo.Count)
				{
					m_linesInfo.Add(info);
				}
				else
				{
					m_linesInfo.Insert(zeroBasedLineNumber, info);
				}

				if (m_isLeft)
				{
					newEdit.LeftLength++;
					for (int n = editIndex + 1; n < edits.Count; n++)
					{
						edits[n].LeftIndex++;
					}
				}
				else
				{
					newEdit.RightLength++;
					for (int n = editIndex + 1; n < edits.Count; n++)
					{
						edits[n].RightIndex++;
					}
				}
			}
			else
			{
				if (m_isLeft)
				{
					newEdit.LeftLength++;
				}
				else
				{
					newEdit.RightLength++;
				}

				if (zeroBasedLineNumber >= m_linesInfo.Count)
				{
					m_linesInfo.Add(new LineInfo { EditIndex = editIndex });
				}
				else
				{
					m_linesInfo.Insert(zeroBasedLineNumber, new LineInfo { EditIndex = editIndex });
				}

				for (int n = editIndex + 1; n < edits.Count; n++)
				{
					if (m_isLeft)
					{
						edits[n].LeftIndex++;
					}
					else
					{
						edits[n].RightIndex++;
					}
				}
			}
		}

		public void SetStringEdits(int zeroBasedLineNumber, StringEdit[] edits)
		{
			// Only the string edits change; the owning edit index is kept.
			LineInfo info = m_linesInfo[zeroBasedLineNumber];
			info.StringEdits = edits;
			m_linesInfo[zeroBasedLineNumber] = info;
		}

		public StringEdit[] GetStringEdits(int zeroBasedLineNumber)
		{
			// Out-of-range lines return null instead of throwing, since the two panes' line counts
			// can differ.
			if (zeroBasedLineNumber < 0 || zeroBasedLineNumber >= m_linesInfo.Count)
			{
				return null;
			}
			if (zeroBasedLineNumber > m_linesInfo.Count)
			{
				// This might happen if asking when left has been removed but right is still around somewhere
				return null;
			}
			return m_linesInfo[zeroBasedLineNumber].StringEdits;
		}

		/// <summary>
		/// Determines whether the internal information matches the AvalonEdit text contents etc.
		/// </summary>
		[Conditional("DEBUG")]
		public void Validate()
		{
			// ConditionalAttribute removes calls from builds without DEBUG. The check requires the
			// table length to equal the editor's line count and every entry to point into the edit
			// list, so -1 entries left by Setup also fail.
			bool isOk = (m_isLeft ?
				m_owner.LeftTextEditor.Document.LineCount :
				m_owner.RightTextEditor.Document.LineCount)
				== m_linesInfo.Count;
			if (!isOk)
			{
				CoreException.Throw("Lines count mismatch in " +
					(m_isLeft ? "LEFT" : "RIGHT") +
					" between m_linesInfo count and doc.LineCount", null);
			}
			FastList<LineEdit> edits = m_owner.Doc.Edits;
			for (int n = 0; n < m_linesInfo.Count; n++)
			{
				LineInfo info = m_linesInfo[n];
				if (info.EditIndex < 0 || info.EditIndex >= edits.Count)
				{
					CoreException.Throw("Bad edit index in m_linesInfo[" +
						n.ToString() + "]: " + info.EditIndex.ToString() +
						"! Must be 0 to " + (edits.Count - 1).ToString(), null);
				}
			}
		}
	}
}
