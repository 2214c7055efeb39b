/*
 * Dialog for debug settings that snapshots the settings given at construction. When it closes it
 * either keeps the live settings and clears out the old save location, or restores the snapshot
 * through the main window. OK marks the close as accepted; Cancel, Escape or the close button
 * restore the copy.
 */
using System;
using System.Windows;

namespace Diffinity
{
    /// <summary>
    /// Interaction logic for DebugSettingsDialog.xaml
    /// </summary>
    public partial class DebugSettingsDialog : Window
    {
        /// <summary>
        /// Copy taken before any edits, used to detect a change of save location and to restore the
        /// settings on cancel.
        /// </summary>
        private readonly SettingsData m_originalSettings;
        private bool m_okClicked;

        public DebugSettingsDialog(SettingsData settings)
        {
            InitializeComponent();

            m_originalSettings = new SettingsData();
            m_originalSettings.CopyFrom(settings);

            // Every setting, grouped by its Category attribute, edited in place and applied at once.
            m_settings = settings;
            m_grid = new System.Windows.Forms.PropertyGrid { SelectedObject = settings, Width = 500, Height = 600 };
            m_grid.PropertyValueChanged += (s, e) => (Application.Current as App).Win.ApplySettingsData(m_settings);
            MainGrid.Children.Add(new System.Windows.Forms.Integration.WindowsFormsHost { Child = m_grid });
        }

        private readonly SettingsData m_settings;
        private readonly System.Windows.Forms.PropertyGrid m_grid;

        /// <summary>
        /// If accepted and the location changed from application data to the program folder, it
        /// falls back to application data when the program-folder settings file can't be written,
        /// and otherwise removes the application-data settings. A change from the program folder to
        /// application data removes the program-folder file. An unchanged location needs no
        /// clean-up.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            App app = Application.Current as App;
            if (m_okClicked)
            {
                if (m_originalSettings.Location == SaveLocation.AppData)
                {
                    if (app.Settings.Location == SaveLocation.Exe)
                    {
                        if (!SettingsData.CanWriteToFile(SettingsData.GetSettingsFilePath(SaveLocation.Exe)))
                        {
                            app.Settings.Location = SaveLocation.AppData;
                        }
                        else
                        {
                            SettingsData.RemoveSettingsFile(SaveLocation.AppData);
                        }
                    }
                }
                else if (m_originalSettings.Location == SaveLocation.Exe)
                {
                    if (app.Settings.Location == SaveLocation.AppData)
                    {
                        SettingsData.RemoveSettingsFile(SaveLocation.Exe);
                    }
                }
            }
            else
            {
                app.Win.ApplySettingsData(m_originalSettings);
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            m_okClicked = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            m_settings.CopyFrom(new SettingsData());
            m_grid.Refresh();
            (Application.Current as App).Win.ApplySettingsData(m_settings);
        }
    }
}
