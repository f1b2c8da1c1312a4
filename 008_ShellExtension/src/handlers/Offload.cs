using System.Collections;

namespace ShellExtension.handlers
{
    /// <summary>
    /// Context menu "Offload": each selected path is queued to become a placeholder.
    /// </summary>
    static class Offload
    {
        public static void offload(ArrayList paths)
        {
            foreach (string path in paths)
                driver.Offload.queue_offload(path);
        }
    }
}
