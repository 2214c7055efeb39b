/*
 * Models a user-defined external command stored as a "name|command|arguments" string, and expands
 * its {%...} placeholders from the owner control's selection before launching it. Paths come from
 * the owner as a flat list of left/right pairs. GetCommands walks that list two entries at a time,
 * and ConvertArguments substitutes the full path, directory or file name of the left, right or
 * current side, plus the selected text. ExecuteCommand launches every expanded pair; when a launch
 * fails it retries with shell execution, then shows a warning box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Diffinity
{
    public class CustomCommand
    {
        public enum ExecuteCommandTarget
        {
            Left,
            Right,
            Both
        }

        public string Name { get; set; }
        public string Command { get; set; }
        public string Arguments { get; set; }

        /// <summary>
        /// True when the command or its arguments use any current-side placeholder, whose value
        /// depends on the side. GetCommands then splits a Both target into a separate run for each
        /// non-blank side.
        /// </summary>
        private bool ContainsExecuteOnClicked
        {
            get
            {
                return Command.Contains("{%c}") || Arguments.Contains("{%c}") ||
                Command.Contains("{%cp}") || Arguments.Contains("{%cp}") ||
                Command.Contains("{%cf}") || Arguments.Contains("{%cf}");
            }
        }

        /// <summary>
        /// Used by the context menu's side filter: a match hides this command when only right-side
        /// commands are shown.
        /// </summary>
        public bool ContainsLeftReference()
        {
            return Command.Contains("{%l}") || Arguments.Contains("{%l}") ||
            Command.Contains("{%lp}") || Arguments.Contains("{%lp}") ||
            Command.Contains("{%lf}") || Arguments.Contains("{%lf}");
        }

        /// <summary>
        /// Used by the context menu's side filter: a match hides this command when only left-side
        /// commands are shown.
        /// </summary>
        public bool ContainsRightReference()
        {
            return Command.Contains("{%r}") || Arguments.Contains("{%r}") ||
            Command.Contains("{%rp}") || Arguments.Contains("{%rp}") ||
            Command.Contains("{%rf}") || Arguments.Contains("{%rf}");
        }

        /// <summary>
        /// Runs every expanded command for the target, skipping any that is blank once quotes are
        /// ignored. A failed direct start is retried with UseShellExecute, so the shell can open it
        /// through a file association. If that also fails, the first exception's message is shown
        /// and the loop moves on to the next command.
        /// </summary>
        public void ExecuteCommand(UserControl owner, ExecuteCommandTarget target)
        {
            foreach (var commandAndArguments in GetCommands(owner, target))
            {
                try
                {
                    if (CanExecute(commandAndArguments.Item1, commandAndArguments.Item2))
                    {
                        Process.Start(commandAndArguments.Item1, commandAndArguments.Item2);
                    }
                }
                catch (Exception ex)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(commandAndArguments.Item1, commandAndArguments.Item2) { UseShellExecute = true });
                    }
                    catch
                    {
                        MiscUtils.ShowMessageBox("The command:\n " + commandAndArguments.Item1 + " " + commandAndArguments.Item2 + "\n\n Threw and exception: \n\n" + ex.Message, MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// A command runs when either the command or the arguments holds something other than
        /// quotes and whitespace. Example: command "\"\"" and arguments " " give false, so a quoted
        /// placeholder left empty by a missing path launches nothing.
        /// </summary>
        public static bool CanExecute(string command, string arguments)
        {
            return !string.IsNullOrWhiteSpace(command.Replace('"', ' ')) || !string.IsNullOrWhiteSpace(arguments.Replace('"', ' '));
        }

        /// <summary>
        /// Yields lazily, so the owner's selection is read when enumeration starts, not when the
        /// method is called. paths holds left/right pairs, hence the step of 2. For a Both target
        /// with a current-side placeholder, each pair yields up to two commands: first the left
        /// version if the left path is not blank, then the right version if the right path is not
        /// blank. Otherwise each pair yields one command for the requested side, and for Both that
        /// side is the right, since isLeft is false.
        /// </summary>
        public IEnumerable<Tuple<string, string>> GetCommands(UserControl owner, ExecuteCommandTarget target)
        {
            bool isLeft = target == ExecuteCommandTarget.Left;
            string selectedText;
            IList<string> paths = GetPathsAndSelectedTextFromOwner(owner, isLeft, out selectedText);

            bool containsExecuteOnClicked = ContainsExecuteOnClicked;

            for (int i = 0; i < paths.Count; i += 2)
            {
                if (target == ExecuteCommandTarget.Both &&
                    containsExecuteOnClicked)
                {
                    if (!string.IsNullOrWhiteSpace(paths[i]))
                    {
                        string command = ConvertArguments(Command, paths, i, selectedText, true);
                        string arguments = ConvertArguments(Arguments, paths, i, selectedText, true);
                        yield return new Tuple<string, string>(command, arguments);
                    }
                    if (!string.IsNullOrWhiteSpace(paths[i + 1]))
                    {
                        string command = ConvertArguments(Command, paths, i, selectedText, false);
                        string arguments = ConvertArguments(Arguments, paths, i, selectedText, false);
                        yield return new Tuple<string, string>(command, arguments);
                    }
                }
                else
                {
                    string command = ConvertArguments(Command, paths, i, selectedText, isLeft);
                    string arguments = ConvertArguments(Arguments, paths, i, selectedText, isLeft);
                    yield return new Tuple<string, string>(command, arguments);
                }
            }
        }

        /// <summary>
        /// Expands placeholders against the first pair of the owner's current selection. On any
        /// exception, including an unsupported owner, it returns the input unchanged.
        /// </summary>
        static public string ConvertArgumentsForPrimarySelection(string stringWithArgs, UserControl owner, bool isLeft)
        {
            try
            {
                string selectedText = "";
                IList<string> paths = GetPathsAndSelectedTextFromOwner(owner, isLeft, out selectedText);
                return ConvertArguments(stringWithArgs, paths, 0, selectedText, isLeft);
            }
            catch
            {
            }
            return stringWithArgs;
        }

        /// <summary>
        /// Returns the owner's paths as left/right pairs, with blank entries for missing sides. A
        /// folder tab gives all selected rows and no selected text. A diff tab gives its two
        /// document paths and the selected text of the requested editor. A path text box puts its
        /// path on the requested side, leaves the other side empty and uses the path as the
        /// selected text; for example, a right-side box holding x.txt yields {"", "x.txt"}. Any
        /// other owner type throws.
        /// </summary>
        static public IList<string> GetPathsAndSelectedTextFromOwner(UserControl owner, bool isLeft, out string selectedText)
        {
            IList<string> paths;
            if (owner is FolderTabControl folderTab)
            {
                paths = folderTab.GetSelectedFilesPaths(FolderTabControl.FileSelection.Both, FolderTabControl.IncludeMissingFilePath.YesAsEmptyString);
                selectedText = "";
            }
            else
            {
                if (owner is DiffTabControl diffTab)
                {
                    paths = new List<string>();
                    paths.Add(diffTab.Doc.Left.FilePath(true));
                    paths.Add(diffTab.Doc.Right.FilePath(true));
                    selectedText = isLeft ? diffTab.LeftTextEditor.SelectedText : diffTab.RightTextEditor.SelectedText;
                }
                else
                {
                    if (owner is FilePathTextBox filePathTextBox)
                    {
                        paths = new List<string>();
                        if (isLeft)
                        {
                            paths.Add(filePathTextBox.Path);
                            paths.Add("");
                        }
                        else
                        {
                            paths.Add("");
                            paths.Add(filePathTextBox.Path);
                        }
                        selectedText = filePathTextBox.Path;
                    }
                    else
                    {
                        throw new Exception("Not implemented");
                    }
                }
            }

            return paths;
        }

        /// <summary>
        /// Replaces placeholders in one string using the pair that starts at index; positions past
        /// the end of the list read as empty. Strings without "{%" come back untouched, and an
        /// exception returns whatever has been replaced so far. Example: paths {"C:\d\a.txt",
        /// "C:\e\b.txt"}, index 0, isLeft false and "{%cf} {%lp}" gives "b.txt C:\d".
        /// </summary>
        static public string ConvertArguments(string stringWithArgs, IList<string> paths, int index, string selectedText, bool isLeft)
        {
            string args = stringWithArgs;
            try
            {
                if (stringWithArgs.Contains("{%"))
                {
                    string lpath = (index < paths.Count) ? paths[index] : "";
                    string lpath_p = "";
                    string lpath_f = "";
                    string rpath = ((index + 1) < paths.Count) ? paths[index + 1] : "";
                    string rpath_p = "";
                    string rpath_f = "";
                    string cpath = "";
                    string cpath_p = "";
                    string cpath_f = "";

                    //get path portions.. these throw if full paths are bad
                    try
                    {
                        lpath_p = Path.GetDirectoryName(lpath);
                    }
                    catch
                    {
                    }
                    try
                    {
                        lpath_f = Path.GetFileName(lpath);
                    }
                    catch
                    {
                    }
                    try
                    {
                        rpath_p = Path.GetDirectoryName(rpath);
                    }
                    catch
                    {
                    }
                    try
                    {
                        rpath_f = Path.GetFileName(rpath);
                    }
                    catch
                    {
                    }

                    // The current side copies the left or right values chosen by isLeft, so {%c},
                    // {%cp} and {%cf} always match one side's tokens.
                    cpath = isLeft ? lpath : rpath;
                    cpath_p = isLeft ? lpath_p : rpath_p;
                    cpath_f = isLeft ? lpath_f : rpath_f;

                    // Every token ends in a brace, so replacing {%l} leaves {%lp} and {%lf} intact
                    // for their own replacement.
                    args = args.Replace("{%l}", lpath);
                    args = args.Replace("{%lp}", lpath_p);
                    args = args.Replace("{%lf}", lpath_f);
                    args = args.Replace("{%r}", rpath);
                    args = args.Replace("{%rp}", rpath_p);
                    args = args.Replace("{%rf}", rpath_f);
                    args = args.Replace("{%c}", cpath);
                    args = args.Replace("{%cp}", cpath_p);
                    args = args.Replace("{%cf}", cpath_f);
                    args = args.Replace("{%s}", selectedText);
                }
            }
            catch
            {
            }
            return args;
        }

        /// <summary>
        /// Parses "name|command|arguments". Blank input, or any number of '|' other than two,
        /// returns null, and the context menu skips such entries. Example: "Edit|editor.exe|{%c}"
        /// gives name Edit, command editor.exe and arguments {%c}.
        /// </summary>
        static public CustomCommand CustomCommandFromString(string concatenatedCommand)
        {
            if (!string.IsNullOrWhiteSpace(concatenatedCommand))
            {
                //split into name command and args
                string[] splitUp = concatenatedCommand.Split('|');
                if (splitUp.Length == 3)
                {
                    return new CustomCommand() { Name = splitUp[0], Command = splitUp[1], Arguments = splitUp[2] };
                }
            }

            return null;
        }
    }
}
