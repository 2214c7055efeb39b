/*
 * Tab settings page bound to SettingsData. The header style combo box lists four descriptions, and
 * its index is cast straight to SettingsData.HeaderStyle in both directions. The maximum tab
 * header width is typed as digits and stored only when positive. The tabs checkbox is bound to
 * UseTabs and also shows a restart notice.
 */
using DiffCore;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Diffinity.Preferences {
  /// <summary>
  /// Interaction logic for PreferencesTabs.xaml
  /// </summary>
  public partial class PreferencesTabs : UserControl {
    private readonly SettingsData m_settings;

    public PreferencesTabs(SettingsData settings) {
      InitializeComponent();
      m_settings = settings;
      this.DataContext = m_settings;

      HeaderStyleComboBox.Items.Add("Left - Right");
      HeaderStyleComboBox.Items.Add("Left <newline> Right");
      HeaderStyleComboBox.Items.Add("Only show Left (or Right if Left is missing)");
      HeaderStyleComboBox.Items.Add("Only show Right (or Left if Right is missing)");
      // The order of the items must match the numbering of HeaderStyle. Setting the index raises
      // the handler, which writes the same value back.
      HeaderStyleComboBox.SelectedIndex = (int)m_settings.TabHeaderStyle;
    }

    private void UseTabs_Click(object sender, RoutedEventArgs e) {
      this.RestartLabel.Visibility = Visibility.Visible;
    }

    private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e) {
      uint number;
      // uint.TryParse rejects "-", so only digits can be typed into the width box.
      e.Handled = !uint.TryParse(e.Text, out number);
    }

    private void MaxTabWidth_TextChanged(object sender, TextChangedEventArgs e) {
      int number;
      // A width must be a positive integer: "0", or a box cleared to empty, keeps the previous
      // width.
      if (int.TryParse(this.MaxTabWidth.Text, out number) && number > 0) {
        m_settings.MaxTabHeaderWidth = number;
      }
    }

    private void HeaderStyleComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
      m_settings.TabHeaderStyle = (SettingsData.HeaderStyle)(this.HeaderStyleComboBox.SelectedIndex);
    }
  }
}
