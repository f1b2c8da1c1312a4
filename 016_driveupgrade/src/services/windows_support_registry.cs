namespace drive_upgrade.services
{
    /// <summary>
    /// Windows helpers of upgrade.exe: the registry part (update_registry) is
    /// InstallerCommon.WindowsRegistry's; upgrade.exe uses no other member.
    /// </summary>
    class windows_support : InstallerCommon.WindowsRegistry
    {
    }
}
