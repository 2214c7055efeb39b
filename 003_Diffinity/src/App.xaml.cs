/*
 * Loads settings, turns the command line into a StartupArguments value and handles the special
 * cases that end the process early: adding or removing the Explorer context menu, and the first
 * half of a left/right path pick. Otherwise it either hands the arguments to another instance
 * through SingleInstance and exits, or builds the MainWindow, applies settings, places it and
 * opens a file or folder diff. Arguments that arrive later go through
 * SignalExternalCommandLineArgs, which reuses the same parsing. Settings is loaded once here, then
 * read by ApplySettings and window placement, and its highlighting cache is refreshed before every
 * save.
 */
using DiffCore;
using Lidgren.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;

namespace Diffinity
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// When true, dispatcher exceptions are marked handled after the report dialog, so the app
        /// keeps running; when false they are left unhandled.
        /// </summary>
        internal bool CatchAllExceptions = true;
        /// <summary>
        /// Set only in OnStartup once this process is kept as the instance; ApplySettings and
        /// SignalExternalCommandLineArgs use it without null checks, so they rely on that step
        /// having run.
        /// </summary>
        internal MainWindow Win;

        internal SettingsData Settings;

        internal StartupArguments StartupArgs;
        /// <summary>
        /// Paths default to empty strings. The nullable geometry values stay null unless a number
        /// parsed, so window placement can fall back to saved settings one value at a time.
        /// </summary>
        public struct StartupArguments
        {
            /// <summary>
            /// All arguments joined with spaces; parsing never reads it.
            /// </summary>
            public string Raw;
            public string leftPath;
            public string rightPath;
            public bool forceNewInstance;
            public bool bringWindowToFront;
            public bool openFolderDiff;
            public bool suppressFileLoadErrorMsg;
            public float? top;
            public float? left;
            public float? width;
            public float? height;
            public bool setAsLeftPath;
            public bool setAsRightPath;
            public bool addContextMenu;
            public bool removeContextMenu;
        }

        /// <summary>
        /// Set while the error dialog is open, so exceptions raised while it is showing are marked
        /// handled without opening a second dialog.
        /// </summary>
        bool m_isShowingExceptionDialog;

        public App() : base()
        {
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            var timer = new Timing("Startup");
            base.OnStartup(e);

            // Records a JIT profile in the application folder during startup and replays it on
            // later runs to speed startup.
            ProfileOptimization.SetProfileRoot(MiscUtils.AppPath);
            ProfileOptimization.StartProfile("Diffinity.startup-profile");

            Thread.CurrentThread.Name = "Main WPF Thread";

            // Must come before HandleSpecialStartupArguments, which reads and saves the stored
            // left/right paths.
            Settings = SettingsData.Load();

            DiffinityHighlightingManager.Instance.SetCacheValue(Settings.HighlightingCache);
            // Each save first copies the current highlighting cache back into Settings.
            Settings.PreSave += Settings_PreSave;

            var _ = DiffinityHighlightingManager.Instance; // preload
            ParseStartupArguments(e.Args, out StartupArgs);

            // Context-menu commands and the first half of a left/right pick stop here without
            // showing a window.
            if (!HandleSpecialStartupArguments(ref StartupArgs))
            {
                Shutdown();
                return;
            }

            // A true result means the arguments went to another instance; this process cleans up
            // before requesting shutdown and then blocks before returning.
            if (SingleInstance.InitializeAndDefer(in StartupArgs, Settings.UseTabs))
            {
                Thread.Sleep(10);
                SingleInstance.Cleanup();
                Shutdown();
                Thread.Sleep(9990);
                return;
            }

            Win = new MainWindow(timer);
            // False because no tabs exist yet, so only window-level controls are synced.
            ApplySettings(false);

            // Runs before Show, so the window first appears at its restored size and place.
            UpdateWindowPropertiesFromSettings(in StartupArgs);

            if (ShouldOpenFolderDiff(in StartupArgs))
            {
                Win.OpenNewFolderDiff(timer, StartupArgs.leftPath, StartupArgs.rightPath);
            }
            else
            {
                var tab = Win.OpenNewDiff(timer, StartupArgs.leftPath, StartupArgs.rightPath);
                // OpenNewDiff may return null, so the suppress flag is set only on a tab it
                // actually returned.
                if (StartupArgs.suppressFileLoadErrorMsg && tab != null)
                    tab.SuppressInitialOpenFileFailed = true;
            }

            Win.Show();
            if (StartupArgs.bringWindowToFront)
                MiscUtils.BringWindowToFront(Win, Settings.AlwaysOnTop);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            SingleInstance.Cleanup();
            Shutdown();
            base.OnExit(e);
        }

        private void Settings_PreSave(object sender, EventArgs e)
        {
            (sender as SettingsData).HighlightingCache =
                DiffinityHighlightingManager.Instance.GetCacheValue();
        }

        /// <summary>
        /// Handles arguments forwarded from a later launch. Only the two paths and -folderDiff take
        /// effect here: verbs, geometry and the other options are parsed but ignored. The window is
        /// always brought forward, whether or not -bringToFront was given, and no startup timing is
        /// recorded.
        /// </summary>
        public void SignalExternalCommandLineArgs(string[] args)
        {
            StartupArguments startupArgs;
            ParseStartupArguments(args, out startupArgs);

            if (ShouldOpenFolderDiff(in startupArgs))
            {
                Win.OpenNewFolderDiff(DummyTiming.Instance, startupArgs.leftPath, startupArgs.rightPath);
            }
            else
            {
                Win.OpenNewDiff(DummyTiming.Instance, startupArgs.leftPath, startupArgs.rightPath);
            }
            MiscUtils.BringWindowToFront(Win, Settings.AlwaysOnTop);
        }

        /// <summary>
        /// Returns whether startup should go on. A left/right pick takes two launches. First "a.txt
        /// x leftSide": the stored right path is empty, so "a.txt" is stored as the left path,
        /// saved, and the process quits. Then "b.txt x rightSide": the stored left path "a.txt" is
        /// found, which gives left "a.txt" and right "b.txt", and both stored values are cleared.
        /// The picked path always comes from the first argument.
        /// </summary>
        private bool HandleSpecialStartupArguments(ref StartupArguments startupArgs)
        {
            bool continueStartingUp = true;
            if (startupArgs.addContextMenu || startupArgs.removeContextMenu)
            {
                continueStartingUp = false;
                if (startupArgs.addContextMenu)
                {
                    MiscUtils.AddWindowsExplorerContextMenuItems();
                }
                else
                {
                    MiscUtils.RemoveWindowsExplorerContextMenuItems();
                }
            }
            else if (startupArgs.setAsLeftPath || startupArgs.setAsRightPath)
            {
                // Reads the opposite side. Picking the same side twice finds it empty and
                // overwrites the earlier pick.
                string pathFromLastRun = (startupArgs.setAsLeftPath) ? Settings.RightPathFromAppArgument : Settings.LeftPathFromAppArgument;
                string oldPath = startupArgs.leftPath;
                if (string.IsNullOrWhiteSpace(pathFromLastRun))
                {
                    if (startupArgs.setAsLeftPath)
                    {
                        Settings.LeftPathFromAppArgument = oldPath;
                    }
                    else
                    {
                        Settings.RightPathFromAppArgument = oldPath;
                    }
                    Settings.Save();
                    continueStartingUp = false; // quit second instance
                }
                else
                {
                    startupArgs.leftPath = startupArgs.setAsLeftPath ? oldPath : pathFromLastRun;
                    startupArgs.rightPath = startupArgs.setAsLeftPath ? pathFromLastRun : oldPath;
                    // Both are cleared so the next pick starts fresh.
                    Settings.LeftPathFromAppArgument = "";
                    Settings.RightPathFromAppArgument = "";
                    Settings.Save();
                }
            }
            return continueStartingUp;
        }

        /// <summary>
        /// The first two arguments are the paths. The third may be a verb, and options are read
        /// only from index 2 onward, so a launch needs at least three arguments to carry any
        /// option.
        /// </summary>
        private static void ParseStartupArguments(IList<string> args, out StartupArguments startupArgs)
        {
            startupArgs = new StartupArguments();
            startupArgs.Raw = args == null ? "" : string.Join(' ', args);

            var commandLineArgs = new List<string>(args);
            // A first argument containing a double quote is split at it. The text before becomes
            // the left path, and the text after the first quote is inserted as the second
            // argument, shifting the rest. For example, X"Y gives X and Y, and C:\dir\" gives
            // C:\dir\ and an empty string.
            if (commandLineArgs.Count >= 1 && commandLineArgs[0].Contains('"'))
            {
                var parts = commandLineArgs[0].Split('"');
                commandLineArgs[0] = parts[0];
                commandLineArgs.Insert(1, parts[1]);
            }

            startupArgs.leftPath = commandLineArgs.Count >= 1 ? commandLineArgs[0] : "";
            startupArgs.rightPath = commandLineArgs.Count >= 2 ? commandLineArgs[1] : "";

            if (commandLineArgs.Count >= 3)
            {
                // At most one verb matches. All four flags stay false when index 2 is an option.
                startupArgs.setAsLeftPath = commandLineArgs[2].Equals("leftSide", StringComparison.OrdinalIgnoreCase);
                startupArgs.setAsRightPath = commandLineArgs[2].Equals("rightSide", StringComparison.OrdinalIgnoreCase);
                startupArgs.addContextMenu = commandLineArgs[2].Equals("addcontextmenu", StringComparison.OrdinalIgnoreCase);
                startupArgs.removeContextMenu = commandLineArgs[2].Equals("removecontextmenu", StringComparison.OrdinalIgnoreCase);

                for (int i=2; i < commandLineArgs.Count; ++i)
                {
                    if (commandLineArgs[i].Equals("-forceNewInstance", StringComparison.OrdinalIgnoreCase))
                    {
                        startupArgs.forceNewInstance = true;
                    }
                    else if (commandLineArgs[i].Equals("-bringToFront", StringComparison.OrdinalIgnoreCase))
                    {
                        startupArgs.bringWindowToFront = true;
                    }
                    else if (commandLineArgs[i].Equals("-folderDiff", StringComparison.OrdinalIgnoreCase))
                    {
                        startupArgs.openFolderDiff = true;
                    }
                    else if (commandLineArgs[i].Equals("-suppressFileLoadErrorMsg", StringComparison.OrdinalIgnoreCase))
                    {
                        startupArgs.suppressFileLoadErrorMsg = true;
                    }
                    else if (commandLineArgs[i].Equals("-t", StringComparison.OrdinalIgnoreCase) && i + 1<commandLineArgs.Count)
                    {
                        float f = 0;
                        if (float.TryParse(commandLineArgs[++i], out f))
                            startupArgs.top = f;
                    }
                    else if (commandLineArgs[i].Equals("-l", StringComparison.OrdinalIgnoreCase) && i + 1 < commandLineArgs.Count)
                    {
                        float f = 0;
                        if (float.TryParse(commandLineArgs[++i], out f))
                            startupArgs.left = f;
                    }
                    else if (commandLineArgs[i].Equals("-w", StringComparison.OrdinalIgnoreCase) && i + 1 < commandLineArgs.Count)
                    {
                        float f = 0;
                        if (float.TryParse(commandLineArgs[++i], out f))
                            startupArgs.width = f;
                    }
                    else if (commandLineArgs[i].Equals("-h", StringComparison.OrdinalIgnoreCase) && i + 1 < commandLineArgs.Count)
                    {
                        float f = 0;
                        if (float.TryParse(commandLineArgs[++i], out f))
                            startupArgs.height = f;
                    }
                }
            }
        }

        /// <summary>
        /// True if -folderDiff was given, or if both paths are existing directories; any exception
        /// from the check leaves it false.
        /// </summary>
        private static bool ShouldOpenFolderDiff(in StartupArguments startupArgs)
        {
            var openFolderDiff = startupArgs.openFolderDiff;
            if (!openFolderDiff)
            {
                try
                {
                    openFolderDiff = Directory.Exists(startupArgs.leftPath) && Directory.Exists(startupArgs.rightPath);
                }
                catch { }
            }
            return openFolderDiff;
        }

        /// <summary>
        /// When Yes is chosen, builds a report from version strings, the exception message and
        /// stack trace, and the inner exception's if present. It opens it in the mail client and
        /// also copies it to the clipboard. Exceptions thrown while reporting are swallowed.
        /// </summary>
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            if (CatchAllExceptions)
            {
                try
                {
                    if (!m_isShowingExceptionDialog)
                    {
                        m_isShowingExceptionDialog = true;
                        if (MiscUtils.ShowMessageBox("Diffinity encountered an error:\n\n" + e.Exception.Message + 
                                "\n\nDo you want to help us by reporting this issue? (will open your default e-mail client and let you preview the e-mail)",
                            MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes)
                        {
                            var ass = Assembly.GetExecutingAssembly();
                            string version = ass != null ? ass.GetName().Version.ToString() : "";
                            string mailBody = "Please tell us how this error occurred, provide steps for how to reproduce it if possible, thank you! " +
                                "\r\n\r\n\r\n----------------------------\r\nError information:\r\n" + MiscUtils.GetAllVersionsString(true) +
                                "Exception:\r\n" + e.Exception.Message +
                                "\r\nCallstack:\r\n" + e.Exception.StackTrace +
                                "\r\n" + (e.Exception.InnerException != null ? "\r\nInnerException:\r\n" + e.Exception.InnerException.Message + "\r\nCallstack:\r\n" + e.Exception.InnerException.StackTrace : "");

                            MiscUtils.SendEmail("Diffinity bug report", mailBody);
                            MiscUtils.SetClipboardText(mailBody);
                            MiscUtils.ShowMessageBox("Thank you for reporting the issue!\n\nYour default e-mail client should have opened and prompted to send an e-mail," +
                                " if it did not please send an e-mail to admin@bugreports.example with as much information as possible. Information about the crash has been copied to the clipboard" +
                                " please paste that into the e-mail as well.",
                                MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        m_isShowingExceptionDialog = false;
                    }
                }
                catch (Exception)
                {
                    m_isShowingExceptionDialog = false;
                }
                // Marking the exception handled keeps the dispatcher and the app running.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Refreshes colors first. With applyToAllTabs, every tab is invalidated and has its header
        /// refreshed, but only the active tab gets the full settings. Then the window's menu checks
        /// and toggles are synced to Settings.
        /// </summary>
        public void ApplySettings(bool applyToAllTabs = true)
        {
            ColorManager.UpdateColors();

            var settings = Settings;

            if (applyToAllTabs)
            {
                if (Win.TabControl != null)
                {
                    for (int i = 0; i < Win.TabControl.Items.Count; ++i)
                    {
                        // Tabs whose content is not an ITabControl are skipped.
                        var tabControl = (Win.TabControl.Items[i] as TabItem).Content as ITabControl;
                        if (tabControl != null)
                        {
                            tabControl.InvalidateSettings();
                            tabControl.TabHeaderSettingsChanged();
                        }
                    }
                }

                var activeTab = Win.GetActiveTabControl();
                if (activeTab != null)
                {
                    activeTab.ApplySettings(settings);
                }
            }

            Win.UpdateToolbarPlacement(settings.ToolbarOnMenuBar);
            Win.Toolbar.Visibility = settings.ShowToolbar ? Visibility.Visible : Visibility.Collapsed;
            Win.ShowToolbarMenuItem.IsChecked = settings.ShowToolbar;
            Win.ShowStatusbarMenuItem.IsChecked = settings.ShowStatusbar;
            Win.ShowViewPaneMenuItem.IsChecked = settings.ShowViewPane;
            Win.ShowToolbarTextLabelsMenuItem.IsChecked = settings.ToolbarTextLabels;
            // Assigning the property to itself runs its setter again with the current value.
            Win.ButtonLabelVisibility = Win.ButtonLabelVisibility;
            Win.ShowWhitespaceCharactersMenuItem.IsChecked = settings.ShowWhitespaceCharacters;
            // Inverted: the toggle is checked when whitespace length changes are not ignored.
            Win.WhitespaceToggle.IsChecked = !settings.IgnoreWhitespaceLengthChanges;
            Win.CaseSensitiveToggle.IsChecked = settings.CaseSensitive;
            Win.SyntaxToggle.IsChecked = settings.UseSyntaxColors;
            Win.EditGroupingToggle.IsChecked = settings.GroupAdjacentEdits;
            Win.PlaceThumnailOnLeftMenuItem.IsChecked = settings.ThumbScrollLeft;

            Win.AlwaysOnTopMenuItem.IsChecked = settings.AlwaysOnTop;
            Win.Topmost = settings.AlwaysOnTop;
            Win.WindowColorUpdated();
        }

        /// <summary>
        /// Command-line geometry overrides saved values one by one, and a given top or left cancels
        /// the saved maximized state. Size is capped to the virtual screen, then the position is
        /// clamped so the window fits inside it. For example, with a virtual screen left of -1920,
        /// width 3840, window width 1000 and left -3000, safeLeft is max(-1920, -3000) = -1920, and
        /// Left is min(-1920, -1920+3840-1000 = 920) = -1920.
        /// </summary>
        private void UpdateWindowPropertiesFromSettings(in StartupArguments startupArgs)
        {
            float top = startupArgs.top.HasValue ? startupArgs.top.Value : Settings.WindowPosTop;
            float left = startupArgs.left.HasValue ? startupArgs.left.Value : Settings.WindowPosLeft;
            float width = startupArgs.width.HasValue ? startupArgs.width.Value : Settings.WindowWidth;
            float height = startupArgs.height.HasValue ? startupArgs.height.Value : Settings.WindowHeight;

            if (startupArgs.top != null || startupArgs.left != null)
                Settings.WindowIsMaximized = false;

            Win.Width = MathUtils.Min(width, SystemParameters.VirtualScreenWidth);
            Win.Height = MathUtils.Min(height, SystemParameters.VirtualScreenHeight);
            double safeTop = MathUtils.Max(SystemParameters.VirtualScreenTop, top);
            Win.Top = MathUtils.Min(safeTop, SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - Win.Height);
            double safeLeft = MathUtils.Max(SystemParameters.VirtualScreenLeft, left);
            Win.Left = MathUtils.Min(safeLeft, SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - Win.Width);

            // Uses safeTop and safeLeft from before the upper clamp. The saved maximized state is
            // applied only when that corner lies on the primary screen; otherwise WindowState is
            // left as it is.
            if (safeTop >= 0 && safeTop < SystemParameters.PrimaryScreenHeight &&
                safeLeft >= 0 && safeLeft < SystemParameters.PrimaryScreenWidth)
            {
                Win.WindowState = Settings.WindowIsMaximized ? WindowState.Maximized : WindowState.Normal;
            }
        }
    }
}
