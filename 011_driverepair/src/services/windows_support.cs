namespace drive_repair.services
{
    /// <summary>
    /// Windows helpers of repair.exe: the registry part (update_registry) is
    /// InstallerCommon.WindowsRegistry's; repair.exe uses no other member.
    /// </summary>
    class windows_support : InstallerCommon.WindowsRegistry
    {
    }
}
