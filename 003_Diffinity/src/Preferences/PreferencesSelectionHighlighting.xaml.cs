/*
 * Maps a two-entry combo box to the boolean SelectionHighlightingOnSelectionChanged setting: index
 * 0 ("Double click") means false, index 1 ("Text selection") means true.
 */
using DiffCore;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Diffinity.Preferences {
  /// <summary>
  /// Interaction logic for PreferencesSelectionHighlighting.xaml
  /// </summary>
  public partial class PreferencesSelectionHighlighting : UserControl {
    private readonly SettingsData m_settings;
    public PreferencesSelectionHighlighting(SettingsData settings) {
      InitializeComponent();
      m_settings = settings;
      this.DataContext = m_settings;

      selectionHighlightModeComboBox.Items.Add("Double click");
      selectionHighlightModeComboBox.Items.Add("Text selection");

      // The handler is already wired by InitializeComponent, so setting the index here raises
      // SelectionChanged, which writes the same value back.
      if (m_settings.SelectionHighlightingOnSelectionChanged) {
        selectionHighlightModeComboBox.SelectedIndex = 1;
      } else {
        selectionHighlightModeComboBox.SelectedIndex = 0;
      }
    }

    private void selectionHighlightModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      m_settings.SelectionHighlightingOnSelectionChanged = selectionHighlightModeComboBox.SelectedIndex == 1;
    }
  }
}
