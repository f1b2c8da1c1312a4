using System;
using System.Management;
using InstallerCommon;

namespace drive_installer.controllers
{
    class process_checker
    {
        /// <summary>
        /// The number of processes named process_name ("launch" for launch.exe) owned by user
        /// (DOMAIN\name). 0 when the owners cannot be read.
        /// </summary>
        public static int nbr_processes_running_as_user(string process_name, string user, Logger logger)
        {
            int nbr_processes = 0;
            try
            {
                using (var searcher = new ManagementObjectSearcher(string.Format("SELECT ProcessId FROM Win32_Process WHERE Name = '{0}.exe'", process_name)))
                {
                    foreach (ManagementObject process in searcher.Get())
                    {
                        // GetOwner fills { user, domain } and returns 0 on success.
                        string[] owner = new string[2];
                        if (Convert.ToInt32(process.InvokeMethod("GetOwner", owner)) == 0 &&
                            string.Equals(owner[1] + "\\" + owner[0], user, StringComparison.OrdinalIgnoreCase))
                            nbr_processes++;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.log(string.Format("Process owner lookup failed [{0}]", ex.Message));
                return 0;
            }
            return nbr_processes;
        }
    }
}
