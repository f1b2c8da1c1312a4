using System.ComponentModel;
using System.Runtime.InteropServices;

namespace drive_uninstaller.services
{
    static class FileUtil
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);

        /// <summary>
        /// Asks Windows to delete the file or (empty) folder at the next restart. Throws
        /// Win32Exception when the request is refused.
        /// </summary>
        public static void DeleteFileOnReboot(string path)
        {
            if (!MoveFileEx(path, null, MoveFileFlags.MOVEFILE_DELAY_UNTIL_REBOOT))
                throw new Win32Exception();
        }
    }
}
