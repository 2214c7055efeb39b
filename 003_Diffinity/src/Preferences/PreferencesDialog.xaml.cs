/*
 * Hosts the preference pages in a tree-driven window and applies every setting change to the
 * running application as it happens. All pages share one working SettingsData, whose
 * PropertyChanged drives ApplySettingsFromDialog. A clone taken at construction is reapplied on
 * cancel. Changes made to the application's own settings while the dialog is open are copied back
 * into both objects by reflection. A guard flag and temporary unsubscription keep the two
 * directions from feeding each other. On OK the close handler trims recent-path lists and moves
 * the settings file when its location choice changed; Reset swaps in a default SettingsData and
 * rebuilds the pages.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Diffinity.Preferences
{
  /// <summary>
  /// Interaction logic for PreferencesDialog.xaml
  /// </summary>
  public partial class PreferencesDialog : Window
  {
    #region Private Member Data
    /// <summary>
    /// Each page is created once per settings object and kept, so switching pages in the tree only
    /// changes which instance ContentArea shows.
    /// </summary>
    private PreferencesGeneral m_generalPage;
    private PreferencesColors m_colorsPage;
    private PreferencesEditor m_editorPage;
    private PreferencesCompare m_comparePage;
    private PreferencesSyntaxColors m_syntaxPage;
    private PreferencesSelectionHighlighting m_SelectionHighlightPage;
    private PreferencesTabs m_tabsPage;
    private PreferencesFolderDiff m_folderDiffPage;
    private PreferencesCustomCommands m_customCommandsPage;

    /// <summary>
    /// Set only by OK_Click; Window_Closed treats every other way of closing, including the
    /// window's close box, as cancel.
    /// </summary>
    private bool m_okClicked = false;

    /// <summary>
    /// Index into the tree's top-level items, applied in Window_Loaded; it uses the same numbering
    /// that SettingsTree_SelectedItemChanged writes to SettingsData.LastViewedPreferencesPage.
    /// </summary>
    private readonly int m_startPageIndex = 0;

    /// <summary>
    /// Starts true so that property changes raised before the window has loaded are not pushed to
    /// the application; Window_Loaded clears it, and AppSettings_PropertyChanged sets it briefly.
    /// </summary>
    private bool m_suppressApplySettingsToApp = true;

    // Working data settings that gets written to file when closing the dialog, unless its discarded.
    private SettingsData m_settings;

    // Original settings that gets reapplied if dialog is canceled
    private readonly SettingsData m_originalSettings;

    /// <summary>
    /// Nesting count: the handler is attached only when the count goes from 0 to 1 and detached
    /// only when it goes from 1 to 0, so nested hook and unhook pairs never attach it twice.
    /// </summary>
    private int m_settingsChangedEventHooked = 0;
    #endregion // Private Member Data

    #region Construction
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="settings">Settings object.</param>
    /// <param name="startPageIndex">Index of the page to show first.</param>
    public PreferencesDialog(SettingsData settings, int startPageIndex = 0)
    {
      InitializeComponent();

      m_settings = settings;

      DataContext = m_settings;

      // Hooked before the pages exist; nothing is applied yet because the suppress flag is still
      // set.
      HookSettingsChangedEvent();

      // Clone the working settings so that we have a original state if the user cancels the dialog
      m_originalSettings = m_settings.Clone();

      CreatePreferencesPages();

      m_startPageIndex = startPageIndex;

      // Subscribed to settings changes that comes from other places while the dialog is open
      ((App.Current as App)!.Settings!).PropertyChanged += AppSettings_PropertyChanged;
    }

    /// <summary>
    /// Every page receives the current m_settings, so this must run again whenever m_settings is
    /// replaced, as Reset_Click does.
    /// </summary>
    private void CreatePreferencesPages()
    {
      m_generalPage = new PreferencesGeneral(this.m_settings);
      m_colorsPage = new PreferencesColors(this.m_settings, this);
      m_editorPage = new PreferencesEditor(this.m_settings);
      m_comparePage = new PreferencesCompare(this.m_settings);
      m_syntaxPage = new PreferencesSyntaxColors(this.m_settings);
      m_SelectionHighlightPage = new PreferencesSelectionHighlighting(this.m_settings);
      m_tabsPage = new PreferencesTabs(this.m_settings);
      m_folderDiffPage = new PreferencesFolderDiff(this.m_settings);
      m_customCommandsPage = new PreferencesCustomCommands(this.m_settings, this);
    }

    public void HookSettingsChangedEvent()
    {
      if (m_settingsChangedEventHooked == 0)
      {
        m_settings.PropertyChanged += m_settings_PropertyChanged;
      }
      m_settingsChangedEventHooked++;
    }

    /// <summary>
    /// Each call must match an earlier hook; Reset_Click and Window_Closed each pair with a prior
    /// hook.
    /// </summary>
    public void UnhookSettingsChangedEvent()
    {
      if (m_settingsChangedEventHooked == 1)
      {
        m_settings.PropertyChanged -= m_settings_PropertyChanged;
      }
      m_settingsChangedEventHooked--;
    }


    /// <summary>
    /// Event handler for when the window is loaded.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      m_suppressApplySettingsToApp = false;
      // An out-of-range start index leaves nothing selected, so the content area stays empty until
      // the user picks a page.
      if (m_startPageIndex >= 0 && m_startPageIndex < SettingsTree.Items.Count)
      {
        ((TreeViewItem)SettingsTree.Items[m_startPageIndex]).IsSelected = true;
      }
    }

    /// <summary>
    /// Toggling IsSelected off and on raises SelectedItemChanged twice, and the second time shows
    /// the page instance the fields now hold.
    /// </summary>
    private void ReselectSelectedPage()
    {
      var selectedTreeViewItem = SettingsTree.SelectedItem as TreeViewItem;
      if (selectedTreeViewItem != null)
      {
        selectedTreeViewItem.IsSelected = false;
        selectedTreeViewItem.IsSelected = true;
      }
    }
    #endregion // Construction

    #region UI_Events
    /// <summary>
    /// Event handler for when the window is closed.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void Window_Closed(object sender, EventArgs e)
    {
      var app = App.Current as App;
      var appSettings = app!.Settings;
      // Unsubscribed first so that the saves and the cancel-time reapply below are not copied back
      // into this closing dialog's settings.
      appSettings!.PropertyChanged -= AppSettings_PropertyChanged;

      if (m_okClicked)
      {
        // trim extra filepaths in the lists (in case the user lowered the recent files count)
        while (appSettings.RecentLeftPaths.Count > appSettings.RecentFilesCount)
        {
          // Removing at index RecentFilesCount repeatedly drops the tail: with 12 paths and a
          // count of 10, index 10 is removed twice, leaving the first 10.
          appSettings.RecentLeftPaths.RemoveAt(appSettings.RecentFilesCount);
        }
        while (appSettings.RecentRightPaths.Count > appSettings.RecentFilesCount)
        {
          appSettings.RecentRightPaths.RemoveAt(appSettings.RecentFilesCount);
        }
        while (appSettings.RecentDiffPathsInternal.Count > appSettings.RecentFilesCount)
        {
          appSettings.RecentDiffPathsInternal.RemoveAt(appSettings.RecentFilesCount);
        }
        while (appSettings.RecentLeftFolderPaths.Count > appSettings.RecentFilesCount)
        {
          appSettings.RecentLeftFolderPaths.RemoveAt(appSettings.RecentFilesCount);
        }
        while (appSettings.RecentRightFolderPaths.Count > appSettings.RecentFilesCount)
        {
          appSettings.RecentRightFolderPaths.RemoveAt(appSettings.RecentFilesCount);
        }

        // Move the config file, if its location changed
        bool onlyExportWithExe = m_generalPage.SettingsWithExe.IsChecked!.Value;
        // Only a change of location is handled here. Checked with an original location other than
        // EXE moves the file to the program folder, and unchecked with an original of EXE moves it
        // to AppData. Any other combination saves nothing in this handler.
        if (onlyExportWithExe && (m_originalSettings.Location != SaveLocation.Exe))
        {
          // The AppData file is removed only after the program folder has proved writable, so it
          // stays in place when the move cannot happen.
          if (SettingsData.CanWriteToFile(SettingsData.GetSettingsFilePath(SaveLocation.Exe)))
          {
            SettingsData.RemoveSettingsFile(SaveLocation.AppData);
            appSettings.Location = SaveLocation.Exe;
            appSettings.Save();
          }
          else
          {
            // Location is set to AppData even if the user answers No; in that case no save is made
            // here.
            appSettings.Location = SaveLocation.AppData;
            if (MiscUtils.ShowMessageBox("Failed to save settings file to same folder as the application, save to AppData instead?", MessageBoxButton.YesNo, MessageBoxImage.Error, null) == MessageBoxResult.Yes)
            {
              appSettings.Save();
            }
          }
        }
        else if (!onlyExportWithExe && (m_originalSettings.Location == SaveLocation.Exe))
        {
          SettingsData.RemoveSettingsFile(SaveLocation.Exe);
          appSettings.Location = SaveLocation.AppData;
          appSettings.Save();
        }

      }
      else
      {
        // We canceled dialog, so set the program back to startup values
        app.Win.ApplySettingsData(m_originalSettings);
      }

      // Final unhook, matching the last hook from the constructor or Reset_Click and detaching
      // from the current working settings.
      UnhookSettingsChangedEvent();
      app.Win.Focus();
    }

    /// <summary>
    /// Once the window has loaded, every working-setting change goes straight to the application,
    /// which is what makes the pages live.
    /// </summary>
    private void m_settings_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      if (!m_suppressApplySettingsToApp)
      {
        ApplySettingsFromDialog();
      }
    }


    /// <summary>
    /// Apply all settings in the preference dialog to the main application.
    /// Settings is always active, so all changes to settings is directly applied to the application.
    /// </summary>
    public void ApplySettingsFromDialog()
    {
      // Unsubscribing around the apply keeps the application's resulting settings changes from
      // being copied back through AppSettings_PropertyChanged.
      var app = App.Current as App;
      app!.Settings!.PropertyChanged -= AppSettings_PropertyChanged;
      app.Win.ApplySettingsData(m_settings);
      app!.Settings!.PropertyChanged += AppSettings_PropertyChanged;
    }

    /// <summary>
    /// Event handler for when the settings object changed. We sync the data in the preference dialog if the change is made outside of the dialog
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void AppSettings_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
      var app = App.Current as App;
      // Looks up the changed property by name; e.PropertyName must name a public SettingsData
      // property for the copy to work.
      PropertyInfo propInfo = typeof(SettingsData).GetProperty(e.PropertyName);
      var newValue = propInfo.GetValue(app!.Settings);

      // The flag is saved and restored rather than cleared, so a true value held before
      // Window_Loaded is kept.
      bool prevSuppressApplySettingsToApp = m_suppressApplySettingsToApp;

      m_suppressApplySettingsToApp = true;

      // Copying into both objects lets the outside change survive a cancel too, since cancel
      // reapplies m_originalSettings.
      propInfo.SetValue(m_settings, newValue);
      propInfo.SetValue(m_originalSettings, newValue);

      m_suppressApplySettingsToApp = prevSuppressApplySettingsToApp;
    }

    /// <summary>
    /// Event handler for when the user clicks on the OK button.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void OK_Click(object sender, RoutedEventArgs e)
    {
      m_okClicked = true;
      Close();
    }

    /// <summary>
    /// Event handler for when the user clicks on the Cancel button.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    /// <summary>
    /// Event handler for when the user clicks on the Reset button.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void Reset_Click(object sender, RoutedEventArgs e)
    {
      UnhookSettingsChangedEvent();
      // A fresh SettingsData carries default values; m_originalSettings is untouched, so Cancel
      // after Reset still restores the values from when the dialog opened.
      m_settings = new SettingsData();

      // Pages are rebuilt because the old ones still hold the replaced settings object.
      CreatePreferencesPages();

      ReselectSelectedPage();

      // Reset replaces the object instead of raising property changes, so the defaults must be
      // pushed to the application explicitly.
      ApplySettingsFromDialog();
      HookSettingsChangedEvent();
    }

    /// <summary>
    /// Event handler for when the user changes a selection on the tree control.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void SettingsTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
      // Clear the currently shown page
      ContentArea.Content = null;

      // The page is chosen by comparing the selection against the named tree items; a null
      // selection, as during ReselectSelectedPage, matches none and leaves the area empty.
      if (SettingsTree.SelectedItem == GeneralItem)
      {
        ContentArea.Content = m_generalPage;
      }
      else if (SettingsTree.SelectedItem == TabsItem)
      {
        ContentArea.Content = m_tabsPage;
      }
      else if (SettingsTree.SelectedItem == ColorsItem)
      {
        ContentArea.Content = m_colorsPage;
      }
      else if (SettingsTree.SelectedItem == EditorItem)
      {
        ContentArea.Content = m_editorPage;
      }
      else if (SettingsTree.SelectedItem == CompareItem)
      {
        ContentArea.Content = m_comparePage;
      }
      else if (SettingsTree.SelectedItem == SelectionHighlightingItem)
      {
        ContentArea.Content = m_SelectionHighlightPage;
      }
      else if (SettingsTree.SelectedItem == SyntaxColorsItem)
      {
        ContentArea.Content = m_syntaxPage;
      }
      else if (SettingsTree.SelectedItem == FolderDiff)
      {
        ContentArea.Content = m_folderDiffPage;
      }
      else if (SettingsTree.SelectedItem == CustomCommandsItem)
      {
        ContentArea.Content = m_customCommandsPage;
      }

      // Remember the recently viewed page
      for (int i = 0; i < SettingsTree.Items.Count; i++)
      {
        // The stored value is the position among the tree's top-level items in XAML order, the
        // same index the constructor's startPageIndex expects; for example, Folder Diff is 4.
        if (SettingsTree.Items[i] == SettingsTree.SelectedItem)
        {
          SettingsData.LastViewedPreferencesPage = i;
          break;
        }
      }
    }
    #endregion // UI_Events

    private void Window_StateChanged(object sender, EventArgs e)
    {
      // Any maximize, including a double-click on the title bar, is turned back into the normal
      // state.
      if (WindowState == WindowState.Maximized)
      {
        // This window should never maximize, so switch to normal state if that happens.
        WindowState = WindowState.Normal;
      }
    }
  }

}
