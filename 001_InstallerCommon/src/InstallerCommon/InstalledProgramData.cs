/*
 * JSON shape of install_data.json; the constructor creates installInfo, so a fresh record reads as
 * version 0.
 */
namespace InstallerCommon
{
    public class InstalledProgramData
    {
        public InstallInfo installInfo;

        public InstalledProgramData()
        {
            installInfo = new InstallInfo();
        }
    }

    public class InstallInfo
    {
        public string installedVersion;

        public InstallInfo()
        {
        }
    }
}
