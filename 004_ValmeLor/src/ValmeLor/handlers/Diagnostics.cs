/*
 * Builds a diagnostics zip of log files. send_logs copies each file whose name contains ".log" or
 * ends with ".json" from the service log folder, from the Installer folder two levels above it
 * and, when operations.start.sync.daemon is true, from the daemon data folder into subfolders of a
 * new temp folder, zips them, and copies the zip to the requested folder. The paths and the daemon
 * flag come from update_config, which must be called first.
 */
namespace ValmeLor.handlers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;

    using SharpRaven.Data;

    using FolderProcessing = InstallerCommon.FolderProcessing;

    using ValmeLor.support;

    /// <summary>
    ///  Package Logs into a compressed archive in a result folder
    /// </summary>
    class Diagnostics
    {
        /// <summary>
        /// Root of the service logs, set by update_config; empty until then.
        /// </summary>
        private static string logPath = "";

        /// <summary>
        /// Copied from operations.start.sync.daemon; when true, send_logs also collects the daemon
        /// data folder.
        /// </summary>
        private static bool sync_daemon_admin = false;
        private static string sync_daemon_path = null;
        private static string sync_daemon_data_path = null;
        /// <summary>
        /// Collect the service, installer and sync daemon log files into a zip archive
        /// </summary>
        /// <param name="resultPath">folder path for the diagnostics output</param>
        /// <returns>logs zip file in the result path</returns>
        public static bool send_logs(string resultPath)
        {
            Logger.log_ops(string.Format("Diagnostics Logs: Processing log files:"));
            // Each call works in a new randomly named folder under the system temp path, so files
            // from earlier runs cannot collide with it.
            string log_archive_path = Path.Combine(
                Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(log_archive_path);
            string log_file_path = Path.Combine(log_archive_path, string.Format("admin_logs.zip"));
            // Only the logs folder is zipped; admin_logs.zip is written beside it, outside the
            // folder being archived.
            string working_path = Path.Combine(log_archive_path, string.Format("logs"));
            // Subfolder names inside the archive: service logs go to GalmeTix, daemon data to Sync
            // and installer logs to Installer.
            string fileserver_path = Path.Combine(working_path, string.Format("GalmeTix"));
            string lanvanix_path = Path.Combine(working_path, string.Format("Sync"));
            string installer_path = Path.Combine(working_path, string.Format("Installer"));
            try
            {
                // Both of these sections run on every call; only the daemon section depends on
                // configuration.
                bool _LOGS_FILESERVER = true;
                bool _LOGS_INSTALLER = true;
                if (_LOGS_FILESERVER)
                {
                    Dictionary<string, List<FolderProcessing.ChildFile>> data = new Dictionary<string,List<FolderProcessing.ChildFile>>();
                    FolderProcessing fileserver_logs = new FolderProcessing(logPath);
                    fileserver_logs.get_children(true, data);
                    foreach (string _parent_folder in data.Keys)
                    {
                        List<FolderProcessing.ChildFile> _children = data[_parent_folder];
                        foreach (FolderProcessing.ChildFile _child_file in _children)
                        {
                            // Contains matches ".log" anywhere in the name, so rotated names such
                            // as app.log.1 are included, while JSON files must end in ".json".
                            if (_child_file.file_name.Contains(".log") || _child_file.file_name.EndsWith(".json"))
                            {
                                // The copy keeps the file's path below the source root by
                                // replacing that root, wherever it occurs in the path, with the
                                // archive folder. Example: logPath C:\L and file C:\L\sub\a.log
                                // copy to fileserver_path\sub\a.log.
                                string copy_path = _child_file.file_path.Replace(logPath, fileserver_path);
                                if (!Directory.Exists(Path.GetDirectoryName(copy_path))) Directory.CreateDirectory(Path.GetDirectoryName(copy_path));
                                try
                                {
                                    // A failed copy is logged and reported, and collection goes on
                                    // with the next file.
                                    File.Copy(_child_file.file_path, copy_path);
                                    Logger.log_ops(string.Format("\t [{0}]", _child_file.file_path));
                                }
                                catch (Exception ex)
                                {
                                    string _msg = string.Format("\t Unexpected Exception Copying Log File [{0} ==> {1}] [{2}]", _child_file.file_path, copy_path, ex.Message);
                                    Logger.log_error(_msg);
                                    sentry.SendErrorToSentry(ex, "Diagnostics", _msg);
                                }
                            }
                        }
                    }
                }
                if (_LOGS_INSTALLER)
                {
                    // Two levels above logPath: for C:\Data\App\Logs this is C:\Data\Installer.
                    string installer_log_path = Path.Combine(
                        Path.GetDirectoryName(Path.GetDirectoryName(logPath)), "Installer");

                    Dictionary<string, List<FolderProcessing.ChildFile>> data = new Dictionary<string, List<FolderProcessing.ChildFile>>();
                    FolderProcessing daemon_installer_logs = new FolderProcessing(installer_log_path);
                    daemon_installer_logs.get_children(true, data);
                    foreach (string _parent_folder in data.Keys)
                    {
                        List<FolderProcessing.ChildFile> _children = data[_parent_folder];
                        foreach (FolderProcessing.ChildFile _child_file in _children)
                        {
                            if (_child_file.file_name.Contains(".log") || _child_file.file_name.EndsWith(".json"))
                            {
                                string copy_path = _child_file.file_path.Replace(installer_log_path, installer_path);
                                if (!Directory.Exists(Path.GetDirectoryName(copy_path))) Directory.CreateDirectory(Path.GetDirectoryName(copy_path));
                                try
                                {
                                    File.Copy(_child_file.file_path, copy_path);
                                    Logger.log_ops(string.Format("\t [{0}]", _child_file.file_path));
                                }
                                catch (Exception ex)
                                {
                                    string _msg = string.Format("\t Unexpected Exception Copying Log File [{0} ==> {1}] [{2}]", _child_file.file_path, copy_path, ex.Message);
                                    Logger.log_error(_msg);
                                    sentry.SendErrorToSentry(ex, "Diagnostics", _msg);

                                }
                            }
                        }
                    }
                }
                // Collected only when the daemon flag from configuration is true.
                if (sync_daemon_admin)
                {
                    Dictionary<string, List<FolderProcessing.ChildFile>> data = new Dictionary<string, List<FolderProcessing.ChildFile>>();
                    FolderProcessing sync_daemon_logs = new FolderProcessing(sync_daemon_data_path);
                    sync_daemon_logs.get_children(true, data);
                    foreach (string _parent_folder in data.Keys)
                    {
                        List<FolderProcessing.ChildFile> _children = data[_parent_folder];
                        foreach (FolderProcessing.ChildFile _child_file in _children)
                        {
                            if (_child_file.file_name.Contains(".log") || _child_file.file_name.EndsWith(".json"))
                            {
                                string copy_path = _child_file.file_path.Replace(sync_daemon_data_path, lanvanix_path);
                                if (!Directory.Exists(Path.GetDirectoryName(copy_path))) Directory.CreateDirectory(Path.GetDirectoryName(copy_path));
                                try
                                {
                                    File.Copy(_child_file.file_path, copy_path);
                                    Logger.log_ops(string.Format("\t [{0}]", _child_file.file_path));
                                }
                                catch (Exception ex)
                                {
                                    string _msg = string.Format("\t Unexpected Exception Copying Log File [{0} ==> {1}] [{2}]", _child_file.file_path, copy_path, ex.Message);
                                    Logger.log_error(_msg);
                                    sentry.SendErrorToSentry(ex, "Diagnostics", _msg);
                                }
                            }
                        }
                    }
                }
                // If no file was copied, the logs folder was never created, so CreateFromDirectory
                // throws and the outer catch makes the method return false.
                ZipFile.CreateFromDirectory(working_path, log_file_path);
                Logger.log_ops(string.Format("\t Diagnostics Logs: logs zip file created: {0}", log_file_path));
                try
                {
                    if (!Directory.Exists(resultPath)) Directory.CreateDirectory(resultPath);
                    // Copy overwrites an existing admin_logs.zip in resultPath. A failure here is
                    // only logged, and the method still returns true.
                    File.Copy(log_file_path, Path.Combine(resultPath, "admin_logs.zip"), true);
                    Logger.log_ops(string.Format("\t Diagnostics Logs: copied zip file to result path: {0}", resultPath));
                }
                catch (Exception ex)
                {
                    string _msg = string.Format("\t Unexpected Exception Copying zip File [{0} ==> {1}] [{2}]", log_file_path, resultPath, ex.Message);
                    Logger.log_error(_msg);
                    sentry.SendErrorToSentry(ex, "Diagnostics", _msg);
                }
                Logger.log_ops(string.Format("Diagnostics Logs: completed"));
                return true;
            }
            catch (Exception ex)
            {
                // Any failure outside the per-file copies and the final copy, such as creating the
                // temp folder or zipping, lands here and returns false.
                sentry.SendErrorToSentry(ex, "Diagnostics", "Unexpected Error");
                Logger.log_error("Diagnostics Unexpected Error " + ex.Message);
                return false;
            }
        }


        public static void update_config(Dictionary<string, Object> config)
        {
            // Each key must be present, and operations.start.sync.daemon must hold a boxed bool;
            // otherwise the indexer or the cast throws to the caller, and the settings after it
            // are left unchanged.
            logPath = config["log.path"].ToString();
            sync_daemon_admin = (bool)config["operations.start.sync.daemon"];
            sync_daemon_path = config["operations.sync.daemon.path"].ToString();
            sync_daemon_data_path = config["operations.sync.daemon.data.path"].ToString();
        }   // update_config()
    }
}
