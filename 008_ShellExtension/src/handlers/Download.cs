using System.Collections;

namespace ShellExtension.handlers
{
    /// <summary>
    /// Context menu "Download": each selected path is queued for the sync daemon.
    /// </summary>
    static class Download
    {
        public static void download(ArrayList paths)
        {
            foreach (string path in paths)
                driver.Download.queue_download(path);
        }
    }
}
