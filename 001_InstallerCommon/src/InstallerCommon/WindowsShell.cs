using System;
using System.IO;

namespace InstallerCommon
{
    public class WindowsShell
    {
        /// <summary>
        /// Writes the shortcut lnkName to target into each of the given folders (Desktop, Start
        /// Menu, Startup), through the Windows Script Host shell. Where that shell is absent, or a
        /// folder is empty, no shortcut is written.
        /// </summary>
        public static void create_shortcuts(string lnkName, string description, string target, string desktopDir, string startMenuDir, string startupDir)
        {
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null || target == null)
                return;

            dynamic shell = Activator.CreateInstance(shellType);
            foreach (string folder in new string[] { desktopDir, startMenuDir, startupDir })
            {
                if (string.IsNullOrEmpty(folder))
                    continue;
                dynamic shortcut = shell.CreateShortcut(Path.Combine(folder, lnkName));
                shortcut.TargetPath = target;
                shortcut.WorkingDirectory = Path.GetDirectoryName(target);
                shortcut.Description = description;
                shortcut.Save();
            }
        }
    }
}
