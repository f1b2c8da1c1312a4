/*
 * Two build numbers stored as strings; AutoUpdateData serializes this shape to JSON.
 */
namespace InstallerCommon
{
    public class AutoUpdateProgramData
    {
        public string buildNbr;
        public string pendingInstallBuildNbr;

        public AutoUpdateProgramData()
        {
        }
    }
}
