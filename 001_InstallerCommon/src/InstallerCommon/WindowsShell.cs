using System;
using System.IO;

namespace InstallerCommon
{
    public class WindowsShell
    {
        /// <summary>
        /// Writes the shortcut lnkName to target into each of the given folders (Desktop, Start
        /// Menu, Startup), through the Windows Script Host shell. An empty folder gets none.
        /// </summary>
        public static void create_shortcuts(string lnkName, string description, string target, string desktopDir, string startMenuDir, string startupDir)
        {
            dynamic shell = null;
            foreach (string folder in new string[] { desktopDir, startMenuDir, startupDir })
            {
                if (string.IsNullOrEmpty(folder) || target == null)
                    continue;
                if (shell == null)
                    shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic shortcut = shell.CreateShortcut(Path.Combine(folder, lnkName));
                shortcut.TargetPath = target;
                shortcut.WorkingDirectory = Path.GetDirectoryName(target);
                shortcut.Description = description;
                shortcut.Save();
            }
        }
    }
}
