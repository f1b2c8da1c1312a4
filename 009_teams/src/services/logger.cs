namespace teams.services
{
    /// <summary>
    /// The sync app's operations log. It is InstallerCommon's Logger: update_config takes
    /// "log.path" and "operations.log.enabled", and log() appends a timestamped line.
    /// </summary>
    public class logger : InstallerCommon.Logger
    {
    }
}
