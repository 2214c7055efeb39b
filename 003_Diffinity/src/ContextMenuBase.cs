/*
 * Base for right-click menus that add user-defined commands from the app settings and offer
 * show-in-Explorer and open-with-associated-app actions on the selected paths. Subclasses supply
 * the paths for a clicked item through GetPathsFromSender. Each custom item carries its parsed
 * command and target in Tag, so one shared click handler can run it against the owner control
 * given at construction. Each settings entry is parsed, its label filled in from the owner's
 * current selection, and its tooltip built from every expanded command line that would actually
 * run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace Diffinity
{
    public abstract class ContextMenuBase : ContextMenu
    {
        protected static readonly Thickness IconMargins = new Thickness(0, 0, 0, 0);

        protected enum SideClicked
        {
            Left,
            Right,
            Both,
            None
        }

        /// <summary>
        /// Control whose selection supplies the paths and selected text for every custom command in
        /// this menu, both when labels are built and when a command runs.
        /// </summary>
        private UserControl m_owner;

        /// <summary>
        /// Subclasses map the sender of a Show or Open click to the file paths it acts on; each
        /// returned path is handled on its own.
        /// </summary>
        protected abstract IList<string> GetPathsFromSender(object sender);
        
        public ContextMenuBase(UserControl owner)
        {
            m_owner = owner;
        }

        /// <summary>
        /// Builds one menu item per parsable settings entry. With location Top the items are
        /// inserted at the head in settings order and followed by one separator; otherwise a
        /// separator is appended before the first item and the items follow at the end. Example:
        /// two valid commands with Top land at indexes 0 and 1, then a separator at index 2.
        /// Entries that fail to parse are skipped without advancing indexAdded.
        /// </summary>
        protected void AddCustomCommands(CustomCommand.ExecuteCommandTarget target, bool onlyShowLeftCommands = false, bool onlyShowRightCommands = false)
        {
            App app = Application.Current as App;
            int indexAdded = 0;
            foreach (string concatenatedCommand in app.Settings.CustomCommands)
            {
                CustomCommand customCommand = CustomCommand.CustomCommandFromString(concatenatedCommand);
                if (customCommand != null)
                {
                    // The side filters apply only to a single-side target; with Both every command
                    // is kept. onlyShowLeftCommands drops commands that mention the right side,
                    // and onlyShowRightCommands drops those that mention the left.
                    if (target == CustomCommand.ExecuteCommandTarget.Left || target == CustomCommand.ExecuteCommandTarget.Right)
                    {
                        if ((customCommand.ContainsRightReference() && onlyShowLeftCommands) ||
                            (customCommand.ContainsLeftReference() && onlyShowRightCommands))
                        {
                            continue;
                        }
                    }
       
                    string command;

                    string tooltip = null;
                    
                    bool isLeft = target == CustomCommand.ExecuteCommandTarget.Left;

                    string selectedText;

                    IList<string> paths;
                    if (target == CustomCommand.ExecuteCommandTarget.Left || target == CustomCommand.ExecuteCommandTarget.Right)
                    {
                        paths = CustomCommand.GetPathsAndSelectedTextFromOwner(m_owner, isLeft, out selectedText);
                    }
                    else if (target == CustomCommand.ExecuteCommandTarget.Both)
                    {
                        paths = CustomCommand.GetPathsAndSelectedTextFromOwner(m_owner, false, out selectedText);
                        // For Both, the label uses the left side only when a second path exists
                        // but is blank. Example: paths {"a.txt", ""} gives isLeft true; {"a.txt",
                        // "b.txt"} gives false, so the right side is used.
                        isLeft = paths.Count > 1 && string.IsNullOrWhiteSpace(paths[1]);
                    }
                    else
                    {
                        throw new Exception("not implemented");
                    }
                    // Only the first pair of paths (index 0) feeds the label, so placeholders in
                    // the name show the first selection.
                    command = CustomCommand.ConvertArguments(customCommand.Name, paths, 0, selectedText, isLeft);

                    // Each expanded command that passes CanExecute adds one tooltip line of the
                    // form "command arguments". If none qualify, tooltip stays null and the item
                    // shows no tooltip.
                    foreach (var commandAndArguments in customCommand.GetCommands(m_owner, target))
                    {
                        if (CustomCommand.CanExecute(commandAndArguments.Item1, commandAndArguments.Item2))
                        {
                            if ((tooltip != null))
                            {
                                tooltip += '\n';
                            } 
                            else
                            {
                                tooltip = "";
                            }
                            tooltip += commandAndArguments.Item1 + " " + commandAndArguments.Item2;
                        }
                    }

                    MenuItem customCommandItem = new MenuItem()
                    {
                        Header = command,
                    };

                    customCommandItem.Click += CustomCommandClicked;
                    // The tag lets CustomCommandClicked expand the command again against the
                    // selection current at click time.
                    customCommandItem.Tag = new CustomCommandWithTarget() { Target = target, CustomCommand = customCommand };
                    customCommandItem.ToolTip = tooltip;

                    if (app.Settings.CustomCommandsLocation == SettingsData.CustomCommandsItemsLocation.Top)
                    {
                        Items.Insert(indexAdded, customCommandItem);
                    }
                    else
                    {
                        if (indexAdded == 0)
                        {
                            Items.Add(new Separator());
                        }

                        Items.Add(customCommandItem);
                    }
                    ++indexAdded;
                }
            }

            // Top placement needs a closing separator after the last inserted item; bottom
            // placement already added its separator before the first item.
            if (indexAdded > 0)
            {
                if (app.Settings.CustomCommandsLocation == SettingsData.CustomCommandsItemsLocation.Top)
                {
                    Items.Insert(indexAdded, new Separator());
                }
            }
        }

        /// <summary>
        /// Opens Explorer with each path selected, converting forward slashes to backslashes. A
        /// failure on one path is ignored so the remaining paths are still shown.
        /// </summary>
        protected void ShowInExplorer_Click(object sender, RoutedEventArgs e)
        {
            IList<string> paths = GetPathsFromSender(sender);
            foreach (string path in paths)
            {
                try
                {
                    string args = string.Format("/Select, \"{0}\"", path.Replace('/', '\\'));
                    Process.Start(new ProcessStartInfo("Explorer.exe", args));
                }
                catch (Exception)
                {
                    //do nothing
                } 
            }
        }

        /// <summary>
        /// Opens each path with its shell-associated program. When the shell raises a
        /// Win32Exception for a missing association (ERROR_NO_ASSOCIATION, 1155), it falls back to
        /// the Windows Open With dialog through rundll32. Any other failure, including a failed
        /// fallback, is ignored for that path.
        /// </summary>
        protected void OpenFilesWithAssociatedApp_Click(object sender, RoutedEventArgs e)
        {
            IList<string> paths = GetPathsFromSender(sender);
            foreach (string path in paths)
            {
                try
                {
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true } );
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    if (ex.NativeErrorCode == 1155)
                    {
                        try 
                        {
                            Process.Start(new ProcessStartInfo(@"C:\WINDOWS\system32\rundll32.exe") { Arguments = " C:\\WINDOWS\\system32\\shell32.dll, OpenAs_RunDLL " + path });
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                    //do nothing
                }
            }
        }


        /// <summary>
        /// Pairing stored in each custom item's Tag.
        /// </summary>
        private class CustomCommandWithTarget
        {
            public CustomCommand.ExecuteCommandTarget Target;
            public CustomCommand CustomCommand;
        }

        /// <summary>
        /// Runs the tagged command against the owner; an item without a valid tag does nothing.
        /// </summary>
        private void CustomCommandClicked(object sender, RoutedEventArgs e)
        {
            CustomCommandWithTarget commandWithTarget = (sender as MenuItem).Tag as CustomCommandWithTarget;
            if (commandWithTarget != null && commandWithTarget.CustomCommand != null)
            {
                commandWithTarget.CustomCommand.ExecuteCommand(m_owner, commandWithTarget.Target);
            }
        }
    }
}
