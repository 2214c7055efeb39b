/*
 * The main window: menu, toolbar, notification bar and the document tabs (each tab has its own
 * status bar). With Settings.UseTabs (read once, here) the documents are TabItems of TabControl;
 * otherwise TabControl stays null and DocumentHost holds the one document. Each DiffinityCommands
 * command is bound here and handed to the active tab (an ITabControl: DiffTabControl or
 * FolderTabControl), its ComparisonDocument or a dialog. View toggles write Settings and call
 * App.ApplySettings, which syncs the menu checks.
 */
using DiffCore;
using Diffinity.Preferences;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Diffinity
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Null when tabs are off; callers test it to choose between a new tab and a new process.
        /// </summary>
        internal TabControl TabControl;

        /// <summary>
        /// Becomes true only in OnClosed, after every tab agreed to close in OnClosing; a close
        /// that was cancelled leaves it false.
        /// </summary>
        public bool MainWindowIsClosed { get; private set; }

        /// <summary>
        /// The last key seen by the window's PreviewKeyDown; LineTracker reads it while the edit
        /// that key caused is applied.
        /// </summary>
        public Key LastPressedKey { get; private set; }

        /// <summary>
        /// Set by the active tab; CanExecute of NextDiff and PreviousDiff reads them.
        /// </summary>
        bool m_nextButtonEnabled = true;
        bool m_previousButtonEnabled = true;

        /// <summary>
        /// Both App and Settings are looked up on every access rather than cached; if
        /// Application.Current is not an App the cast gives null, and reading Settings would then
        /// throw.
        /// </summary>
        static App App => Application.Current as App;
        static SettingsData Settings => App.Settings;

        public MainWindow(TimingBase timing)
        {
            // Enter is paired with the Exit at the end of the constructor, so the timing covers
            // InitializeComponent and every binding.
            timing.Enter("MainWindow");
            InitializeComponent();

            // UseTabs is read only here, so changing it later does not add or remove the
            // TabControl; the mode stays fixed for this window.
            if (Settings.UseTabs)
            {
                TabControl = new System.Windows.Controls.TabControl();
                // The handler is wired before any tab exists; AddDocument's setting of
                // SelectedItem raises it for each new tab.
                TabControl.SelectionChanged += TabControl_SelectionChanged;
                // In tab mode DocumentHost holds the TabControl, never a document, so
                // GetActiveTabControl must go through TabControl.
                DocumentHost.Content = TabControl;
            }

            // Execute calls Save without a null check and relies on CanExecute having found a
            // DiffTabControl with a dirty side.
            Bind(ApplicationCommands.Save, () => GetActiveDiffTabControl().Save(), () => GetActiveDiffTabControl() is DiffTabControl t && (t.LeftTextIsDirty || t.RightTextIsDirty));
            // GetActiveEditor is null for folder tabs or no tab; the ?. with == true turns that
            // into false.
            Bind(ApplicationCommands.Undo, () => GetActiveEditor().Undo(), () => GetActiveEditor()?.CanUndo == true);
            Bind(ApplicationCommands.Redo, () => GetActiveEditor().Redo(), () => GetActiveEditor()?.CanRedo == true);
            Bind(ApplicationCommands.Cut, () => GetActiveEditor().Cut(), () => GetActiveEditor() != null);
            // Copy is enabled for folder tabs too, where CopyFromActiveTab copies file paths
            // instead of text.
            Bind(ApplicationCommands.Copy, CopyFromActiveTab, () => GetActiveTabControl() != null);
            Bind(ApplicationCommands.Paste, () => GetActiveEditor().Paste(), () => GetActiveEditor() != null);

            // No canExecute is given, so opening a new comparison is always enabled.
            Bind(DiffinityCommands.NewFiles, () => OpenNewDocument(false));
            Bind(DiffinityCommands.NewFolders, () => OpenNewDocument(true));
            Bind(DiffinityCommands.SaveLeftAs, () => GetActiveDiffTabControl().SaveLeft(saveAs: true), IsDiffTab);
            Bind(DiffinityCommands.SaveRightAs, () => GetActiveDiffTabControl().SaveRight(saveAs: true), IsDiffTab);
            Bind(DiffinityCommands.GotoLine, () => GetActiveDiffTabControl().GotoLine(), IsDiffTab);
            // NextDiff and PreviousDiff also work on folder tabs, so they use GetActiveTabControl;
            // the flags come from the tab and are reset to true on each tab switch.
            Bind(DiffinityCommands.NextDiff, () => GetActiveTabControl().NextEditBlock(), () => GetActiveTabControl() != null && m_nextButtonEnabled);
            Bind(DiffinityCommands.PreviousDiff, () => GetActiveTabControl().PreviousEditBlock(), () => GetActiveTabControl() != null && m_previousButtonEnabled);
            // The remaining navigation commands exist only on DiffTabControl, so IsDiffTab gates
            // them.
            Bind(DiffinityCommands.FirstDiff, () => GetActiveDiffTabControl().FirstEditBlock(), IsDiffTab);
            Bind(DiffinityCommands.LastDiff, () => GetActiveDiffTabControl().LastEditBlock(), IsDiffTab);
            Bind(DiffinityCommands.PreviousMatch, () => GetActiveDiffTabControl().PreviousMatchBlock(), IsDiffTab);
            Bind(DiffinityCommands.NextMatch, () => GetActiveDiffTabControl().NextMatchBlock(), IsDiffTab);
            Bind(DiffinityCommands.PreviousLineDiff, () => GetActiveDiffTabControl().PreviousLineDiff(false), IsDiffTab);
            Bind(DiffinityCommands.NextLineDiff, () => GetActiveDiffTabControl().NextLineDiff(false), IsDiffTab);
            Bind(DiffinityCommands.PreviousLineDiffAndStep, () => GetActiveDiffTabControl().PreviousLineDiff(true), IsDiffTab);
            Bind(DiffinityCommands.NextLineDiffAndStep, () => GetActiveDiffTabControl().NextLineDiff(true), IsDiffTab);
            // CopyLeft copies into the left side (right to left), CopyRight into the right side.
            Bind(DiffinityCommands.CopyLeft, () => GetActiveTabControl().CopySelectedEdits(false, false), () => CanCopy(false));
            Bind(DiffinityCommands.CopyRight, () => GetActiveTabControl().CopySelectedEdits(true, false), () => CanCopy(true));
            // The AndStep variants pass true as the second argument and share the enablement of
            // their plain forms.
            Bind(DiffinityCommands.CopyLeftAndStep, () => GetActiveTabControl().CopySelectedEdits(false, true), () => CanCopy(false));
            Bind(DiffinityCommands.CopyRightAndStep, () => GetActiveTabControl().CopySelectedEdits(true, true), () => CanCopy(true));
            // Same naming as CopyLeft: CopyAllLeft copies right to left, CopyAllRight left to
            // right.
            Bind(DiffinityCommands.CopyAllLeft, () => GetActiveDiffTabControl().Doc.CopyAllRightToLeft(), IsDiffTab);
            Bind(DiffinityCommands.CopyAllRight, () => GetActiveDiffTabControl().Doc.CopyAllLeftToRight(), IsDiffTab);
            // Reload is the only command enabled from the tab's own UIButtons flags; the bitwise
            // AND ignores every other flag in the mask.
            Bind(DiffinityCommands.Reload, () => GetActiveTabControl().ReloadTab(), () => GetActiveTabControl() is ITabControl t && (t.GetEnabledButtons() & UIButtons.Reload) != 0);
            Bind(DiffinityCommands.Rediff, () => GetActiveDiffTabControl().Rediff(), IsDiffTab);
            Bind(DiffinityCommands.Preferences, ShowPreferences);
            // Exit goes through Close, so OnClosing can still cancel it.
            Bind(DiffinityCommands.Exit, Close);
            Bind(DiffinityCommands.Find, Find, () => GetActiveTabControl() != null);
            Bind(DiffinityCommands.CopyWhitespaceLeftToRight, () => WhitespaceUtils.CopyWhitespaceLeftToRight(GetActiveDiffTabControl()), IsDiffTab);
            Bind(DiffinityCommands.CopyAsUnifiedDiff, () => GetActiveDiffTabControl().CopyAsUnifiedDiff(), IsDiffTab);
            // Each toggle flips one flag on the shared Settings and applies it; nothing is saved
            // until a later Save call.
            Bind(DiffinityCommands.ShowToolbar, () => ToggleSetting(s => s.ShowToolbar = !s.ShowToolbar));
            Bind(DiffinityCommands.ShowToolbarTextLabels, () => ToggleSetting(s => s.ToolbarTextLabels = !s.ToolbarTextLabels));
            Bind(DiffinityCommands.ShowViewPane, () => ToggleSetting(s => s.ShowViewPane = !s.ShowViewPane));
            Bind(DiffinityCommands.ShowStatusbar, () => ToggleSetting(s => s.ShowStatusbar = !s.ShowStatusbar));
            Bind(DiffinityCommands.ShowToolbarNextToMenubar, () => ToggleSetting(s => s.ToolbarOnMenuBar = !s.ToolbarOnMenuBar));
            Bind(DiffinityCommands.PlaceThumnailOnLeft, () => ToggleSetting(s => s.ThumbScrollLeft = !s.ThumbScrollLeft));
            Bind(DiffinityCommands.ShowWhitespaceCharacters, () => ToggleSetting(s => s.ShowWhitespaceCharacters = !s.ShowWhitespaceCharacters));
            Bind(DiffinityCommands.AlwaysOnTop, () => ToggleSetting(s => s.AlwaysOnTop = !s.AlwaysOnTop));
            // The dialog is modal and owned by this window; it is enabled only for text diffs.
            Bind(DiffinityCommands.TagChanges, () => new TagChangesDialog(this).ShowDialog(), IsDiffTab);
            Bind(DiffinityCommands.SortLines, () => GetActiveDiffTabControl().SortSelectedLines(), IsDiffTab);
            Bind(DiffinityCommands.SwitchInputFocus, () => GetActiveDiffTabControl().SwitchInputFocus(), IsDiffTab);
            // CloseDocument's result is dropped: a tab that refuses to close simply stays.
            Bind(DiffinityCommands.CloseTab, () => CloseDocument(GetActiveTabControl()), () => GetActiveTabControl() != null);
            Bind(DiffinityCommands.SwapLeftRight, () => GetActiveTabControl().SwapLeftRight(), () => GetActiveTabControl() != null);
            Bind(DiffinityCommands.AddManualAlignmentMarker, () => GetActiveDiffTabControl().AddManualAlignmentMarker(), IsDiffTab);
            Bind(DiffinityCommands.ClearManualAlignmentMarkers, () => GetActiveDiffTabControl().ClearManualAlignmentMarkers(), IsDiffTab);
            // The as-cast in Execute is non-null only because CanExecute required a
            // FolderTabControl.
            Bind(DiffinityCommands.DiffSelectedFiles, () => (GetActiveTabControl() as FolderTabControl).DiffSelectedFiles(), () => GetActiveTabControl() is FolderTabControl);
            // A file changed on disk while the window was in the background is asked about now.
            Activated += (s, e) => GetActiveDiffTabControl()?.UpdatePopupAndNotificationsDelayed();

            timing.Exit();
        }

        /// <summary>
        /// A command that cannot run lets its key go on to other handlers (bare Enter, F-keys).
        /// </summary>
        void Bind(ICommand command, Action execute, Func<bool> canExecute = null)
        {
            // Execute ignores its sender and args; every handler looks up the active tab when it
            // runs, so a binding made once follows tab switches.
            CommandBindings.Add(new CommandBinding(command, (s, e) => execute(), (s, e) =>
            {
                // A missing canExecute counts as always enabled.
                e.CanExecute = canExecute == null || canExecute();
                e.ContinueRouting = !e.CanExecute;
            }));
        }

        /// <summary>
        /// Folder tabs and an empty host both give false.
        /// </summary>
        bool IsDiffTab() => GetActiveDiffTabControl() != null;

        /// <summary>
        /// leftToRight true asks CanCopyRight, copying into the right side; any other tab or none
        /// gives false.
        /// </summary>
        bool CanCopy(bool leftToRight)
        {
            var tab = GetActiveTabControl();
            if (tab is FolderTabControl folderTab)
                return leftToRight ? folderTab.CanCopyRight() : folderTab.CanCopyLeft();
            return tab is DiffTabControl diffTab && (leftToRight ? diffTab.CanCopyRight() : diffTab.CanCopyLeft());
        }

        /// <summary>
        /// The change is applied but not saved; saving happens in OnClosing, ShowPreferences and
        /// DebugSettings_Click.
        /// </summary>
        void ToggleSetting(Action<SettingsData> toggle)
        {
            toggle(Settings);
            App.ApplySettings();
        }

        /// <summary>
        /// The four edit toggles in the toolbar; WhitespaceToggle checked means whitespace length
        /// changes count.
        /// </summary>
        private void EditToggle_Click(object sender, RoutedEventArgs e)
        {
            // Inverted: an unchecked toggle sets IgnoreWhitespaceLengthChanges to true. IsChecked
            // is a nullable bool, so an indeterminate (null) toggle counts as unchecked here and,
            // through == true, in the three lines below.
            Settings.IgnoreWhitespaceLengthChanges = WhitespaceToggle.IsChecked != true;
            Settings.CaseSensitive = CaseSensitiveToggle.IsChecked == true;
            Settings.UseSyntaxColors = SyntaxToggle.IsChecked == true;
            Settings.GroupAdjacentEdits = EditGroupingToggle.IsChecked == true;
            // All four are written before one ApplySettings call, so whichever toggle was clicked,
            // the settings are applied once.
            App.ApplySettings();
        }

        #region Tabs

        public ITabControl GetActiveTabControl()
        {
            // Without tabs DocumentHost holds the document itself; content that is not an
            // ITabControl, such as null after CloseDocument, gives null.
            if (TabControl == null)
                return DocumentHost.Content as ITabControl;
            // No selected item, or a tab whose content is not an ITabControl, gives null, which
            // every CanExecute here treats as disabled.
            return (TabControl.SelectedItem as TabItem)?.Content as ITabControl;
        }

        public DiffTabControl GetActiveDiffTabControl() => GetActiveTabControl() as DiffTabControl;

        public List<ITabControl> GetAllTabControls()
        {
            // Always a new list with zero or one entry, so a caller changing it does not touch the
            // window.
            if (TabControl == null)
                return DocumentHost.Content is ITabControl single ? new List<ITabControl> { single } : new List<ITabControl>();
            // Keeps the TabControl's order; items that are not TabItems and contents that are not
            // ITabControl are skipped.
            return TabControl.Items.OfType<TabItem>().Select(t => t.Content).OfType<ITabControl>().ToList();
        }

        /// <summary>
        /// 0 without tabs, matching the single document; with tabs SelectedIndex is -1 when nothing
        /// is selected.
        /// </summary>
        public int GetCurrentTabIndex() => TabControl != null ? TabControl.SelectedIndex : 0;

        public void SetCurrentTabIndex(int index)
        {
            // Out-of-range indexes, including -1, are ignored rather than clearing the selection.
            if (TabControl != null && index >= 0 && index < TabControl.Items.Count)
                TabControl.SelectedIndex = index;
        }

        public void SetTabHeader(TabItem tab, string header)
        {
            tab.Header = header;
        }

        public DiffTabControl OpenNewDiff(TimingBase timing, string leftPath, string rightPath)
        {
            // The control is built first; if AddDocument refuses because the old document would
            // not close, the new control is dropped and null returned.
            var tab = new DiffTabControl(timing, leftPath, rightPath);
            return AddDocument(tab) ? tab : null;
        }

        public FolderTabControl OpenNewFolderDiff(TimingBase timing, string leftPath, string rightPath)
        {
            // Same pattern as OpenNewDiff: null when AddDocument refuses.
            var tab = new FolderTabControl(leftPath, rightPath);
            return AddDocument(tab) ? tab : null;
        }

        /// <summary>
        /// Adds a selected tab; without tabs it replaces the one document, unless that refuses to
        /// close.
        /// </summary>
        bool AddDocument(UserControl document)
        {
            if (TabControl == null)
            {
                // The old document's OnClose may refuse; then the new document is not shown and
                // the old one stays.
                if (DocumentHost.Content is ITabControl old && !old.OnClose())
                    return false;
                DocumentHost.Content = document;
                return true;
            }

            // The header starts empty; TabControl_SelectionChanged calls UpdateHeaderText once the
            // item is selected below.
            var item = new TabItem { Content = document, Header = "" };
            var closeItem = new MenuItem { Header = "_Close tab" };
            // The handlers capture document, not item, so CloseDocument and Undock look the
            // TabItem up again by its content.
            closeItem.Click += (s, e) => CloseDocument(document as ITabControl);
            var undockItem = new MenuItem { Header = "_Undock" };
            undockItem.Click += (s, e) => Undock(document as ITabControl);
            item.ContextMenu = new ContextMenu { Items = { closeItem, undockItem } };
            TabControl.Items.Add(item);
            // Selecting the new item raises TabControl_SelectionChanged, which resets the
            // next/previous flags and refreshes the header and notification bar.
            TabControl.SelectedItem = item;
            return true;
        }

        /// <summary>
        /// Matches by reference on Content; null when tabs are off or the tab is not present.
        /// </summary>
        TabItem GetTabItem(ITabControl tab) => TabControl?.Items.OfType<TabItem>().FirstOrDefault(t => t.Content == tab);

        /// <summary>
        /// Returns false when the tab's OnClose cancels. Closing the last tab closes the window if
        /// Settings.ClosingLastTabCloseApp; without tabs it always does.
        /// </summary>
        bool CloseDocument(ITabControl tab)
        {
            // OnClose runs before anything is removed, so a refusal leaves the tab in place and
            // the caller gets false.
            if (tab == null || !tab.OnClose())
                return false;
            if (TabControl == null)
            {
                // Clearing the content before Close means OnClosing finds no tabs and does not ask
                // this one to close a second time.
                DocumentHost.Content = null;
                Close();
                return true;
            }
            TabControl.Items.Remove(GetTabItem(tab));
            // With the setting off the window stays open with no tabs, and every tab-dependent
            // command is disabled.
            if (TabControl.Items.Count == 0 && Settings.ClosingLastTabCloseApp)
                Close();
            return true;
        }

        /// <summary>
        /// Moves a tab to a new process with the same paths.
        /// </summary>
        void Undock(ITabControl tab)
        {
            // TryUndock may refuse; then the tab stays where it is.
            if (!tab.TryUndock())
                return;
            // Paths are read before the tab is closed; the new process starts only if the close
            // succeeded, so a cancelled close opens nothing.
            tab.GetPaths(out string leftPath, out string rightPath);
            if (CloseDocument(tab))
                OpenDiffInNewInstance(leftPath, rightPath, tab is FolderTabControl ? "-folderDiff" : "");
        }

        /// <summary>
        /// An empty comparison: a new tab, or a new process when tabs are off.
        /// </summary>
        void OpenNewDocument(bool folders)
        {
            // Without tabs the current window keeps its document and the empty comparison opens in
            // a separate process.
            if (TabControl == null)
                OpenDiffInNewInstance("", "", folders ? "-folderDiff" : "");
            else if (folders)
                OpenNewFolderDiff(DummyTiming.Instance, "", "");
            else
                OpenNewDiff(DummyTiming.Instance, "", "");
        }

        /// <summary>
        /// Starts this program again with the two paths and the given space-separated options; it
        /// always forces a new instance, so a tabbed instance does not take the paths back.
        /// </summary>
        public static void OpenDiffInNewInstance(string leftPath, string rightPath, string options)
        {
            // ArgumentList quotes each entry, so a path with spaces stays one argument.
            var startInfo = new ProcessStartInfo(MiscUtils.AppPathWithExe);
            // Null paths become empty strings so both positional arguments are always present,
            // even for an empty comparison.
            startInfo.ArgumentList.Add(leftPath ?? "");
            startInfo.ArgumentList.Add(rightPath ?? "");
            startInfo.ArgumentList.Add("-forceNewInstance");
            // Splitting with RemoveEmptyEntries makes "" add nothing and "-folderDiff" add one
            // argument; no single option can contain a space.
            foreach (var option in options.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                startInfo.ArgumentList.Add(option);
            Process.Start(startInfo);
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes of lists inside the tabs bubble up here too.
            if (e.OriginalSource != TabControl)
                return;
            // A newly selected tab starts with both buttons enabled until it reports otherwise.
            m_nextButtonEnabled = true;
            m_previousButtonEnabled = true;
            GetActiveTabControl()?.UpdateHeaderText();
            UpdateNotificationArea();
            // The active tab changed, so every command's CanExecute must be asked again for
            // buttons and menus to update now.
            CommandManager.InvalidateRequerySuggested();
        }

        #endregion

        #region Window state shown to the tabs

        public void SetNextButtonEnabledStatus(bool enabled)
        {
            m_nextButtonEnabled = enabled;
            // CanExecute reads the field only when WPF requeries, so the requery is what updates
            // the button right away.
            CommandManager.InvalidateRequerySuggested();
        }

        public void SetPreviousButtonEnabledStatus(bool enabled)
        {
            m_previousButtonEnabled = enabled;
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Tab headers and the window title carry the dirty mark; Save's enabled state follows.
        /// </summary>
        public void UpdateDirtyVisuals()
        {
            var active = GetActiveTabControl();
            foreach (var tab in GetAllTabControls())
                tab.UpdateHeaderText(tab == active);
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Shows the active text tab's notification; other tabs have none.
        /// </summary>
        public void UpdateNotificationArea()
        {
            // A folder tab or no tab gives an empty string, which collapses the bar.
            string text = GetActiveDiffTabControl()?.NotificationText ?? "";
            NotificationText.Text = text;
            NotificationArea.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The getter follows Settings.ToolbarTextLabels; the setter shows or hides the text
        /// beside each toolbar icon.
        /// </summary>
        public Visibility ButtonLabelVisibility
        {
            get { return Settings.ToolbarTextLabels ? Visibility.Visible : Visibility.Collapsed; }
            set
            {
                // Only buttons directly in the toolbar with a Panel as content are touched, and
                // only TextBlocks that are direct children of that panel.
                foreach (var button in Toolbar.Items.OfType<ButtonBase>())
                {
                    if (button.Content is Panel panel)
                    {
                        foreach (var label in panel.Children.OfType<TextBlock>())
                            label.Visibility = value;
                    }
                }
            }
        }

        public void UpdateToolbarPlacement(bool onMenuBar)
        {
            // On the menu bar the toolbar sits in row 0, column 1 beside the menu; otherwise it
            // takes row 1 across both columns.
            Grid.SetRow(Toolbar, onMenuBar ? 0 : 1);
            Grid.SetColumn(Toolbar, onMenuBar ? 1 : 0);
            Grid.SetColumnSpan(Toolbar, onMenuBar ? 1 : 2);
            // The menu check is set here so it matches the placement whoever called, not only the
            // menu command.
            ShowToolbarNextToMenubarMenuItem.IsChecked = onMenuBar;
        }

        public void WindowColorUpdated()
        {
            // When off, the local brushes are cleared so the window falls back to its style or
            // theme values.
            if (Settings.OverrideDefaultWindowColor)
            {
                Background = new SolidColorBrush(Settings.WindowBackgroundColor);
                Foreground = new SolidColorBrush(Settings.WindowTextColor);
            }
            else
            {
                ClearValue(BackgroundProperty);
                ClearValue(ForegroundProperty);
            }
        }

        /// <summary>
        /// Makes the given settings the application's and applies them; the preference dialogs
        /// call it for live changes and to restore on cancel.
        /// </summary>
        public void ApplySettingsData(SettingsData settings)
        {
            // Reference comparison: when the live Settings object itself is passed, nothing is
            // copied and only ApplySettings runs.
            if (settings != Settings)
                Settings.CopyFrom(settings);
            App.ApplySettings();
        }

        #endregion

        #region Command handlers

        /// <summary>
        /// Null for folder tabs, no tab, or when the diff tab returns no editor.
        /// </summary>
        ICSharpCode.AvalonEdit.TextEditor GetActiveEditor() => GetActiveDiffTabControl()?.GetLastSelectedTextEditor();

        void CopyFromActiveTab()
        {
            // Both sides' selected paths, leaving out those of missing files.
            if (GetActiveTabControl() is FolderTabControl folderTab)
                FolderTabControl.CopyPathsToClipboard(folderTab.GetSelectedFilesPaths(FolderTabControl.FileSelection.Both, FolderTabControl.IncludeMissingFilePath.No));
            else
                GetActiveEditor()?.Copy();
        }

        void Find()
        {
            if (GetActiveTabControl() is FolderTabControl folderTab)
                folderTab.FocusOnFilterTextbox();
            else
                GetActiveDiffTabControl().Find();
        }

        void ShowPreferences()
        {
            // The dialog gets a clone, so its edits reach the live settings only through
            // ApplySettingsData; the Save afterwards writes whatever state they ended in, accepted
            // or restored.
            var dialog = new PreferencesDialog(Settings.Clone(), SettingsData.LastViewedPreferencesPage) { Owner = this };
            dialog.ShowDialog();
            Settings.Save();
        }

        private void DebugSettings_Click(object sender, RoutedEventArgs e)
        {
            // Unlike ShowPreferences, the live Settings object is passed directly, so the dialog's
            // edits apply without a copy.
            new DebugSettingsDialog(Settings) { Owner = this }.ShowDialog();
            Settings.Save();
        }

        #endregion

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Recorded before anything else, including the Escape branch, so every key reaches
            // LastPressedKey.
            LastPressedKey = e.Key;
            var tab = GetActiveTabControl();
            // Escape closes the active tab only if the setting for its kind is on; it is marked
            // handled even when the tab refuses to close, so it goes no further.
            if (e.Key == Key.Escape && tab != null &&
                ((tab is DiffTabControl && Settings.EscapeClosesDiffTab) || (tab is FolderTabControl && Settings.EscapeClosesFolderDiff)))
            {
                CloseDocument(tab);
                e.Handled = true;
                return;
            }
            // Other keys go to the active tab first, then to the normal preview routing.
            tab?.PreviewKeyPress(e);
            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Every tab may cancel; then the window geometry goes back to Settings and it is saved.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            // Tabs are asked in order; the first refusal cancels the whole close, later tabs are
            // not asked, and earlier ones have already run OnClose.
            foreach (var tab in GetAllTabControls())
            {
                if (!tab.OnClose())
                {
                    e.Cancel = true;
                    return;
                }
            }

            var s = Settings;
            if (s.SaveWindowSizeAndPosition)
            {
                // The maximized flag is kept apart from the bounds, so a maximized window restores
                // maximized with its normal size behind it.
                s.WindowIsMaximized = WindowState == WindowState.Maximized;
                // Only in the Normal state are Left, Top, Width and Height the normal bounds;
                // maximized or minimized, RestoreBounds gives them instead.
                Rect bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
                s.WindowPosLeft = (float)bounds.Left;
                s.WindowPosTop = (float)bounds.Top;
                s.WindowWidth = (float)bounds.Width;
                s.WindowHeight = (float)bounds.Height;
            }
            // Settings are saved on every close, even when size and position are not.
            s.Save();
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Set before base.OnClosed, which raises Closed, so handlers of that event already see
            // true.
            MainWindowIsClosed = true;
            base.OnClosed(e);
        }
    }
}
