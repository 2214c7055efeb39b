/*
 * Message dialog whose buttons, icon, optional checkbox and cancel behaviour are set by the caller
 * before it is shown. Callers construct it, add options with AddOption, optionally call
 * SetCheckbox, then show it and read CustomResult, which stays Cancel unless a button sets another
 * value. Each button's Tag holds the result it returns. A non-cancellable dialog refuses to close
 * until CustomResult is something other than Cancel. Icon images are loaded from application
 * resources once and cached for all dialogs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Diffinity
{
    public partial class CustomizablePopupDialog : Window
    {
        /// <summary>
        /// Decides which panel AddOption puts buttons in and which panel the checkbox handlers
        /// scan.
        /// </summary>
        private CustomPopupDialogStacking m_stacking;
        /// <summary>
        /// The single button flagged as default; it gets keyboard focus on load.
        /// </summary>
        private Button m_defaultButton;
        public CustomDialogResult CustomResult { get; private set; }

        /// <summary>
        /// Per-icon cache shared by all instances; this array and s_iconImageNames are both indexed
        /// by the integer value of CustomDialogIcon.
        /// </summary>
        private static ImageSource[] s_iconImages = new ImageSource[5];

        private static string[] s_iconImageNames = new string[] { null, "iconInfo.png", "iconQuestion.png", "iconWarning.png", "iconError.png" };

        private bool m_isCancellable = true;

        /// <summary>
        /// With no owner given, the app's main window becomes the owner, so the dialog centres over
        /// it. The result starts as Cancel, so a close without any button reports Cancel. The icon
        /// is shown at its image's own size, or collapsed when there is none, and the window then
        /// sizes to its content.
        /// </summary>
        public CustomizablePopupDialog(string text, CustomDialogIcon image, bool isCancellable = true, CustomPopupDialogStacking stacking = CustomPopupDialogStacking.BottomRight, Window owner = null, bool wordWrap = true)
        {
            InitializeComponent();
            CustomResult = CustomDialogResult.Cancel;

            if (owner != null)
            {
                Owner = owner;
            }
            else
            {
                Owner = (Application.Current as App).Win;
            }

            DataContext = Owner;
            m_stacking = stacking;
            m_isCancellable = isCancellable;
            MainTextBlock.Text = text;
            if (!wordWrap)
                MainTextBlock.TextWrapping = TextWrapping.NoWrap;

            var imageSource = ImageFromMessageBoxImage(image);
            if (imageSource != null)
            {
                MessageIcon.Source = imageSource;
                MessageIcon.Width = imageSource.Width;
                MessageIcon.Height = imageSource.Height;
                MessageIcon.Visibility = Visibility.Visible;
            }
            else
            {
                MessageIcon.Visibility = Visibility.Collapsed;
            }
            
            SizeToContent = SizeToContent.WidthAndHeight;
        }

        /// <summary>
        /// Setting IsChecked to true here raises the Checked handler, which disables any No button
        /// already added. Buttons added afterwards are not affected until the box is toggled.
        /// </summary>
        public void SetCheckbox(string text, bool initiallyChecked = false)
        {
            DialogCheckbox.Visibility = Visibility.Visible;
            DialogCheckbox.Content = text;
            DialogCheckbox.IsChecked = initiallyChecked;
        }

        /// <summary>
        /// Yes and No, in any case, get an underscore so Alt+Y and Alt+N act as access keys, and
        /// the checkbox handlers find No by the text "_no". A second default throws, but only after
        /// its button has already been added to the panel.
        /// </summary>
        public void AddOption(string name, CustomDialogResult value, bool isDefault = false)
        {
            if (name.Equals("yes", StringComparison.OrdinalIgnoreCase))
            {
                name = "_" + name;
            }
            if (name.Equals("no", StringComparison.OrdinalIgnoreCase))
            {
                name = "_" + name;
            }

            Button newButton = new Button() { MinWidth = 50, Margin = new Thickness(2) };
            newButton.Click += Button_Click;

            newButton.IsDefault = isDefault;
            newButton.Tag = value;
            newButton.Content = new AccessText() { Text = name, Margin = new Thickness(4) };

            if (m_stacking == CustomPopupDialogStacking.BottomRight)
            {
                BottomRightStack.Children.Add(newButton);
            }
            else if (m_stacking == CustomPopupDialogStacking.Center)
            {
                CenterStack.Children.Add(newButton);
            }

            if (isDefault)
            {
                if (m_defaultButton != null)
                {
                    throw new Exception("Multiple defaults not allowed");
                }

                m_defaultButton = newButton;
            }
        }

        /// <summary>
        /// Returns the clicked button's tagged result and closes. Window_Closing then allows the
        /// close unless that result is Cancel on a non-cancellable dialog.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Button pressedButton = sender as Button;
            CustomResult = (CustomDialogResult)pressedButton.Tag;
            Close();
        }

        /// <summary>
        /// Escape cancels only when the dialog is cancellable; Ctrl+C copies the message text to
        /// the clipboard.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Escape)
            {
                if (m_isCancellable)
                {
                    CustomResult = CustomDialogResult.Cancel;
                    Close();
                }
            }
            else if (e.Key == Key.C)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    Clipboard.SetText(MainTextBlock.Text);
                }
            }
        }

        /// <summary>
        /// Focus moves to the default button once the window is loaded, so keyboard input starts
        /// there.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (m_defaultButton != null)
            {
                m_defaultButton.Focus();
                Keyboard.Focus(m_defaultButton);
            }
        }

        /// <summary>
        /// Loads the icon's image from the application's Images resources on first use and caches
        /// it; None gives null.
        /// </summary>
        static private ImageSource ImageFromMessageBoxImage(CustomDialogIcon icon)
        {
            if (icon == CustomDialogIcon.None)
            {
                return null;
            }

            int iconIndex = (int)icon;
            ImageSource returnImage = s_iconImages[iconIndex];
            if (returnImage != null)
            {
                return returnImage;
            }

            returnImage = new BitmapImage(new Uri(@"pack://application:,,,/Images/" + s_iconImageNames[iconIndex], UriKind.Absolute));
            s_iconImages[iconIndex] = returnImage;

            return returnImage;
        }

        /// <summary>
        /// Checking the box disables any No button, and unchecking re-enables it. Every child of
        /// the button panel must be a Button whose content is AccessText, which AddOption ensures.
        /// </summary>
        private void DialogCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            foreach (var child in m_stacking == CustomPopupDialogStacking.BottomRight ? BottomRightStack.Children : CenterStack.Children)
            {
                Button childAsButton = (child as Button);
                if ((childAsButton.Content as AccessText).Text.Equals("_no", StringComparison.OrdinalIgnoreCase))
                {
                    childAsButton.IsEnabled = false;
                }
            }
        }
        private void DialogCheckbox_Unchecked(object sender, RoutedEventArgs e)
        {
            foreach (var child in m_stacking == CustomPopupDialogStacking.BottomRight ? BottomRightStack.Children : CenterStack.Children)
            {
                Button childAsButton = (child as Button);
                if ((childAsButton.Content as AccessText).Text.Equals("_no", StringComparison.OrdinalIgnoreCase))
                {
                    childAsButton.IsEnabled = true;
                }
            }
        }
        
        /// <summary>
        /// Vetoes every close of a non-cancellable dialog while the result is still Cancel,
        /// including the title-bar close button.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if(m_isCancellable == false)
            {
                if(CustomResult == CustomDialogResult.Cancel)
                {
                    e.Cancel = true;
                }
            }
        }
    }
}
