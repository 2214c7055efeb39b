/*
 * A small colour picker: A, R, G and B sliders, a hex box and swatches of the recent colours.
 * CurrentColor follows every change, so a two-way binding on it updates the bound setting while
 * the user picks; Cancel puts the starting colour back, OK leaves the pick in ResultColor.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Diffinity.Preferences
{
    public partial class DiffinityColorPicker : Window
    {
        public static readonly DependencyProperty CurrentColorProperty = DependencyProperty.Register("CurrentColor", typeof(Color), typeof(DiffinityColorPicker),
            new FrameworkPropertyMetadata(Colors.Black, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((DiffinityColorPicker)d).ShowColor((Color)e.NewValue)));

        public Color CurrentColor
        {
            get { return (Color)GetValue(CurrentColorProperty); }
            set { SetValue(CurrentColorProperty, value); }
        }

        public Color ResultColor { get; private set; }

        readonly Color m_initialColor;
        /// <summary>
        /// Set while the controls are being filled from CurrentColor, so their change handlers
        /// don't write it back.
        /// </summary>
        bool m_updating;

        public DiffinityColorPicker(Color initialColor, bool showAlpha, Window owner, List<Color> recentColors)
        {
            InitializeComponent();
            Owner = owner;
            m_initialColor = initialColor;
            ResultColor = initialColor;
            if (!showAlpha)
            {
                AlphaLabel.Visibility = Visibility.Collapsed;
                AlphaSlider.Visibility = Visibility.Collapsed;
            }
            foreach (Color recent in recentColors)
            {
                var swatch = new Rectangle() { Width = 18, Height = 18, Margin = new Thickness(1), Stroke = Brushes.Black, Fill = new SolidColorBrush(recent) };
                swatch.MouseLeftButtonDown += (s, e) => CurrentColor = recent;
                RecentColorsPanel.Children.Add(swatch);
            }
            CurrentColor = initialColor;
            ShowColor(initialColor);
        }

        void ShowColor(Color color)
        {
            m_updating = true;
            AlphaSlider.Value = color.A;
            RedSlider.Value = color.R;
            GreenSlider.Value = color.G;
            BlueSlider.Value = color.B;
            Preview.Fill = new SolidColorBrush(color);
            string hex = color.ToString();
            if (!HexTextBox.IsKeyboardFocused && HexTextBox.Text != hex)
                HexTextBox.Text = hex;
            m_updating = false;
        }

        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (m_updating || BlueSlider == null)
                return;
            CurrentColor = Color.FromArgb((byte)AlphaSlider.Value, (byte)RedSlider.Value, (byte)GreenSlider.Value, (byte)BlueSlider.Value);
        }

        private void HexTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (m_updating)
                return;
            try
            {
                CurrentColor = MiscUtils.ParseColor(HexTextBox.Text);
            }
            catch
            {
                // Incomplete text while typing; the colour stays until it parses.
            }
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            ResultColor = CurrentColor;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            CurrentColor = m_initialColor;
            DialogResult = false;
        }
    }
}
