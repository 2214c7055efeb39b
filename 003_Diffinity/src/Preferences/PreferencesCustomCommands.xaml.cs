/*
 * Lists the user's external commands in a read-only grid and lets the user add, edit, remove and
 * reorder them. The data that counts is m_settings.CustomCommands, a list of strings, each built
 * from name, command and arguments joined by '|'. The grid shows CustomCommand objects parsed from
 * those strings into a separate collection. Every button edits the string list first, signals the
 * change on the settings object, and then rebuilds the grid collection from scratch, so the grid
 * is never edited directly. SettingsIndexOfRow turns the grid's selected index into the index
 * into the string list.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Diffinity.Preferences
{
 /// <summary>
 /// Interaction logic for PreferencesCustomCommands.xaml
 /// </summary>
 public partial class PreferencesCustomCommands : UserControl
 {
  private readonly SettingsData m_settings;
  private readonly PreferencesDialog m_parentDialog;
  /// <summary>
  /// Bound once as the grid's ItemsSource in the constructor; it is cleared and refilled rather
  /// than replaced, so the grid stays attached to the same instance.
  /// </summary>
  private ObservableCollection<CustomCommand> CustomCommands { get; set; } = new ObservableCollection<CustomCommand>();
  
  /// <summary>
  /// Constructor
  /// </summary>
  /// <param name="settings">Settings object</param>
  /// <param name="parentDlg">Parent preferences dialog</param>
  public PreferencesCustomCommands(SettingsData settings, PreferencesDialog parentDlg)
  {
   this.InitializeComponent();
   m_settings = settings;
   m_parentDialog = parentDlg;
   DataContext = m_settings;

   CustomCommandsDataGrid.ItemsSource = CustomCommands;
  }

  /// <summary>
  /// Event handler for when the user control is loaded
  /// </summary>
  /// <param name="sender">Sender object</param>
  /// <param name="e">Routed event args</param>
  private void UserControl_Loaded(object sender, RoutedEventArgs e)
  {
   // Populate the commands location combo box contents
   CommandsLocationComboBox.ItemsSource = Enum.GetValues(typeof(SettingsData.CustomCommandsItemsLocation)).Cast<SettingsData.CustomCommandsItemsLocation>();
   UpdateCustomCommandsListFromSettings();
  }

  /// <summary>
  /// Runs on every selection change, including the one caused by a rebuild clearing the grid, so
  /// the four item buttons are disabled whenever no row is selected.
  /// </summary>
  private void CustomCommandsDataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
  {
   CustomCommand customCommand = GetSelectedCustomCommand();
   RemoveButton.IsEnabled = customCommand != null;
   EditButton.IsEnabled = customCommand != null;
   MoveUpButton.IsEnabled = customCommand != null;
   MoveDownButton.IsEnabled = customCommand != null;
  }

  /// <summary>
  /// Returns the row object behind the first selected cell; with single selection there is at most
  /// one row, and the result is null when nothing is selected or the item is not a CustomCommand.
  /// </summary>
  private CustomCommand GetSelectedCustomCommand()
  {
   if (CustomCommandsDataGrid.SelectedCells != null && CustomCommandsDataGrid.SelectedCells.Count > 0)
   {
    return CustomCommandsDataGrid.SelectedCells[0].Item as CustomCommand;
   }
   return null;
  }

  /// <summary>
  /// Strings for which CustomCommandFromString returns null are left out of the grid but stay in
  /// the settings list.
  /// </summary>
  private void UpdateCustomCommandsListFromSettings()
  {
   CustomCommands.Clear();
   foreach (string customCommandString in m_settings.CustomCommands)
   {
    var customCommand = CustomCommand.CustomCommandFromString(customCommandString);
    if (customCommand != null)
    {
     CustomCommands.Add(customCommand);
    }
   }
  }

  /// <summary>
  /// Strings that do not parse make no row, so each one up to the row moves its index in the
  /// string list one further; -1 stays -1, and a row past the last one gives Count or more.
  /// </summary>
  private int SettingsIndexOfRow(int row)
  {
   for (int i = 0; i <= row && i < m_settings.CustomCommands.Count; i++)
   {
    if (CustomCommand.CustomCommandFromString(m_settings.CustomCommands[i]) == null)
     row++;
   }
   return row;
  }

  private void AddButton_Click(object sender, RoutedEventArgs e)
  {
   var dlg = new CustomCommandDialog();
   dlg.Owner = m_parentDialog;
   // Only a true result adds an entry; any other result leaves the settings untouched.
   if (dlg.ShowDialog() == true)
   {
    // Add the content
    m_settings.CustomCommands.Add(dlg.NameTextBox.Text + "|" + dlg.CommandTextBox.Text + "|" + dlg.ArgumentsTextBox.Text);
    m_settings.TriggerPropertyChangedForCustomCommands();

    // Update the list manually since we don't subscribe to the collection changed event
    UpdateCustomCommandsListFromSettings();
   }
  }

  private void EditButton_Click(object sender, RoutedEventArgs e)
  {
   var selectedIndex = SettingsIndexOfRow(CustomCommandsDataGrid.SelectedIndex);
   // -1 (no selection) or an index past the end of the string list ends the edit with no change.
   if (selectedIndex < 0 || selectedIndex >= m_settings.CustomCommands.Count)
   {
    return;
   }

   var existingCustomCommand = GetSelectedCustomCommand();
   if (existingCustomCommand == null)
   {
    return;
   }

   var dlg = new CustomCommandDialog();
   dlg.Owner = m_parentDialog;

   // Prefill dialog with the selected values
   dlg.NameTextBox.Text = existingCustomCommand.Name;
   dlg.CommandTextBox.Text = existingCustomCommand.Command;
   dlg.ArgumentsTextBox.Text = existingCustomCommand.Arguments;

   if (dlg.ShowDialog() == true)
   {
    // Remove the old item and insert the new one
    m_settings.CustomCommands.RemoveAt(selectedIndex);
    // Removing and then inserting at the same index replaces the entry in place, so its position
    // in the order is kept.
    m_settings.CustomCommands.Insert(selectedIndex, dlg.NameTextBox.Text + "|" + dlg.CommandTextBox.Text + "|" + dlg.ArgumentsTextBox.Text);
    m_settings.TriggerPropertyChangedForCustomCommands();

    // Update the list manually since we don't subscribe to the collection changed event
    UpdateCustomCommandsListFromSettings();
   }
  }

  private void RemoveButton_Click(object sender, RoutedEventArgs e)
  {
   var selectedIndex = SettingsIndexOfRow(CustomCommandsDataGrid.SelectedIndex);
   // -1 means nothing is selected, so nothing is removed.
   if (selectedIndex >= 0 && selectedIndex < m_settings.CustomCommands.Count)
   {
    m_settings.CustomCommands.RemoveAt(selectedIndex);
    m_settings.TriggerPropertyChangedForCustomCommands();

    // Update the list manually since we don't subscribe to the collection changed event
    UpdateCustomCommandsListFromSettings();
   }
  }

  private void MoveUpButton_Click(object sender, RoutedEventArgs e)
  {
   var selectedIndex = CustomCommandsDataGrid.SelectedIndex;
   int index = SettingsIndexOfRow(selectedIndex), otherIndex = SettingsIndexOfRow(selectedIndex - 1);
   // Row 0 is already at the top and cannot move up; for example, row 2 swaps with row 1.
   if (selectedIndex > 0 && index < m_settings.CustomCommands.Count)
   {
    // Swap through a temporary: with [A, B, C] and B selected at 1, the list becomes [B, A, C].
    var currentItem = m_settings.CustomCommands[index];
    m_settings.CustomCommands[index] = m_settings.CustomCommands[otherIndex];
    m_settings.CustomCommands[otherIndex] = currentItem;
    // The rebuild that follows clears the grid selection, so the moved row is selected again at
    // its new index afterwards.
    m_settings.TriggerPropertyChangedForCustomCommands();

    // Update the list manually since we don't subscribe to the collection changed event
    UpdateCustomCommandsListFromSettings();

    // Reselect the moved item
    CustomCommandsDataGrid.SelectedIndex = selectedIndex - 1;
   }
  }

  private void MoveDownButton_Click(object sender, RoutedEventArgs e)
  {
   var selectedIndex = CustomCommandsDataGrid.SelectedIndex;
   int index = SettingsIndexOfRow(selectedIndex), otherIndex = SettingsIndexOfRow(selectedIndex + 1);
   // The last row has nothing below it, so the row after it maps past the end of the list.
   if (selectedIndex >= 0 && otherIndex < m_settings.CustomCommands.Count)
   {
    var currentItem = m_settings.CustomCommands[index];
    m_settings.CustomCommands[index] = m_settings.CustomCommands[otherIndex];
    m_settings.CustomCommands[otherIndex] = currentItem;
    m_settings.TriggerPropertyChangedForCustomCommands();

    // Update the list manually since we don't subscribe to the collection changed event
    UpdateCustomCommandsListFromSettings();

    // Reselect the moved item
    CustomCommandsDataGrid.SelectedIndex = selectedIndex + 1;
   }
  }
 }
}
