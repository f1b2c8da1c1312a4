/*
 * Declares .NET enum copies of Windows shell and file-move constants, so calls can pass typed
 * values instead of bare numbers. SFGAO and MoveFileFlags carry [Flags] and are meant to be
 * combined with |. The two change-notify enums hold single values plus masks built from other
 * members.
 */
using System;

namespace drive_repair.services
{
    internal static class windows_structures
    {
        /// <summary>
        /// Some members share values (CONTENTSMASK with HASSUBFOLDER),
        /// so converting a value to a name may give either name.
        /// </summary>
        [Flags]
        public enum SFGAO : uint
        {
            SFGAO_CANCOPY = 0x1,
            SFGAO_CANMOVE = 0x2,
            SFGAO_CANLINK = 0x4,
            SFGAO_CANRENAME = 0x10,
            SFGAO_CANDELETE = 0x20,
            SFGAO_HASPROPSHEET = 0x40,
            SFGAO_DROPTARGET = 0x100,
            /// <summary>
            /// Union of the seven members above: 0x1+0x2+0x4+0x10+0x20+0x40+0x100 = 0x177.
            /// </summary>
            SFGAO_CAPABILITYMASK = 0x177,
            SFGAO_GHOSTED = 0x8000,
            SFGAO_LINK = 0x10000,
            SFGAO_SHARE = 0x20000,
            SFGAO_READONLY = 0x40000,
            /// <summary>
            /// Covers bits 0x4000 through 0x80000. That takes in GHOSTED, LINK, SHARE and READONLY,
            /// plus two bits that have no member here.
            /// </summary>
            SFGAO_DISPLAYATTRMASK = 0xFC000,
            SFGAO_FILESYSANCESTOR = 0x10000000,
            SFGAO_FOLDER = 0x20000000,
            SFGAO_FILESYSTEM = 0x40000000,
            SFGAO_HASSUBFOLDER = 0x80000000,
            SFGAO_CONTENTSMASK = 0x80000000,
            SFGAO_VALIDATE = 0x1000000,
            SFGAO_REMOVABLE = 0x2000000,
            SFGAO_COMPRESSED = 0x4000000,
            SFGAO_STORAGE = 0x00000008,
            SFGAO_STORAGEANCESTOR = 0x00800000
        }

        /// <summary>
        /// Based on long so that SHCNE_INTERRUPT's 0x80000000 is a valid positive constant, which
        /// an int base could not hold. There is no [Flags], so ToString prints a number for a
        /// combined value unless that value equals a member.
        /// </summary>
        public enum SHChangeNotifyEventID : long
        {
            SHCNE_ALLEVENTS = 0x7FFFFFFF,
            SHCNE_ASSOCCHANGED = 0x08000000,
            SHCNE_ATTRIBUTES = 0x00000800,
            SHCNE_CREATE = 0x00000002,
            SHCNE_DELETE = 0x00000004,
            /// <summary>
            /// Union of RENAMEITEM, CREATE, DELETE, MKDIR and RMDIR (0x1F), ATTRIBUTES, UPDATEDIR
            /// and UPDATEITEM (0x3800), and RENAMEFOLDER (0x20000).
            /// </summary>
            SHCNE_DISKEVENTS = 0x0002381F,
            SHCNE_DRIVEADD = 0x00000100,
            SHCNE_DRIVEADDGUI = 0x00010000,
            SHCNE_DRIVEREMOVED = 0x00000080,
            SHCNE_EXTENDED_EVENT = 0x04000000,
            SHCNE_FREESPACE = 0x00040000,
            /// <summary>
            /// Union of ASSOCCHANGED and EXTENDED_EVENT (0x0C000000), FREESPACE and DRIVEADDGUI
            /// (0x50000), UPDATEIMAGE (0x8000), and DRIVEADD, DRIVEREMOVED, MEDIAREMOVED and
            /// MEDIAINSERTED (0x1E0).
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

        public enum SHCNF : int
        {
            SHCNF_IDLIST = 0x0000,
            SHCNF_PATHA = 0x0001,
            SHCNF_PRINTERA = 0x0002,
            SHCNF_DWORD = 0x0003,
            SHCNF_PATHW = 0x0005,
            SHCNF_PRINTERW = 0x0006,
            /// <summary>
            /// Masks the low byte, which holds one of the type values above. FLUSH and FLUSHNOWAIT
            /// sit above it and can be ORed in, e.g. PATHW | FLUSH = 0x1005.
            /// </summary>
            SHCNF_TYPE = 0x00FF,
            SHCNF_FLUSH = 0x1000,
            SHCNF_FLUSHNOWAIT = 0x2000,
        }
    }

    [Flags]
    internal enum MoveFileFlags
    {
        MOVEFILE_REPLACE_EXISTING = 0x00000001,
        MOVEFILE_COPY_ALLOWED = 0x00000002,
        MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004,
        MOVEFILE_WRITE_THROUGH = 0x00000008,
        MOVEFILE_CREATE_HARDLINK = 0x00000010,
        MOVEFILE_FAIL_IF_NOT_TRACKABLE = 0x00000020
    }
}
