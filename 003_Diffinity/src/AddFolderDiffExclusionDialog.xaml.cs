/*
 * Offers the ways to exclude a folder-diff entry: its pattern under (DIFFROOT), its extension
 * pattern, or its absolute path on either side. Choices given as empty strings are hidden. The
 * caller reads GetSelectedExcludePath and SaveExclusionCheckbox after an accepted dialog.
 */
using System.Windows;
using System.Windows.Controls;

namespace Diffinity
{
    public partial class AddFolderDiffExclusionDialog : Window
    {
        public AddFolderDiffExclusionDialog(string excludePath, string excludeAbsolutePathLeft, string excludeAbsolutePathRight, string extensionPath)
        {
            InitializeComponent();
            Owner = (Application.Current as App).Win;
            SetChoice(RelativePathRadio, excludePath);
            SetChoice(ExtensionRadio, extensionPath);
            SetChoice(AbsoluteLeftRadio, excludeAbsolutePathLeft);
            SetChoice(AbsoluteRightRadio, excludeAbsolutePathRight);
        }

        static void SetChoice(RadioButton radio, string path)
        {
            radio.Content = path;
            if (string.IsNullOrWhiteSpace(path))
                radio.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The path of the checked choice, or "" when none is checked.
        /// </summary>
        public string GetSelectedExcludePath()
        {
            foreach (var radio in new[] { RelativePathRadio, ExtensionRadio, AbsoluteLeftRadio, AbsoluteRightRadio })
            {
                if (radio.IsChecked == true && radio.Visibility == Visibility.Visible)
                    return (string)radio.Content;
            }
            return "";
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
