/*
 * Mirrors the Win32 MoveFileEx flag values; with [Flags] they combine bitwise, so
 * MOVEFILE_REPLACE_EXISTING | MOVEFILE_DELAY_UNTIL_REBOOT is 0x5.
 */
using InstallerCommon;
using Microsoft.Win32;
using Product.Package;
using System;
using System.Security.Cryptography;


namespace drive_uninstaller.services
{
    [Flags]
    internal enum MoveFileFlags
    {
        MOVEFILE_REPLACE_EXISTING = 0x00000001
        , MOVEFILE_COPY_ALLOWED = 0x00000002
        , MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004
        , MOVEFILE_WRITE_THROUGH = 0x00000008
        , MOVEFILE_CREATE_HARDLINK = 0x00000010
        , MOVEFILE_FAIL_IF_NOT_TRACKABLE = 0x00000020
    }

}
