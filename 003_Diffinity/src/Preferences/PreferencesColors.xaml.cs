/*
 * Lets the user set every display color on the settings object, either one at a time through a
 * color picker bound to the clicked swatch's property, or all at once from a preset text resource
 * embedded in the entry assembly. Presets found on load fill the combo box. Choosing one resets
 * the colors, parses the resource line by line into the settings, and has the parent dialog apply
 * them once. A suppress flag, set until loading ends and again while a preset is applied, keeps
 * the checkbox handler from overwriting window colors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Diffinity.Preferences;

/// <summary>
/// Interaction logic for PreferencesColors.xaml
/// </summary>
public partial class PreferencesColors : UserControl
{
    readonly SettingsData m_settings;
    readonly PreferencesDialog m_parentDialog;

    readonly SolidColorBrush m_blackBrush = new SolidColorBrush(Colors.Black);
    readonly SolidColorBrush m_grayBrush = new SolidColorBrush(Colors.Gray);

    /// <summary>
    /// Starts true so Checked or Unchecked raised while bindings initialise, before Loaded
    /// finishes, cannot reset the window colors.
    /// </summary>
    bool m_suppressEvents = true;

    /// <summary>
    /// ToString returns the header, so the combo box shows the trimmed name while Filename keeps
    /// the full resource name for loading.
    /// </summary>
    record PresetItem(string Header, string Filename)
    {
        public override string ToString()
        {
            return Header;
        }
    }

    public PreferencesColors(SettingsData settings, PreferencesDialog parentDlg)
    {
        InitializeComponent();

        m_parentDialog = parentDlg;
        m_settings = settings;
        DataContext = m_settings;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        var presets = new List<PresetItem>();
        var prefix = "diffinity.preferences.colorpresets.";
        foreach (var resourceName in Assembly.GetEntryAssembly().GetManifestResourceNames())
        {
            if (resourceName.ToLowerInvariant().StartsWith(prefix))
            {
                // Names are compared lowercased, so any casing of the prefix matches. The header
                // drops the prefix and the last four characters.
                presets.Add(new(resourceName[prefix.Length..^4], resourceName)); // Trim file extension and prefix
            }
        }

        ColorPresetComboBox.ItemsSource = presets.ToArray();

        UpdateColorForWindowColorOverride();
        m_suppressEvents = false;
    }

    private void CheckBox_CheckedChanged(object sender, RoutedEventArgs e)
    {
        // The swatch styling is refreshed even while events are suppressed, so it follows a
        // preset's override value as well as user clicks.
        UpdateColorForWindowColorOverride();

        if (m_suppressEvents)
            return;

        // Turning the override off puts the window background, splitter and window text back to
        // the system control colors; turning it on changes no color.
        if (!m_settings.OverrideDefaultWindowColor)
        {
            m_settings.WindowBackgroundColor = SystemColors.ControlColor;
            m_settings.SplitterColor = SystemColors.ControlColor;
            m_settings.WindowTextColor = SystemColors.ControlTextColor;
        }
    }

    void UpdateColorForWindowColorOverride()
    {
        if (m_settings.OverrideDefaultWindowColor)
        {
            WinBgRectangle.Stroke = m_blackBrush;
            WinBgText.Foreground = m_blackBrush;
            WinTextRectangle.Stroke = m_blackBrush;
            WinText.Foreground = m_blackBrush;
        }
        else
        {
            WinBgRectangle.Stroke = m_grayBrush;
            WinBgText.Foreground = m_grayBrush;
            WinTextRectangle.Stroke = m_grayBrush;
            WinText.Foreground = m_grayBrush;
        }
    }

    private void ThumbColorSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The slider runs from 0 to 1 and snaps to steps of 0.05, so two decimals show its value
        // exactly, for example 0.35.
        ThumbColorText.Text = $"Thumb color intensity ({ThumbColorSlider.Value:0.00}): ";
    }

    private void ColorPresetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (m_suppressEvents)
            return;

        if (ColorPresetComboBox.SelectedValue is not PresetItem presetItem)
            return;

        // The parent's settings-changed hook stays detached while the preset sets many properties
        // one by one. It is reattached before ApplySettingsFromDialog runs once with the finished
        // preset. Meanwhile the suppress flag stops the checkbox handler from replacing the
        // preset's window colors with system colors.
        m_suppressEvents = true;
        m_parentDialog.UnhookSettingsChangedEvent();
        SetColorPreset(presetItem.Filename);
        m_parentDialog.HookSettingsChangedEvent();
        m_parentDialog.ApplySettingsFromDialog();
        m_suppressEvents = false;
    }

    void SetColorPreset(string filename)
    {
        // Resetting first means a color the preset does not list takes the reset value instead of
        // keeping the previous choice.
        m_settings.ResetColorSettings();

        string[] lines;
        using (var stream = Assembly.GetEntryAssembly().GetManifestResourceStream(filename))
        using (var reader = new StreamReader(stream))
        {
            // Splitting on both '\n' and '\r' with empty entries removed reads LF and CRLF files
            // alike.
            lines = reader.ReadToEnd().Split(
                new char[] { '\n', '\r' },
                StringSplitOptions.RemoveEmptyEntries
            );
        }

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("//"))
                continue;

            // Each line is key:value. Keys match case-insensitively, and unknown keys and lines
            // without a colon are ignored. Only the text between the first and second colon is
            // used as the value.
            var parsed = line.Split(':');
            if (parsed.Length < 2)
                continue;

            switch (parsed[0].ToLowerInvariant())
            {
                case "overridedefaultwindowcolor":
                    // bool.Parse and float.Parse throw on a malformed value, leaving the earlier
                    // keys already applied.
                    m_settings.OverrideDefaultWindowColor = bool.Parse(parsed[1]);
                    break;
                case "thumbcolorstrength":
                    // Invariant culture makes "0.5" parse the same under any locale.
                    m_settings.ThumbColorStrength = float.Parse(parsed[1], CultureInfo.InvariantCulture);
                    break;
                case "backgroundcolor":
                    m_settings.BackgroundColor = MiscUtils.ParseColor(parsed[1]);
                    break;
                case "textcolor":
                    m_settings.TextColor = MiscUtils.ParseColor(parsed[1]);
                    break;
                case "addlinecolor":
                    m_settings.AddLineColor = MiscUtils.ParseColor(parsed[1]);
                    break;
                case "removelinecolor":
                    m_settings.RemoveLineColor = MiscUtils.ParseColor(parsed[1]);
                    break;
                case "changelinecolor":
                    m_settings.ChangeLineColor = MiscUtils.ParseColor(parsed[1]);
                    break;
                case "changecharactercolor":
                    m_settings.ChangeCharacterColor = MiscUtils.ParseColor(parsed[1]);
                    break;
                case "editedlinecolor":
                    m_settings.EditedLineColor = MiscUtils.ParseColor(parsed[1]);
                    break;
                case "selectioncolor":
                    m_settings.SelectionColor = MiscUtils.ParseColor(parsed[1]);
                    break;
                case "selectionforegroundcolor":
                    m_settings.SelectionForegroundColor = MiscUtils.ParseColor(parsed[1]);
                    break;
                case "selectionhighlightcolor":
                    m_settings.SelectionHighlightColor = MiscUtils.ParseColor(parsed[1]);
                    break;
                case "selectionhighlightcolorinthumb":
                    m_settings.SelectionHighlightColorInThumb = MiscUtils.ParseColor(parsed[1]);
                    break;
                case "splittercolor":
                    m_settings.SplitterColor = MiscUtils.ParseColor(parsed[1]);
                    break;
                case "selectededitbordercolor":
                    m_settings.SelectedEditBorderColor = MiscUtils.ParseColor(parsed[1]);
                    break;
                case "windowbackgroundcolor":
                    m_settings.WindowBackgroundColor = MiscUtils.ParseColor(parsed[1]);
                    break;
                case "windowtextcolor":
                    m_settings.WindowTextColor = MiscUtils.ParseColor(parsed[1]);
                    break;
                case "whitespacecharactercolor":
                    m_settings.WhitespaceCharacterColor = MiscUtils.ParseColor(parsed[1]);
                    break;
                case "thumbviewindicatorcolor":
                    m_settings.ThumbViewIndicatorColor = MiscUtils.ParseColor(parsed[1]);
                    break;
                case "hoveredtabcolor":
                    m_settings.HoveredTabColor = MiscUtils.ParseColor(parsed[1]);
                    break;
            }
        }
    }

    private void ColorRectangleClicked(object sender, MouseButtonEventArgs e)
    {
        var app = Application.Current as App;

        // Get the source color
        Rectangle rect = (Rectangle)sender;
        var brush = rect.Fill as SolidColorBrush;
        var currentColor = brush.Color;

        // Add the current color as a recent color
        SettingsData.AddRecentColor(currentColor);

        // Open up the color picker
        var colorPicker = new DiffinityColorPicker(currentColor, true, app.Win, SettingsData.RecentColors);
        // The picker's color is bound two-way to the same settings property as the clicked swatch,
        // found from the path of the brush's Color binding, for example "BackgroundColor". Picks
        // therefore flow straight into the settings. Every clickable rectangle needs a
        // SolidColorBrush fill with a bound Color.
        var binding = BindingOperations.GetBinding(brush, SolidColorBrush.ColorProperty);
        var path = binding.Path.Path;
        colorPicker.SetBinding(DiffinityColorPicker.CurrentColorProperty, new Binding(path) { Source = m_settings, Mode = BindingMode.TwoWay });

        // open it relative to the preferences dialog
        var parentPoint = MiscUtils.GetParentWindow(this).PointToScreen(new Point(0, 0));
        // The picker opens with its top-left corner at the parent window's top-left screen point.
        colorPicker.Left = parentPoint.X;
        colorPicker.Top = parentPoint.Y;

        var result = colorPicker.ShowDialog();
        // A cancelled pick records only the starting color; the chosen one is added only on OK.
        if (result.HasValue && result.Value)
        {
            SettingsData.AddRecentColor(colorPicker.ResultColor);
        }
    }
}
