/*
 * Folder comparison settings page that edits the shared SettingsData through bindings; the combo
 * box is filled on load with every FolderDiffMethod value.
 */
using DiffCore;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Diffinity.Preferences {
  /// <summary>
  /// Interaction logic for PreferencesFolderDiff.xaml
  /// </summary>
  public partial class PreferencesFolderDiff : UserControl {
    private readonly SettingsData m_settings;

    private void UserControl_Loaded(object sender, RoutedEventArgs e) {
      FolderDiffMethodComboBox.ItemsSource = (Enum.GetValues(typeof(FolderDiffMethod)))
        .Cast<FolderDiffMethod>();
    }

    public PreferencesFolderDiff(SettingsData settings) {
      m_settings = settings;
      // DataContext is set before InitializeComponent, so the XAML bindings resolve against the
      // settings as soon as they are created.
      this.DataContext = m_settings;
      InitializeComponent();
    }
  }
}
