/*
 * Writes a Windows shell shortcut (.lnk) through the shell's WScript.Shell automation object.
 * Empty hotkey or icon strings leave those fields at the shell's defaults.
 */
using System;

namespace Diffinity
{
    public static class ShortcutHelper
    {
        public static void Create(string shortcutPath, string targetPath, string arguments, string workingDirectory, string description, string hotkey, string iconLocation)
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.TargetPath = targetPath;
            shortcut.Arguments = arguments;
            shortcut.WorkingDirectory = workingDirectory;
            shortcut.Description = description;
            if (!string.IsNullOrEmpty(hotkey))
                shortcut.Hotkey = hotkey;
            if (!string.IsNullOrEmpty(iconLocation))
                shortcut.IconLocation = iconLocation;
            shortcut.Save();
        }
    }
}
