/*
 * Static helpers for the diff window, plus a search-match builder for the AvalonEdit views. The
 * cached executable path feeds the Explorer registry commands, the icon value, the install check
 * and the linker timestamp read. Window titles and tab captions share one diff-count suffix.
 * ShowMessageBox is the common error path for failures in browser launch and clipboard copy, and
 * SendEmail goes through OpenBrowser. A lock and a last-call time let BringWindowToFront drop
 * calls that come in bursts, and CreateHighlights fills a per-line array of match positions that
 * the caller keeps between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Lidgren.Core;
using DiffCore;

namespace Diffinity
{
	public static class MiscUtils
	{
		private const string s_contextMenuRegKeyLeft = "*\\shell\\Diffinity - set as left";
		private const string s_contextMenuRegKeyRight = "*\\shell\\Diffinity - set as right";
		private const string s_contextMenuDirectoryRegKeyLeft = "Directory\\shell\\Diffinity - set as left";
		private const string s_contextMenuDirectoryRegKeyRight = "Directory\\shell\\Diffinity - set as right";
		/// <summary>
		/// Explorer replaces %1 with the clicked path, so the command becomes the quoted exe path
		/// followed by the quoted item, an empty quoted argument and a side keyword.
		/// </summary>
		private const string s_contextMenuCommandSuffixLeft = " \"%1\" \"\" leftside";
		private const string s_contextMenuCommandSuffixRight = " \"%1\" \"\" rightside";
		
		private const int VK_LSHIFT = 0xa0;
		private const UInt32 KEYEVENTF_EXTENDEDKEY = 0x0001; //Key down flag
		private const UInt32 KEYEVENTF_KEYUP = 0x0002; //Key up flag

		[DllImport("user32.dll")]
		private static extern void keybd_event(byte bVk, byte bScan, UInt32 dwFlags, UInt32 dwExtraInfo);

		private static string? s_appPath = null;

		/// <summary>
		/// Computed on first use and then cached; the trailing backslash lets callers append a file
		/// name directly.
		/// </summary>
		public static string AppPath { get
			{
				if (s_appPath == null)
				{
					s_appPath = System.IO.Path.GetFullPath(AppContext.BaseDirectory);
					
					if (!s_appPath.EndsWith("\\"))
						s_appPath += "\\";
				}

				return s_appPath;
			} }
		
		private static string? s_appExePath = null;
		
		public static string AppPathWithExe { get
			{
				if (s_appExePath == null)
				{
					s_appExePath = System.IO.Path.GetFullPath(AppPath + "\\Diffinity.exe");
				}
				return s_appExePath;
			} }

		/// <summary>
		/// Example: left "C:\a\x.txt", right "C:\b\y.txt", trimPaths true, diffCount 3, isDirty
		/// true gives "x.txt - y.txt (3 diffs) - Diffinity*". If both sides are blank, the title is
		/// just "Diffinity" plus the count.
		/// </summary>
		public static string CreateWindowTitle(string leftText, string rightText, bool trimPaths, int diffCount, bool isDirty)
		{
			if (trimPaths)
			{
				// If GetFileName throws, the side keeps its full text; a null side stays null and
				// counts as blank below.
				try
				{
					leftText = System.IO.Path.GetFileName(leftText);
				}
				catch { }

				try
				{
					rightText = System.IO.Path.GetFileName(rightText);
				}
				catch { }
			}

			bool leftHasText = !String.IsNullOrWhiteSpace(leftText);
			bool rightHasText = !String.IsNullOrWhiteSpace(rightText);

			string retval;

			if (!leftHasText && !rightHasText)
				retval = "";
			else if (!leftHasText)
				retval = rightText;
			else if (!rightHasText)
				retval = leftText;
			else
				retval = leftText + " - " + rightText;
			
			// The 500-character cap applies to the names only, so the count suffix and app name
			// are never cut off.
			if (retval.Length > 500)
				retval = retval.Substring(0, 500) + "...";

			retval += GetDiffCountString(diffCount);
			
			retval = retval + (String.IsNullOrEmpty(retval) ? "Diffinity" : " - Diffinity") + (isDirty ? "*" : "");

			return retval;
		}

		/// <summary>
		/// Relies on Application.Current being the App, because every branch reads its Settings.
		/// </summary>
		public static string CreateTabHeader(string leftText, string rightText, bool trimPaths, int diffCount, bool isDirty, string defaultTitle)
		{
			var app = Application.Current as App;
			
			if (trimPaths)
			{
				try
				{
					leftText = System.IO.Path.GetFileName(leftText);
				}
				catch { }

				try
				{
					rightText = System.IO.Path.GetFileName(rightText);
				}
				catch { }
			}

			// New_Line puts the two names on separate lines, so each name is capped on its own,
			// for example MaxTabHeaderWidth 10 turns "averylongname.txt" into "averylongn...". The
			// other styles cap the joined result further down instead.
			if (app.Settings.TabHeaderStyle == SettingsData.HeaderStyle.LeftNewlineRight)
			{
				if (leftText.Length > app.Settings.MaxTabHeaderWidth)
					leftText = leftText.Substring(0, app.Settings.MaxTabHeaderWidth) + "...";

				if (rightText.Length > app.Settings.MaxTabHeaderWidth)
					rightText = rightText.Substring(0, app.Settings.MaxTabHeaderWidth) + "...";
			}

			bool leftHasText = !String.IsNullOrWhiteSpace(leftText);
			bool rightHasText = !String.IsNullOrWhiteSpace(rightText);

			string retval;

			if (!leftHasText && !rightHasText)
				retval = defaultTitle;
			else if (!leftHasText || (rightHasText && app.Settings.TabHeaderStyle == SettingsData.HeaderStyle.PreferRightOnly))
				retval = rightText;
			else if (!rightHasText || (leftHasText && app.Settings.TabHeaderStyle == SettingsData.HeaderStyle.PreferLeftOnly))
				retval = leftText;
			else if (app.Settings.TabHeaderStyle != SettingsData.HeaderStyle.LeftNewlineRight && leftText.Equals(rightText, StringComparison.InvariantCultureIgnoreCase))
				retval = leftText;
			else
				retval = leftText + (app.Settings.TabHeaderStyle == SettingsData.HeaderStyle.LeftNewlineRight ? "\n" : " - ") + rightText;

			if (app.Settings.TabHeaderStyle != SettingsData.HeaderStyle.LeftNewlineRight && retval.Length > app.Settings.MaxTabHeaderWidth)
				retval = retval.Substring(0, app.Settings.MaxTabHeaderWidth) + "...";
			
			if (app.Settings.ShowDiffCountOnTabHeader)
				retval += GetDiffCountString(diffCount);
						
			retval += (isDirty ? "*" : "");
			
			return retval;
		}

		/// <summary>
		/// A negative count means no count is known, so no suffix is added; 0 and 1 get their own
		/// wording.
		/// </summary>
		private static string GetDiffCountString(int diffCount)
		{
			if (diffCount < 0)
				return "";
			if (diffCount == 0)
				return " (no diffs)";
			else if (diffCount == 1)
				return " (1 diff)";
			else
				return " (" + diffCount + " diffs)";
		}

		/// <summary>
		/// All four keys are written inside one try, so a failure such as missing write access to
		/// HKEY_CLASSES_ROOT skips the remaining keys without reporting anything.
		/// </summary>
		public static void AddWindowsExplorerContextMenuItems()
		{
			try
			{
				// file
				AddWindowsExplorerContextMenuItem(s_contextMenuRegKeyLeft, true);
				AddWindowsExplorerContextMenuItem(s_contextMenuRegKeyRight, false);

				// directory
				AddWindowsExplorerContextMenuItem(s_contextMenuDirectoryRegKeyLeft, true);
				AddWindowsExplorerContextMenuItem(s_contextMenuDirectoryRegKeyRight, false);
			}
			catch
			{ }
		}
		
		public static void RemoveWindowsExplorerContextMenuItems()
		{
			try
			{
				// file
				RemoveWindowsExplorerContextMenuItem(s_contextMenuRegKeyLeft);
				RemoveWindowsExplorerContextMenuItem(s_contextMenuRegKeyRight);

				// directory
				RemoveWindowsExplorerContextMenuItem(s_contextMenuDirectoryRegKeyLeft);
				RemoveWindowsExplorerContextMenuItem(s_contextMenuDirectoryRegKeyRight);
			}
			catch
			{ }
		}
		
		/// <summary>
		/// Reports true only if all four commands exist and exactly match the current executable
		/// path, so an install at another path reads as not registered.
		/// </summary>
		public static bool CheckWindowsExplorerContextMenuItemsExist()
		{
			try
			{
				// file
				if (CheckWindowsExplorerContextMenuItemExist(s_contextMenuRegKeyLeft, true) &&
					CheckWindowsExplorerContextMenuItemExist(s_contextMenuRegKeyRight, false) &&
					CheckWindowsExplorerContextMenuItemExist(s_contextMenuDirectoryRegKeyLeft, true) &&
					CheckWindowsExplorerContextMenuItemExist(s_contextMenuDirectoryRegKeyRight, false))
				{
						return true;
				}
			}
			catch
			{ }
			return false;
		}

		private static void AddWindowsExplorerContextMenuItem(string path, bool left)
		{
			RegistryKey key;
			// CreateSubKey opens an existing key or creates it, so running this again overwrites
			// the values in place.
			using (key = Registry.ClassesRoot.CreateSubKey(path))
			{
				string appPath = AppPathWithExe;
				appPath = appPath.Replace('/', '\\');

				// The ",0" suffix selects the first icon resource in the executable.
				key.SetValue("Icon", appPath + ",0");
				
				// set the command to execute
				using (var subKey = key.CreateSubKey("Command"))
				{
					subKey.SetValue("", "\"" + appPath + "\"" + (left ? s_contextMenuCommandSuffixLeft : s_contextMenuCommandSuffixRight));
				}
			}
		}

		private static void RemoveWindowsExplorerContextMenuItem(string path)
		{
			// Deletes the whole tree, including the Command subkey, and a key that is already gone
			// is not an error.
			Registry.ClassesRoot.DeleteSubKeyTree(path, throwOnMissingSubKey: false);
		}

		private static bool CheckWindowsExplorerContextMenuItemExist(string path, bool left)
		{
			using (var key = Registry.ClassesRoot.OpenSubKey(path + "\\Command"))
			{
				if (key != null)
				{
					string appPath = AppPathWithExe.Replace('/', '\\');

					string test = "\"" + appPath + "\"" + (left ? s_contextMenuCommandSuffixLeft : s_contextMenuCommandSuffixRight);
					// The default value is compared ignoring case, so a path that differs only in
					// letter case still matches.
					string? value = key.GetValue("", "") as string;
					if (test.Equals(value, StringComparison.InvariantCultureIgnoreCase))
						return true;
				}
			}
			return false;
		}

		public static MessageBoxResult ShowMessageBox(string message, MessageBoxButton buttons, MessageBoxImage image, System.Windows.Window? owner = null)
		{
			// Uses the main window as owner when none is given, and shows an unowned box if there
			// is no main window yet.
			if (owner == null)
				owner = Application.Current.MainWindow;
			return owner != null ? MessageBox.Show(owner, message, "Diffinity", buttons, image) : MessageBox.Show(message, "Diffinity", buttons, image);
		}

		public static string GetOSVersionString()
		{
			static string HKLM_GetString(string path, string key)
			{
				try
				{
					using RegistryKey? rk = Registry.LocalMachine.OpenSubKey(path);
					if (rk != null)
						return (string)rk.GetValue(key)!;
				}
				catch { }
				return "";
			}

			try
			{
				string subKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
				string osName = HKLM_GetString(subKey, "ProductName");
				string osService = HKLM_GetString(subKey, "CSDVersion");
				// Result shape: product name, service pack text, then the runtime OS version in
				// parentheses.
				return osName + " " + osService + " (" + Environment.OSVersion.ToString() + ")";
			}
			catch { }
			return "";
		}

		private static readonly object s_bringToFrontLock = new object();
		/// <summary>
		/// Time of the previous call, on the TimeService.Wall clock, shared by all callers under
		/// the lock.
		/// </summary>
		private static double s_lastBroughtToFront = 0.0;

		public static void BringWindowToFront(MainWindow win, bool alwaysOnTop)
		{
			lock (s_bringToFrontLock)
			{
				double now = TimeService.Wall;
				// Calls closer than 0.1 apart are dropped, and the else branch still moves the
				// timestamp, so a steady stream of rapid calls keeps being dropped.
				if (now - s_lastBroughtToFront > 0.1)
				{
					s_lastBroughtToFront = now;
					// A synthesized key press and release counts as recent user input, which
					// Windows requires before it lets a process take the foreground.
					keybd_event(VK_LSHIFT, 0, KEYEVENTF_EXTENDEDKEY | 0, 0); //Key down
					keybd_event(VK_LSHIFT, 0, KEYEVENTF_EXTENDEDKEY | KEYEVENTF_KEYUP, 0); //Key up

					// The selected tab is saved here and restored after activation and focus,
					// which could otherwise change it.
					int tabIndex = win.GetCurrentTabIndex();
					if (win.WindowState == WindowState.Minimized)
						win.WindowState = WindowState.Normal;
					win.Activate();
					if (!alwaysOnTop)
					{
						// Switching Topmost on and back off raises the window above others without
						// leaving it pinned; it is skipped when the window should stay on top,
						// since setting false would unpin it.
						win.Topmost = true;
						win.Topmost = false;
					}
					win.Focus();
					win.SetCurrentTabIndex(tabIndex);
				}
				else
					s_lastBroughtToFront = now;
			}
		}

		/// <summary>
		/// Only "1", "true" and "True" give true; every other value, including "TRUE", "yes" and
		/// empty, gives false.
		/// </summary>
		public static bool ParseBool(ReadOnlySpan<char> value)
		{
			if (value.Length == 1)
			{
				if (value[0] == '1')
					return true;
				else
					return false;
			}
			else if (value.Length == 4)
			{
				if (value.SequenceEqual("true") || value.SequenceEqual("True"))
					return true;
			}
			return false;
		}

		public static Color ParseColor(ReadOnlySpan<char> hex)
		{
			// Leading spaces and any number of '#' are stripped, so " #FF0000" and "FF0000" parse
			// the same.
			while (hex.Length > 0 && (char.IsWhiteSpace(hex[0]) || hex[0] == '#'))
				hex = hex.Slice(1);

			// Empty or non-hex input makes int.Parse throw FormatException to the caller.
			int parsedValue = int.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			byte b, r, g, a;
			// More than six digits means the top byte is alpha: "80FF0000" gives A=0x80, R=0xFF,
			// G=0, B=0, and six digits get A=255. Eight digits with the top bit set parse as a
			// negative int, but the byte casts keep only the low 8 bits.
			if (hex.Length > 6)
				a = (byte)(parsedValue >> 24);
			else
				a = 255;
			r = (byte)((parsedValue >> 16) & 0xff);
			g = (byte)((parsedValue >> 8) & 0xff);
			b = (byte)((parsedValue) & 0xff);
			return new Color() { A = a, R = r, G = g, B = b };
		}

		public static void OpenBrowser(string url)
		{
			try
			{
				var webAddress = new ProcessStartInfo
				{
					FileName = url,
					UseShellExecute = true,
				};
				Process.Start(webAddress);
			}
			catch
			{
				ShowMessageBox("Failed to open browser.", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		public static DateTime GetLinkerTimestamp()
		{
			string filePath = AppPathWithExe;
			byte[] b = new byte[2048];
			Stream? s = null;

			// If the file can't be read, the buffer stays zeroed, both offsets read as 0, and the
			// result is the Unix epoch in local time.
			try
			{
				s = new FileStream(filePath, FileMode.Open, FileAccess.Read);
				s.Read(b, 0, 2048);
			}
			catch
			{
				// cannot determine linker time
			}
			finally
			{
				if (s != null) s.Close();
			}
			// The 4-byte value at 0x3c is an offset into the file, and the seconds count is read 8
			// bytes past that offset, both inside the first 2048 bytes.
			int peHeaderOffset = BitConverter.ToInt32(b, 0x3c);
			int secondsSince1970 = BitConverter.ToInt32(b, peHeaderOffset + 8);
			DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
			dt = dt.AddSeconds(secondsSince1970);
			dt = dt.ToLocalTime();
			return dt;
		}

		// Travels ancestors until OwnerType is found
		public static T GetUIElementOwnerOfType<T>(FrameworkElement item)
			where T : DependencyObject
		{
			// The search starts at the element's logical parent, so the element itself is never
			// returned; with no matching ancestor the result is null.
			var parent = item.Parent;
			while (!(parent is T) && parent != null)
				parent = LogicalTreeHelper.GetParent(parent);

			return (T)parent;
		}

		// Travels descendants until OwnerType is found
		public static T? GetUIElementChildOfType<T>(this DependencyObject depObj)
			where T : DependencyObject
		{
			if (depObj != null)
			{
				// Depth-first: each child is tested, then its whole subtree is searched before the
				// next sibling, so the first match in that order wins.
				for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
				{
					DependencyObject child = VisualTreeHelper.GetChild(depObj, i);

					var v = child as T ?? GetUIElementChildOfType<T>(child);
					if (v != null)
						return v;
				}
			}

			return null;
		}

		public static Window? GetParentWindow(DependencyObject child)
		{
			// Walks up the visual tree one parent per call and stops at the first Window; the
			// starting object itself is not tested.
			DependencyObject parentObject = VisualTreeHelper.GetParent(child);
			if (parentObject == null)
				return null;
			if (parentObject is Window w)
				return w;

			return GetParentWindow(parentObject);
		}

		public static string GetAllVersionsString(bool includeDebugInfo = true)
		{
			if (!includeDebugInfo)
				return "Version: " + typeof(MainWindow).Assembly.GetName().Version?.ToString();

			var sb = new StringBuilder();
			sb.AppendLine("Version: " + typeof(MainWindow).Assembly.GetName().Version?.ToString());
			sb.AppendLine("OS: " + RuntimeInformation.OSArchitecture.ToString() + " " + RuntimeInformation.OSDescription.ToString());
			sb.AppendLine("Framework: " + RuntimeInformation.FrameworkDescription);
			return sb.ToString();
		}

		public static ReadOnlySpan<char> RemoveFilePrefix(ReadOnlySpan<char> path)
		{
			// remove "\\?\" if exists
			if (path.StartsWith(@"\\?\"))
			{
				// For example, "\\?\C:\a.txt" becomes "C:\a.txt".
				return path.Slice(4);
			}

			return path;
		}

		/// <summary>
		/// Moves the path to the front of a most-recent list. For example, [a, b, c] with "B" and
		/// maxCount 3 becomes [B, a, c], keeping the new casing. A null list is ignored.
		/// </summary>
		public static void RecentInclude(List<string>? history, ReadOnlySpan<char> path, int maxCount)
		{
			if (history == null)
				return;

			path = RemoveFilePrefix(path);

			// remove if already in list
			for (int i = 0; i < history.Count; i++)
			{
				// The prefix is removed first, so a "\\?\" form and a plain form of the same path
				// count as duplicates; only the first match is removed, which is enough because
				// this method never inserts a second one.
				if (path.Equals(history[i], StringComparison.OrdinalIgnoreCase))
				{
					history.RemoveAt(i);
					break;
				}
			}

			// insert first in list
			history.Insert(0, path.ToString());

			// remove oldest if too many
			while (history.Count > maxCount)
			{
				// A maxCount of zero or less empties the list, including the path just inserted.
				history.RemoveAt(history.Count - 1);
			}
		}

		public static string DiffinitySendToShortcutPath
		{
			get
			{
				// The link sits in the current user's SendTo folder, so it appears in Explorer's
				// "Send to" menu.
				return System.IO.Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.SendTo),
					"Diffinity.lnk");
			}
		}

		public static void CreateShortcut(string shortcutPath, string targetFileLocation)
		{
			// The target's own folder is passed as the shortcut's directory argument.
			ShortcutHelper.Create(shortcutPath, targetFileLocation, "", System.IO.Path.GetDirectoryName(targetFileLocation), "Send to Diffinity", "", "");
		}

		public static void SendEmail(string subject, string emailBody)
		{
			// Line breaks, ampersands and backslashes in the body are percent-encoded, so an '&'
			// can't end the Body field early and line breaks survive in the mailto URI.
			emailBody = emailBody.Replace("\r\n", "%0D%0A");
			emailBody = emailBody.Replace("&", "%26");
			emailBody = emailBody.Replace("\\", "%5C");
			string s = "mailto:admin@support.example" + "?Subject=" + subject + "&Body=" + emailBody;
			MiscUtils.OpenBrowser(s);
		}

		public static bool SetClipboardText(string str)
		{
			try
			{
				// Clipboard.SetText can throw when another process holds the clipboard open; the
				// user is told and the caller gets false.
				System.Windows.Clipboard.SetText(str);
			}
			catch (System.Exception exception)
			{
				ShowMessageBox(
					"Copying text to clipboard failed with message:\n\n" + exception.Message,
					MessageBoxButton.OK,
					MessageBoxImage.Error);
				return false;
			}
			return true;
		}
	}

	public sealed partial class HighlightsBackgroundRenderer : ICSharpCode.AvalonEdit.Rendering.IBackgroundRenderer
	{
		public ICSharpCode.AvalonEdit.Rendering.KnownLayer Layer
		{
			// AvalonEdit draws a background renderer in the layer it reports, so these highlights
			// are drawn in the selection layer.
			get { return ICSharpCode.AvalonEdit.Rendering.KnownLayer.Selection; }
		}

		private readonly bool m_isLeft;
		private readonly DiffTabControl m_owner;

		public HighlightsBackgroundRenderer(bool isLeft, DiffTabControl owner)
		{
			m_isLeft = isLeft;
			m_owner = owner;
		}

		/// <summary>
		/// Fills one slot per document line with that line's matches, or null if it has none. The
		/// ref array is reused when the line count is unchanged and reallocated otherwise, and a
		/// blank search string leaves every slot null.
		/// </summary>
		public static void CreateHighlights(ref FastList<Highlight>[] retval, ICSharpCode.AvalonEdit.TextEditor editor, string stringToHighlight, bool caseSensitive, bool wholeWord)
		{
			if (retval == null || retval.Length != editor.Document.LineCount)
			{
				retval = new FastList<Highlight>[editor.Document.LineCount];
				if (String.IsNullOrWhiteSpace(stringToHighlight))
					return;
			}
			else
			{
				if (String.IsNullOrWhiteSpace(stringToHighlight))
				{
					for (int i = 0; i < retval.Length; i++)
						retval[i] = null!;
					return;
				}
			}

			string viewText = editor.Document.Text;

			int tabSize = (Application.Current as App).Settings.TabSize;

			int ln = 0;
			foreach (var lin in editor.Document.Lines)
			{
				string line = viewText.Substring(lin.Offset, lin.Length);

				FastList<Highlight>? highlightsOnLine = null;

				int lastIdx = 0;
				int idx;
				// Matches do not overlap, because the search restarts after each match: "aa" in
				// "aaaa" is found at 0 and 2.
				while ((idx = line.IndexOf(stringToHighlight, lastIdx, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase)) != -1)
				{
					if (highlightsOnLine == null)
						highlightsOnLine = new FastList<Highlight>(4);

					int horizontalOffset = 0;
					// Counts columns up to and including the match's first character, with tabs
					// jumping to the next tab stop. With tabSize 4, a line "\tab" and search "ab"
					// (idx 1), the tab gives 4 and the 'a' gives 5, so HorizontalOffset is 5.
					for (int i = 0; i <= idx; i++)
					{
						if (line[i] == '\t')
							horizontalOffset += tabSize - (horizontalOffset % tabSize);
						else
							horizontalOffset++;
					}

					bool valid = true;
					if (wholeWord)
					{
						// A match at the start or end of the line counts as a word border on that
						// side; elsewhere, AvalonEdit's word-border rule must allow a stop between
						// the outer and inner characters.
						if (idx - 1 >= 0)
						{
							char c0 = line[idx - 1];
							char c1 = line[idx];
							if (!ICSharpCode.AvalonEdit.Document.TextUtilities.StopBetweenCharacters(ICSharpCode.AvalonEdit.Document.CaretPositioningMode.WordBorder, ICSharpCode.AvalonEdit.Document.TextUtilities.GetCharacterClass(c0), ICSharpCode.AvalonEdit.Document.TextUtilities.GetCharacterClass(c1), c0, c1))
								valid = false;
						}
						if (idx + stringToHighlight.Length < line.Length)
						{
							char c0 = line[idx + stringToHighlight.Length - 1];
							char c1 = line[idx + stringToHighlight.Length];
							if (!ICSharpCode.AvalonEdit.Document.TextUtilities.StopBetweenCharacters(ICSharpCode.AvalonEdit.Document.CaretPositioningMode.WordBorder, ICSharpCode.AvalonEdit.Document.TextUtilities.GetCharacterClass(c0), ICSharpCode.AvalonEdit.Document.TextUtilities.GetCharacterClass(c1), c0, c1))
								valid = false;
						}
					}

					// The list was created before the whole-word test, so a line whose matches all
					// fail the test gets an empty list rather than null.
					if (valid)
						highlightsOnLine.Add(new Highlight() { LineOffset = lin.Offset, WordOffset = idx, HorizontalOffset = horizontalOffset });

					lastIdx = idx + stringToHighlight.Length;
					if (lastIdx >= line.Length)
						break;
				}

				retval[ln++] = highlightsOnLine!;
			}
		}
	}
}
