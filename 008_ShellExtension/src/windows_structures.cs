using System;
using System.Runtime.InteropServices;

namespace ShellExtension
{
    /// <summary>
    /// The shell change notification Explorer redraws items (and their badges) on.
    /// </summary>
    static class windows_structures
    {
        public enum SHChangeNotifyEventID : long
        {
            SHCNE_UPDATEITEM = 0x00002000
        }

        public enum SHCNF : int
        {
            SHCNF_IDLIST = 0x0000,
            SHCNF_PATHW = 0x0005,
            SHCNF_FLUSHNOWAIT = 0x2000
        }

        [DllImport("shell32.dll")]
        public static extern void SHChangeNotify(uint wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);
    }
}
