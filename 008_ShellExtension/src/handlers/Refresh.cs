using System.Collections;
using ShellExtension.services;

namespace ShellExtension.handlers
{
    /// <summary>
    /// Context menu "Refresh": the folder of each selected path (the path itself for a folder) is
    /// refreshed at once.
    /// </summary>
    static class Refresh
    {
        public static void refresh(ArrayList paths)
        {
            foreach (string path in paths)
                driver.immediate_refresh.queue_immediate_refresh(windows_support.get_directory_path_if_file(path));
        }
    }
}
