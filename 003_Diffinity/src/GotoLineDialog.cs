/*
 * A modal prompt for a line number: the constructor limits valid input to 1 through the editor's
 * line count and prefills the caret's line. Keystroke filtering admits only digits, and the text
 * check enables OK only for an in-range number.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ICSharpCode.AvalonEdit;

namespace Diffinity
{
    public partial class GotoLineDialog : Window
    {
        private readonly int m_maxLineCount;

        public GotoLineDialog(TextEditor editor)
        {
            InitializeComponent();
            DataContext = (Application.Current as App).Win;
            m_maxLineCount = editor.LineCount;
            LabelHeader.Content = "Line number (1 - " + m_maxLineCount.ToString() + "):";
            Input.Text = editor.TextArea.Caret.Line.ToString();
            // Selecting the prefilled number lets the first keystroke replace it.
            Input.SelectAll();
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            Input.Focus();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Input_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            bool valid = false;
            if (int.TryParse(e.Text, out int number))
            {
                valid = number >= 0;
            }
            // Each composition must parse as a non-negative integer, so letters and signs are
            // dropped; pasted text skips this filter, which leaves Input_TextChanged to keep OK
            // disabled.
            e.Handled = !valid;
        }

        private void Input_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            bool valid = false;
            if (int.TryParse(Input.Text, out int number))
            {
                // With 120 lines, 0 and 121 disable OK while 1 and 120 enable it; because OK is
                // the default button, Enter does nothing while it is disabled.
                valid = number > 0 && number <= m_maxLineCount;
            }
            OkButton.IsEnabled = valid;
        }
    }
}
