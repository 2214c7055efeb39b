/*
 * Edits syntax colouring: a default highlighter, plus custom extension bindings that SettingsData
 * stores as "extension|name" strings. On load it reads every extension and highlighter name
 * registered in AvalonEdit's HighlightingManager, fills both combo boxes and builds the grid rows.
 * The grid shows CustomExtensionBindings, which is rebuilt from the settings strings after every
 * add or remove rather than edited in place. The extension text box shows a grey italic
 * placeholder while it is empty and unfocused, and the Add button stays disabled until there is a
 * real extension and a chosen highlighter.
 */
using DiffCore;
using ICSharpCode.AvalonEdit.Highlighting;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Diffinity.Preferences {
  /// <summary>
  /// Interaction logic for PreferencesSyntaxColors.xaml
  /// </summary>
  public partial class PreferencesSyntaxColors : UserControl {
    private readonly SettingsData m_settings;

    /// <summary>
    /// The first entry of the default combo box; choosing it stores an empty string as the default
    /// highlighter.
    /// </summary>
    private static string s_noDefaultHighlighterString = "(None)";
    /// <summary>
    /// Placeholder shown in the extension box; UpdateAddButtonEnabledStatus treats it as no input.
    /// </summary>
    private static string s_noExtensionText = "(extension)";

    /// <summary>
    /// Rows shown in the grid; it is cleared and refilled from the settings by
    /// UpdateCustomExtensionBindingsFromSettings.
    /// </summary>
    private ObservableCollection<CustomExtensionBinding> CustomExtensionBindings { get; set; } = new ObservableCollection<CustomExtensionBinding>();
    private readonly SolidColorBrush m_grayBrush = new SolidColorBrush(Colors.Gray);
    private readonly SolidColorBrush m_blackBrush = new SolidColorBrush(Colors.Black);

    public PreferencesSyntaxColors(SettingsData settings) {
      InitializeComponent();
      m_settings = settings;
      this.DataContext = m_settings;
      this.Enabled.IsChecked = m_settings.UseSyntaxColors;

      // The grid gets this control as its context and the collection as its rows, instead of the
      // settings object the rest of the page uses.
      this.ExtensionDataGrid.DataContext = this;
      this.ExtensionDataGrid.ItemsSource = CustomExtensionBindings;
      // Setting the text raises TextChanged while the box is unfocused, so UpdateExtensionTextbox
      // paints it grey and italic and Add stays disabled.
      ExtensionTextBox.Text = s_noExtensionText;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e) {
      StringBuilder allExtensions = new StringBuilder(1024);
      SortedSet<string> sortedNames = new SortedSet<string>();
      // Several extensions can map to one definition, so the set removes duplicate names and sorts
      // them for the combo boxes.
      foreach (KeyValuePair<string, IHighlightingDefinition> kvp in HighlightingManager.Instance.highlightingsByExtension) {
        // Every key is followed by ", ", so the displayed list ends with a trailing separator.
        allExtensions.Append(kvp.Key + ", ");
        sortedNames.Add(kvp.Value.Name);
      }
      SyntaxList.Text = allExtensions.ToString();

      // Both lists are cleared first because Loaded can fire again when the page is shown again.
      DefaultSyntaxHighlighterComboBox.Items.Clear();
      SyntaxHighlighterComboBox.Items.Clear();

      // "(None)" sits at index 0, so right after a name is added its index is Count - 1.
      DefaultSyntaxHighlighterComboBox.Items.Add(s_noDefaultHighlighterString);
      foreach (string highlightingName in sortedNames) {
        this.DefaultSyntaxHighlighterComboBox.Items.Add(highlightingName);
        this.SyntaxHighlighterComboBox.Items.Add(highlightingName);
        // For example, a saved default of "XML" selects that entry; a blank or unknown saved name
        // matches nothing and falls back to index 0 below.
        if (highlightingName == m_settings.DefaultSyntaxHighlighter) {
          this.DefaultSyntaxHighlighterComboBox.SelectedIndex = DefaultSyntaxHighlighterComboBox.Items.Count - 1;
        }

      }
      if (DefaultSyntaxHighlighterComboBox.SelectedIndex == -1) {
        // Setting the index raises the selection handler, so an unmatched saved name is written
        // back as an empty string.
        this.DefaultSyntaxHighlighterComboBox.SelectedIndex = 0;
      }

      SyntaxHighlighterComboBox.SelectedIndex = 0;

      UpdateCustomExtensionBindingsFromSettings();
    }

    private void UpdateCustomExtensionBindingsFromSettings() {
      // Rebuilding the rows and moving focus can scroll the dialog, so the owning dialog's scroll
      // offset is saved and restored. When no PreferencesDialog owns this control, both steps are
      // skipped.
      PreferencesDialog parentPreferencesDialog = MiscUtils.GetUIElementOwnerOfType<PreferencesDialog>(this);

      double oldScrollPosition = 0.0;
      if (parentPreferencesDialog != null) {
        oldScrollPosition = parentPreferencesDialog.ContentScroller.VerticalOffset;
      }

      CustomExtensionBindings.Clear();

      // Only non-blank entries that split into exactly two parts become rows: ".foo|XML" gives
      // Extension ".foo" and SyntaxHighlighter "XML", while "a|b|c" or "abc" are skipped.
      foreach (string str in m_settings.CustomSyntaxHighlightingBindings) {
        if (!string.IsNullOrWhiteSpace(str)) {
          string[] splitString = str.Split('|');
          if (splitString.Length == 2) {
            CustomExtensionBindings.Add(new CustomExtensionBinding() { Extension = splitString[0], SyntaxHighlighter = splitString[1] });
          }
        }
      }

      if (parentPreferencesDialog != null) {
        this.ExtensionDataGrid.Focus(); // to stop textboxing from grabbing the focus
        parentPreferencesDialog.ContentScroller.ScrollToVerticalOffset(oldScrollPosition);
      }
    }

    private void OpenExtensionFolder_Click(object sender, RoutedEventArgs e) {
      try {
        // The folder is SyntaxHighlighting under the application path; any failure to open it is
        // ignored.
        string syntaxHighlightingFolder = System.IO.Path.GetFullPath(MiscUtils.AppPath + "\\SyntaxHighlighting\\");
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("Explorer.exe", syntaxHighlightingFolder));
      }
      catch { }
    }

    private void DefaultSyntaxHighlighterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      string selectedItem = this.DefaultSyntaxHighlighterComboBox.SelectedItem as string;
      // Clearing the list on a repeated Loaded leaves no selection; the saved default is kept.
      if (selectedItem == null) {
        return;
      }
      // Maps the "(None)" entry back to an empty string before it is stored.
      if (selectedItem == s_noDefaultHighlighterString) {
        selectedItem = "";
      }
      m_settings.DefaultSyntaxHighlighter = selectedItem;
    }

    private void AddButton_Click(object sender, RoutedEventArgs e) {
      string selectedHighlightingName = this.SyntaxHighlighterComboBox.SelectedItem as string;
      string extension = this.ExtensionTextBox.Text;

      // Blank input returns silently; the placeholder is caught earlier because it keeps the Add
      // button disabled.
      if (string.IsNullOrWhiteSpace(selectedHighlightingName) || string.IsNullOrWhiteSpace(extension)) {
        return;
      }
      // For example, " cs " becomes "cs" and then ".cs", and the stored string is ".cs|" followed
      // by the chosen name.
      extension = extension.Trim();
      // Ensure extension starts with a period
      if (extension[0] != '.') {
        extension = "." + extension;
      }
      m_settings.CustomSyntaxHighlightingBindings.Add(extension + "|" + selectedHighlightingName);
      // The list is changed in place, so the change notification has to be raised by hand.
      m_settings.TriggerPropertyChangedForCustomSyntaxHighlightingBindings();
      UpdateCustomExtensionBindingsFromSettings();
      // Once focus has moved to the button, clearing the box brings the placeholder back through
      // TextChanged, which also disables Add again.
      ExtensionTextBox.Text = "";
    }

    private void RemoveButton_Click(object sender, RoutedEventArgs e) {
      int selectedIndex = this.ExtensionDataGrid.SelectedIndex;
      // Blank or malformed entries make no row, so each one up to the selected row moves the
      // index into CustomSyntaxHighlightingBindings one further; the bounds check keeps RemoveAt
      // from throwing when nothing is selected (-1).
      for (int i = 0; i <= selectedIndex && i < m_settings.CustomSyntaxHighlightingBindings.Count; i++) {
        string str = m_settings.CustomSyntaxHighlightingBindings[i];
        if (string.IsNullOrWhiteSpace(str) || str.Split('|').Length != 2) {
          selectedIndex++;
        }
      }
      if (selectedIndex >= 0 && selectedIndex < m_settings.CustomSyntaxHighlightingBindings.Count) {
        m_settings.CustomSyntaxHighlightingBindings.RemoveAt(selectedIndex);
        m_settings.TriggerPropertyChangedForCustomSyntaxHighlightingBindings();
        UpdateCustomExtensionBindingsFromSettings();
      }
    }

    private void ExtensionDataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e) {
      CustomExtensionBinding selectedBinding = this.GetSelectedCustomExtensionBinding();
      // Remove is enabled only when the first selected cell's row is a CustomExtensionBinding with
      // a non-blank extension; any other row gives null and disables it.
      this.RemoveButton.IsEnabled = selectedBinding != null ? !String.IsNullOrWhiteSpace(selectedBinding.Extension) : false;
    }
    private CustomExtensionBinding GetSelectedCustomExtensionBinding() {
      if (this.ExtensionDataGrid.SelectedCells != null && ExtensionDataGrid.SelectedCells.Count > 0) {
        return ExtensionDataGrid.SelectedCells[0].Item as CustomExtensionBinding;
      }
      else {
        return null;
      }
    }

    private void ExtensionTextBox_TextChanged(object sender, TextChangedEventArgs e) {
      // The placeholder is handled first so the button check sees the final text. Changing the
      // text here raises TextChanged again, but the second pass finds nothing to change.
      UpdateExtensionTextbox();
      UpdateAddButtonEnabledStatus();
    }

    private void SyntaxHighlighterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      UpdateAddButtonEnabledStatus();
    }

    private void UpdateAddButtonEnabledStatus () {
      // Add needs a selected highlighter name and non-blank extension text that is not the
      // placeholder.
      this.AddButton.IsEnabled =
        !string.IsNullOrWhiteSpace(this.SyntaxHighlighterComboBox.SelectedItem as string) &&
        !string.IsNullOrWhiteSpace(this.ExtensionTextBox.Text) &&
        this.ExtensionTextBox.Text != s_noExtensionText;
    }

    private void ExtensionTextBox_GotFocus(object sender, RoutedEventArgs e) {
      UpdateExtensionTextbox();
    }

    private void ExtensionTextBox_LostFocus(object sender, RoutedEventArgs e) {
      UpdateExtensionTextbox();
    }

    private void UpdateExtensionTextbox () {
      // A focused box drops the placeholder so typing starts empty, and an unfocused empty box
      // shows it again. For example, tabbing into "(extension)" clears it, and leaving it blank
      // restores it.
      if (ExtensionTextBox.IsFocused && ExtensionTextBox.Text == s_noExtensionText) {
        ExtensionTextBox.Text = "";
      } else if (!ExtensionTextBox.IsFocused && ExtensionTextBox.Text == "") {
        ExtensionTextBox.Text = s_noExtensionText;
      }

      // The look follows the text alone, so the placeholder is always grey italic and real input
      // is always black upright.
      if (ExtensionTextBox.Text == s_noExtensionText) {
        ExtensionTextBox.FontStyle = FontStyles.Italic;
        ExtensionTextBox.Foreground = m_grayBrush;
      } else {
        ExtensionTextBox.FontStyle = FontStyles.Normal;
        ExtensionTextBox.Foreground = m_blackBrush;
      }
    }
  }

  /// <summary>
  /// A grid row type with plain properties and no change notification, so rows are rebuilt instead
  /// of being updated.
  /// </summary>
  class CustomExtensionBinding {
    public string Extension { get; set; }
    public string SyntaxHighlighter { get; set; }
  }
}
