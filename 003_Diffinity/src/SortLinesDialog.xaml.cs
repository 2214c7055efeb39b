/*
 * Shows the options for sorting and filtering lines. They are filled from the current values when
 * the dialog opens and written back only when OK is pressed. The six checkbox options live on the
 * App's Settings object, while the two filter strings are static members of SettingsData. Cancel
 * closes the dialog with DialogResult false and leaves every value as it was.
 */
using DiffCore;
using System.Windows;
using System.Windows.Controls;

namespace Diffinity
{
    public partial class SortLinesDialog : Window
    {
        internal SortLinesDialog()
        {
            InitializeComponent();
            this.DataContext = ((App)App.Current).Win;

            var settings                             = ((App)App.Current).Settings;
            SortAlphabetically.IsChecked             = settings.SortLinesAlphabetically;
            IgnoreCasing.IsChecked                   = settings.SortLinesIgnoreCharacterCasing;
            IgnoreWhitespace.IsChecked               = settings.SortLinesIgnoreWhitespace;
            ReverseSorting.IsChecked                 = settings.SortLinesReverseSorting;
            RemoveEmptyLines.IsChecked               = settings.SortLinesRemoveEmptyLines;
            RemoveDuplicateLines.IsChecked           = settings.SortLinesRemoveDuplicateLines;
            // The filter strings are static SettingsData members, so they are shared rather than
            // stored on this Settings instance.
            RemoveLinesContainingStringTextBox.Text  = SettingsData.SortDlgFilterLinesContainingString;
            RemoveLinesNotContainingStringTextBox.Text = SettingsData.SortDlgFilterLinesNotContainingString;
        }

        /// <summary>
        /// Copies every control back into the settings; callers read DialogResult to tell OK from
        /// Cancel.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            var settings                             = ((App)App.Current).Settings;
            // The XAML does not make these CheckBoxes three-state, so IsChecked is expected to
            // hold a value.
            settings.SortLinesAlphabetically         = SortAlphabetically.IsChecked.Value;
            settings.SortLinesIgnoreCharacterCasing  = IgnoreCasing.IsChecked.Value;
            settings.SortLinesIgnoreWhitespace       = IgnoreWhitespace.IsChecked.Value;
            settings.SortLinesReverseSorting         = ReverseSorting.IsChecked.Value;
            settings.SortLinesRemoveEmptyLines       = RemoveEmptyLines.IsChecked.Value;
            settings.SortLinesRemoveDuplicateLines   = RemoveDuplicateLines.IsChecked.Value;
            SettingsData.SortDlgFilterLinesContainingString    = RemoveLinesContainingStringTextBox.Text;
            SettingsData.SortDlgFilterLinesNotContainingString = RemoveLinesNotContainingStringTextBox.Text;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
