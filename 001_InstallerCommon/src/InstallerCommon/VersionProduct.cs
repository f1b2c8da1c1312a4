using System;
using System.IO;

namespace InstallerCommon
{
    public class VersionProduct
    {
        // Hidden file in the root of each sync folder that carries the installed product build.
        public const string SENTINEL_FILE_NAME = ".sentinel";

        /// <summary>
        /// Writes the installed build into the sentinel file of every sync folder that exists.
        /// Returns true when any folder failed; the last failure and the count come back out.
        /// </summary>
        public static bool version_sentinel_file(WindowsRegistry.MountsList mounts, Logger logger, out Exception lastException, out int errorCount)
        {
            lastException = null;
            errorCount = 0;
            string build = new InstallerConfig(Product.Package.BuildConfig.programfiles_install_folder).installVersion.version.ToString();

            foreach (WindowsRegistry.MountItem mount in mounts.syncMountList)
            {
                string localPath = mount.localPath;
                try
                {
                    if (!Directory.Exists(localPath))
                        continue;
                    string sentinel = Path.Combine(localPath, SENTINEL_FILE_NAME);
                    if (File.Exists(sentinel))
                        File.SetAttributes(sentinel, FileAttributes.Normal);
                    File.WriteAllText(sentinel, build);
                    File.SetAttributes(sentinel, FileAttributes.Hidden);
                    logger.log(string.Format("Sentinel File Versioning: [{0}] set to build [{1}]", sentinel, build));
                }
                catch (Exception e)
                {
                    lastException = e;
                    errorCount++;
                    logger.log(string.Format("Sentinel File Versioning: [{0}] failed [{1}]", localPath, e.Message));
                }
            }
            return errorCount > 0;
        }
    }
}
