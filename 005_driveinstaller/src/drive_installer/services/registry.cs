/*
 * Declares flag and constant sets for Windows native calls. MoveFileFlags holds file-move options.
 * windows_structures holds shell item attribute bits (SFGAO), change-notification format flags
 * (SHCNF) and change event IDs. These declarations only provide values; no native function is
 * called in these lines.
 */
using InstallerCommon;
using Microsoft.Win32;
using System;

namespace drive_installer.services {
    /// <summary>
    /// Every member is a single distinct bit, so options combine with |. For example,
    /// REPLACE_EXISTING | WRITE_THROUGH is 0x9.
    /// </summary>
    [Flags()]
    enum MoveFileFlags : int {
        MOVEFILE_REPLACE_EXISTING               = 0x00000001,
        MOVEFILE_COPY_ALLOWED                   = 0x00000002,
        MOVEFILE_DELAY_UNTIL_REBOOT             = 0x00000004,
        MOVEFILE_WRITE_THROUGH                  = 0x00000008,
        MOVEFILE_CREATE_HARDLINK                = 0x00000010,
        MOVEFILE_FAIL_IF_NOT_TRACKABLE          = 0x00000020
    };

    // ================================================================
    // Structures used by the P/Invoke calls
    // ================================================================

    static class windows_structures {

        /// <summary>
        /// The uint backing type lets 0x80000000 be a member, since that value does not fit in a
        /// signed int.
        /// </summary>
        [Flags]
        public enum SFGAO : uint {
            SFGAO_CANCOPY = 0x00000001,
            SFGAO_CANMOVE = 0x00000002,
            SFGAO_CANLINK = 0x00000004,
            SFGAO_CANRENAME = 0x00000010,
            SFGAO_CANDELETE = 0x00000020,
            SFGAO_HASPROPSHEET = 0x00000040,
            SFGAO_DROPTARGET = 0x00000100,
            /// <summary>
            /// 0x177 is the OR of the seven capability bits above:
            /// 0x1|0x2|0x4|0x10|0x20|0x40|0x100.
            /// </summary>
            SFGAO_CAPABILITYMASK = 0x00000177,
            SFGAO_GHOSTED = 0x00008000,
            SFGAO_LINK = 0x00010000,
            SFGAO_SHARE = 0x00020000,
            SFGAO_READONLY = 0x00040000,
            /// <summary>
            /// 0xFC000 covers bits 14 to 19, which include GHOSTED, LINK, SHARE and READONLY.
            /// </summary>
            SFGAO_DISPLAYATTRMASK = 0x000FC000,
            SFGAO_FILESYSANCESTOR = 0x10000000,
            SFGAO_FOLDER = 0x20000000,
            SFGAO_FILESYSTEM = 0x40000000,
            /// <summary>
            /// Shares its value with SFGAO_CONTENTSMASK, so when these values are formatted or
            /// parsed by name the two names cannot be told apart.
            /// </summary>
            SFGAO_HASSUBFOLDER = 0x80000000,
            SFGAO_CONTENTSMASK = 0x80000000,
            SFGAO_VALIDATE = 0x01000000,
            SFGAO_REMOVABLE = 0x02000000,
            SFGAO_COMPRESSED = 0x04000000,
            SFGAO_STORAGE = 0x00000008,
            SFGAO_STORAGEANCESTOR = 0x00800000
        }

        public enum SHCNF {
            SHCNF_IDLIST = 0x0000,
            SHCNF_PATHA = 0x0001,
            SHCNF_PRINTERA = 0x0002,
            SHCNF_DWORD = 0x0003,
            SHCNF_PATHW = 0x0005,
            SHCNF_PRINTERW = 0x0006,
            /// <summary>
            /// The format kinds 0x0 to 0x6 fit in the low byte that SHCNF_TYPE masks. FLUSH and
            /// FLUSHNOWAIT sit above it, so one kind can be OR'd with one flush flag, for example
            /// SHCNF_PATHW | SHCNF_FLUSH = 0x1005.
            /// </summary>
            SHCNF_TYPE = 0x00FF,
            SHCNF_FLUSH = 0x1000,
            SHCNF_FLUSHNOWAIT = 0x2000
        }

        /// <summary>
        /// The long backing type holds SHCNE_INTERRUPT, 0x80000000, which is outside the range of
        /// int.
        /// </summary>
        public enum SHChangeNotifyEventID : long {
            SHCNE_ALLEVENTS = 0x7FFFFFFF,
            SHCNE_ASSOCCHANGED = 0x08000000,
            SHCNE_ATTRIBUTES = 0x00000800,
            SHCNE_CREATE = 0x00000002,
            SHCNE_DELETE = 0x00000004,
            /// <summary>
            /// 0x2381F is RENAMEITEM, CREATE, DELETE, MKDIR and RMDIR (0x1F), plus ATTRIBUTES
            /// 0x800, UPDATEDIR 0x1000, UPDATEITEM 0x2000 and RENAMEFOLDER 0x20000.
            /// </summary>
            SHCNE_DISKEVENTS = 0x0002381F,
            SHCNE_DRIVEADD = 0x00000100,
            SHCNE_DRIVEADDGUI = 0x00010000,
            SHCNE_DRIVEREMOVED = 0x00000080,
            SHCNE_EXTENDED_EVENT = 0x04000000,
            SHCNE_FREESPACE = 0x00040000,
            /// <summary>
            /// 0x0C0581E0 combines the media and drive add/remove bits (0x1E0), UPDATEIMAGE 0x8000,
            /// DRIVEADDGUI 0x10000, FREESPACE 0x40000, EXTENDED_EVENT and ASSOCCHANGED.
            /// </summary>
            SHCNE_GLOBALEVENTS = 0x0C0581E0,
            SHCNE_INTERRUPT = 0x80000000,
            SHCNE_MEDIAINSERTED = 0x00000020,
            SHCNE_MEDIAREMOVED = 0x00000040,
            SHCNE_MKDIR = 0x00000008,
            SHCNE_NETSHARE = 0x00000200,
            SHCNE_NETUNSHARE = 0x00000400,
            SHCNE_RENAMEFOLDER = 0x00020000,
            SHCNE_RENAMEITEM = 0x00000001,
            SHCNE_RMDIR = 0x00000010,
            SHCNE_SERVERDISCONNECT = 0x00004000,
            SHCNE_UPDATEDIR = 0x00001000,
            SHCNE_UPDATEIMAGE = 0x00008000,
            SHCNE_UPDATEITEM = 0x00002000,

            CSIDL_DRIVES = 0x0011
        }
    }
}
