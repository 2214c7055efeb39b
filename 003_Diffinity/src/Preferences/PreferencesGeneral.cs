/*
 * General settings page that edits the shared SettingsData through bindings plus a few input
 * handlers. The Explorer context-menu and Send To checkboxes are not bound; they are reloaded from
 * the system at construction and after every click, so they always show what exists rather than
 * what was asked for. A context-menu change runs this same executable elevated with a command word
 * and waits for it to finish. A Send To change creates or deletes the shortcut file directly.
 */
using DiffCore;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Diffinity.Preferences {
  /// <summary>
  /// Interaction logic for PreferencesGeneral.xaml
  /// </summary>
  public partial class PreferencesGeneral : UserControl {
    private readonly SettingsData m_settings;

    public PreferencesGeneral(SettingsData settings) {
      InitializeComponent();
      m_settings = settings;
      this.DataContext = m_settings;
      // SettingsWithExe is set once here from Location and has no handler in this class.
      this.SettingsWithExe.IsChecked = m_settings.Location == SaveLocation.Exe;
      UpdateShellCheckboxesFromRegistry();
    }

    private void UpdateShellCheckboxesFromRegistry() {
      this.ShellIntegrateCheckbox.IsChecked = MiscUtils.CheckWindowsExplorerContextMenuItemsExist();

      bool linkExists = false;
      try {
        // Any exception while checking the shortcut path leaves the box unchecked.
        linkExists = File.Exists(MiscUtils.DiffinitySendToShortcutPath);
      }
      catch { }
      this.ShellSendToCheckbox.IsChecked = linkExists;
    }

    private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e) {
      int number;
      // Each typed chunk must parse as an integer on its own, so non-digit keystrokes are dropped
      // before they reach the box.
      e.Handled = !int.TryParse(e.Text, out number);
    }

    private void SplitterTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e) {
      float number;
      // Each typed chunk must parse as a float on its own or be the decimal separator; a value in
      // the box is checked separately when the text changes.
      e.Handled = !float.TryParse(e.Text, out number) && e.Text != System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
    }

    private void SplitterTextBox_TextChanged(object sender, TextChangedEventArgs e) {
      float number;
      // Only widths from 1 up to but not including 1000 are stored: "2.5" is saved, while "0.5" or
      // "1000" leave the previous width in place.
      if (float.TryParse(this.SplitterTextBox.Text, out number) && number >= 1.0f && number < 1000.0f) {
        m_settings.SplitterWidth = number;
      }
    }

    private void ShellIntegrateCheckbox_Click(object sender, RoutedEventArgs e) {
      ProcessStartInfo startInfo = new ProcessStartInfo();
      startInfo.FileName = MiscUtils.AppPathWithExe;
      // Two empty quoted arguments come before the command word, which is chosen from the state
      // the click has just produced.
      startInfo.Arguments = "\"\" \"\" " + (this.ShellIntegrateCheckbox.IsChecked == true ? "addcontextmenu" : "removecontextmenu");
      // "runas" with UseShellExecute asks Windows for elevation; waiting for exit makes the
      // refresh below see the finished change.
      startInfo.Verb = "runas";
      startInfo.UseShellExecute = true;
      using (Process proc = new Process()) {
        proc.StartInfo = startInfo;
        try {
          proc.Start();
          proc.WaitForExit();
        }
        // Cancelling the elevation prompt makes Start throw; nothing was changed then.
        catch (System.ComponentModel.Win32Exception) { }
      }

      UpdateShellCheckboxesFromRegistry();
    }

    private void ShellSendToCheckbox_Click(object sender, RoutedEventArgs e) {
      try {
        if (this.ShellSendToCheckbox.IsChecked == true) {
          MiscUtils.CreateShortcut(MiscUtils.DiffinitySendToShortcutPath, MiscUtils.AppPathWithExe);
        } else {
          File.Delete(MiscUtils.DiffinitySendToShortcutPath);
        }
      }
      catch { }

      UpdateShellCheckboxesFromRegistry();
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e) {
      this.FileChangedOnDiskComboBox.ItemsSource = (Enum.GetValues(typeof(SettingsData.FileChangedOnDiskBehaviour)))
        .Cast<SettingsData.FileChangedOnDiskBehaviour>();
    }
  }
}
