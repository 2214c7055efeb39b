/*
 * Collects a name, a command and its arguments for an external command, and lets the user insert
 * placeholder tokens such as {%lf} at the caret of the focused text box. The insert links cannot
 * take focus, so the box the user was typing in keeps focus and decides where a token goes. OK
 * first scans the command and arguments for placeholders not wrapped in double quotes. If any are
 * found it asks whether to continue, and closes with DialogResult true only when nothing was found
 * or the user accepts. Cancel closes with false.
 */
using Microsoft.Win32;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Diffinity.Preferences;

/// <summary>
/// Interaction logic for CustomCommandDialog.xaml
/// </summary>
public partial class CustomCommandDialog : Window
{
    public CustomCommandDialog()
    {
        InitializeComponent();
        NameTextBox.Focus();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (!VerifyStrings())
            return;

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
    private void VerifyTextIsValid(object sender, TextCompositionEventArgs e)
    {
        // Wired to PreviewTextInput of the name and command boxes, this swallows any typed input
        // containing '|'.
        bool isValidText = !e.Text.Contains("|");
        e.Handled = !isValidText;
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dlg = FilePathTextBox.CreateOpenDialog(s_lastUsedPath);

        bool? result = dlg.ShowDialog();
        if (result == true)
        {
            s_lastUsedPath = dlg.FileName;
            // The chosen file replaces the whole command text rather than going in at the caret.
            CommandTextBox.Text = dlg.FileName;
        }
    }

    private void TextBlockC_MouseDown(object sender, RoutedEventArgs e)
    {
        InsertArgument("{%c}");
    }
    private void TextBlockL_MouseDown(object sender, RoutedEventArgs e)
    {
        InsertArgument("{%l}");
    }
    private void TextBlockR_MouseDown(object sender, RoutedEventArgs e)
    {
        InsertArgument("{%r}");
    }
    private void TextBlockS_MouseDown(object sender, RoutedEventArgs e)
    {
        InsertArgument("{%s}");
    }
    private void TextBlockLF_MouseDown(object sender, RoutedEventArgs e)
    {
        InsertArgument("{%lf}");
    }
    private void TextBlockRF_MouseDown(object sender, RoutedEventArgs e)
    {
        InsertArgument("{%rf}");
    }
    private void TextBlockCF_MouseDown(object sender, RoutedEventArgs e)
    {
        InsertArgument("{%cf}");
    }
    private void TextBlockLP_MouseDown(object sender, RoutedEventArgs e)
    {
        InsertArgument("{%lp}");
    }
    private void TextBlockRP_MouseDown(object sender, RoutedEventArgs e)
    {
        InsertArgument("{%rp}");
    }
    private void TextBlockCP_MouseDown(object sender, RoutedEventArgs e)
    {
        InsertArgument("{%cp}");
    }
    private void InsertArgument(string arg)
    {
        // A token goes to the name or command box only if that box has focus; otherwise the
        // arguments box always receives it, even when no text box is focused.
        if (!InsertArgumentIfFocused(NameTextBox, arg, true) &&
            !InsertArgumentIfFocused(CommandTextBox, arg, true))
        {
            InsertArgumentIfFocused(ArgumentsTextBox, arg, false);
        }
    }

    private bool InsertArgumentIfFocused(TextBox textBox, string arg, bool checkFocus)
    {
        if (!checkFocus || textBox.IsFocused)
        {
            // Assigning Text moves the caret, so the old start is kept to place the caret after
            // the token: with the caret at 3 in "abcdef", inserting {%l} gives "abc{%l}def" with
            // the caret at 7. Selected text is left in place, not replaced.
            var selectionStart = textBox.SelectionStart;
            textBox.Text = textBox.Text.Insert(textBox.SelectionStart, arg);
            textBox.SelectionStart = selectionStart + arg.Length;

            return true;
        }

        return false;
    }

    private void ExamplesButton_Click(object sender, RoutedEventArgs e)
    {
        ExamplesButton.Visibility = System.Windows.Visibility.Collapsed;
        ExamplesStackPanel.Visibility = System.Windows.Visibility.Visible;
        // Min and max match Height, so the taller window that shows the examples stays fixed
        // vertically.
        Height = 430;
        MinHeight = 430;
        MaxHeight = 430;
    }

    private bool VerifyStrings()
    {
        if (!VerifyString(CommandTextBox.Text) ||
            !VerifyString(ArgumentsTextBox.Text))
        {
            var result = MiscUtils.ShowMessageBox(
                    "Command or argument contains file paths that are not surrounded by quotation marks (\"), if the file path contains spaces the command will probably not work as expected. Click the Show examples link to see examples. \n\nContinue anyway?",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, this);
            // Only an explicit No blocks OK; Yes keeps going with the unquoted placeholders.
            if (result == MessageBoxResult.No)
            {
                return false;
            }
        }
        return true;
    }

    private bool VerifyString(string str)
    {
        // This could obviously be done more efficiently, but it's only done for this 
        // dialog and only once when the OK button is clicked, so it's more than good enough.
        try
        {
            int startIndex = 0;
            while (true)
            {
                // Each {% is checked, then the search resumes two characters later. {%s} needs no
                // quotes. Any other token must have '"' just before it, and '"' right after its
                // '}' when that brace sits at idx+3 or idx+4. For "{%lf}" found at 1, char 0 is a
                // quote, char 5 is '}' and char 6 is a quote, so it passes; a bare {%l} at index 0
                // fails at once. A string with no token passes, and a {% at the very end ends the
                // scan.
                var idx = str.IndexOf("{%", startIndex);
                if (idx == -1 || idx + 2 >= str.Length) 
                {
                    break;
                }

                if (str[idx + 2] == 's')
                {
                    startIndex = idx + 2;
                    continue;
                }

                if (idx - 1 < 0 || str[idx - 1] != '"')
                {
                    return false;
                }

                if (idx + 3 < str.Length && str[idx + 3] == '}')
                {
                    if (idx + 4 >= str.Length || str[idx + 4] != '"')
                    {
                        return false;
                    }
                }

                if (idx + 4 < str.Length && str[idx + 4] == '}')
                {
                    if (idx + 5 >= str.Length || str[idx + 5] != '"')
                    {
                        return false;
                    }
                }

                startIndex = idx + 2;
            }
        }
        catch { } // something went wrong, probably because the string is written exceptionally poorly

        return true;
    }

    /// <summary>
    /// Static, so every instance of the dialog starts browsing from the last file chosen in any of
    /// them; it begins at MiscUtils.AppPath.
    /// </summary>
    static string s_lastUsedPath = MiscUtils.AppPath;
}
