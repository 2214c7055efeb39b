/*
 * Shows the comparison options bound to the shared settings object and fills the in-line diff mode
 * list from its enum.
 */
using DiffCore;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Diffinity.Preferences
{
    /// <summary>
    /// Interaction logic for PreferencesCompare.xaml
    /// </summary>
    public partial class PreferencesCompare : UserControl
    {
        readonly SettingsData m_settings;

        public PreferencesCompare(SettingsData settings)
        {
            InitializeComponent();

            m_settings = settings;
            DataContext = m_settings;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Every InLineDiffMode value is offered; the XAML binds the selection to the settings.
            StringDiffModeComboBox.ItemsSource = Enum.GetValues(typeof(InLineDiffMode)).Cast<InLineDiffMode>();
        }
    }
}
