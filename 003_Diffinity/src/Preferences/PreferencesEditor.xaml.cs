/*
 * Edits the editor font, font size, tab size and default encoding on the shared working settings.
 * The font list and the encoding menu are built when the control loads. The text boxes filter
 * typed characters and store only values in range. The encoding menu stores either a code page or
 * a negative value naming a selectable encoding. The button caption is recomputed from the stored
 * value after each choice, and a restart notice appears when the default encoding changes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DiffCore;
using static DiffCore.EncodingsUtils;

namespace Diffinity.Preferences
{
  /// <summary>
  /// Interaction logic for PreferencesEditor.xaml
  /// </summary>
  public partial class PreferencesEditor : UserControl
  {
    private readonly SettingsData m_settings;

    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="settings">Main settings object.</param>
    public PreferencesEditor(SettingsData settings)
    {
      InitializeComponent();

      this.m_settings = settings;
      this.DataContext = m_settings;
    }


    /// <summary>
    /// Event handler for when the user control is loaded.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      // System font names are sorted by their Source name so the combo box lists them
      // alphabetically.
      List<string> fontList = new List<string>();
      foreach (FontFamily font in Fonts.SystemFontFamilies)
      {
        fontList.Add(font.Source);
      }
      fontList.Sort();
      foreach (var font in fontList)
      {
        this.FontsComboBox.Items.Add(font);
      }
      // Selecting the stored font raises SelectionChanged, which writes the same value back.
      FontsComboBox.SelectedValue = m_settings.Font;

      ContextMenu encodingContextMenu = new ContextMenu();
      // Every encoding item calls DefaultEncodingMenuItemClicked; EncodingButton_Click opens this
      // menu on a normal click.
      EncodingMenuHelper.AddEncodingMenuItems(encodingContextMenu, DefaultEncodingMenuItemClicked);
      EncodingButton.ContextMenu = encodingContextMenu;
      UpdateDefaultEncodingButtonText();
    }
    public void DefaultEncodingMenuItemClicked(object sender, RoutedEventArgs e)
    {
      // The previous value is kept so the restart notice appears only on a real change.
      var currEncoding = this.m_settings.DefaultEncoding;

      var menuItem = sender as MenuItem;
      // A Tag holding EncodingInfo stores its code page; any other Tag is cast to int, such as a
      // negative selectable-encoding value.
      var menuEncoding = menuItem!.Tag as System.Text.EncodingInfo;
      if (menuEncoding != null)
      {
        m_settings.DefaultEncoding = menuEncoding.CodePage;
      }
      else
      {
        m_settings.DefaultEncoding = (int)menuItem.Tag;
      }

      // The checkmark helper needs the top-level menu. An item sits either directly in the context
      // menu or one submenu down, in which case the submenu's parent is used; deeper nesting
      // leaves it null.
      ItemsControl? mainParentMenu = menuItem.Parent as ContextMenu;
      if (mainParentMenu == null)
      {
        MenuItem? subMenu = menuItem.Parent as MenuItem;
        if (subMenu != null)
        {
          mainParentMenu = subMenu.Parent as ItemsControl;
        }
      }

      EncodingMenuHelper.CheckMatchingEncodingMenuItem(mainParentMenu, menuItem);
      UpdateDefaultEncodingButtonText();

      if (currEncoding != m_settings.DefaultEncoding)
      {
        needRestartNotification.Visibility = Visibility.Visible;
      }
    }

    private void UpdateDefaultEncodingButtonText()
    {
      var encText = "";
      // Negative values name a SelectableEncodings member; the caption is that member's name, with
      // the resolved code page in parentheses when one exists.
      if (m_settings.DefaultEncoding < 0)
      {
        SelectableEncodings SelEnc = (SelectableEncodings)m_settings.DefaultEncoding;
        encText = SelEnc.ToString();
        var encoding = EncodingMenuHelper.GetEncodingFromSelectableEncodings(SelEnc);
        if (encoding != null)
        {
          encText += " (" + encoding.CodePage + ")";
        }
      }
      else
      {
        // For a code page, the caption uses the matching encoding's display name and code page; if
        // nothing matches, the button shows an empty caption.
        foreach (EncodingInfo encInfo in EncodingsUtils.GetAllEncodings())
        {
          if (encInfo.CodePage == m_settings.DefaultEncoding)
          {
            encText = encInfo.DisplayName + " (" + encInfo.CodePage + ")";
          }
        }
      }

      EncodingButton.Content = encText;
    }

    /// <summary>
    /// Event handler for when the font selection has to be changed.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void FontsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      var value = this.FontsComboBox.SelectedValue as string;
      if (!string.IsNullOrWhiteSpace(value))
      {
        m_settings.Font = value;
      }
    }

    /// <summary>
    /// Event handler for when the user changes the text in the font size textbox.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void FontSize_TextChanged(object sender, TextChangedEventArgs e)
    {
      float val;
      if (Single.TryParse(FontSizeTextBox.Text, out val))
      {
        // Values of 2.0 and below are ignored; for example, "1.5" parses but leaves FontSize
        // unchanged.
        if (val > 2.0) m_settings.FontSize = val;
      }
    }

    /// <summary>
    /// Event handler for when the user changes the text in the tab size textbox.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void TabSize_TextChanged(object sender, TextChangedEventArgs e)
    {
      int val;
      if (Int32.TryParse(TabSizeTextBox.Text, out val))
      {
        // Only 1 through 999 are stored; "0" or "1000" parse but are ignored.
        if (val > 0 && val < 1000) m_settings.TabSize = val;
      }
    }

    /// <summary>
    /// Event handler for when the user executes the encoding context menu.
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void EncodingButton_Click(object sender, RoutedEventArgs e)
    {
      EncodingButton.ContextMenu.IsOpen = true;
    }

    /// <summary>
    /// Event handler to verify the font size after user type something
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void FontSizeTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
      float value;
      // Each typed fragment is tested on its own, not the resulting text: "5" passes and "a" is
      // blocked.
      e.Handled = !Single.TryParse(e.Text, out value);
    }

    /// <summary>
    /// Event handler to verify the tab size after user type something
    /// </summary>
    /// <param name="sender">Event sender.</param>
    /// <param name="e">Event arguments.</param>
    private void TabSizeTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
      int value;
      // Same per-fragment test as for font size: a typed digit passes, while a letter or a lone
      // "." is blocked.
      e.Handled = !Int32.TryParse(e.Text, out value);
    }
  }
}
