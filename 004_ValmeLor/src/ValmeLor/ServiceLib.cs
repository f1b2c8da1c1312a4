using System;
using System.Configuration.Install;
using System.ServiceProcess;

namespace ValmeLor
{
    /// <summary>
    /// Installs, stops and removes this exe as a Windows service (ValmeLorInstaller gives the name,
    /// account and start mode).
    /// </summary>
    static class ServiceLib
    {
        private static string exe_path()
        {
            return typeof(ServiceLib).Assembly.Location;
        }

        public static void install_service(string service_name)
        {
            ManagedInstallerClass.InstallHelper(new string[] { exe_path() });
            Logger.log_startup("service installed [" + service_name + "]");
        }

        public static void stop_service(string service_name)
        {
            try
            {
                using (var sc = new ServiceController(service_name))
                {
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                }
                Logger.log_startup("service stopped [" + service_name + "]");
            }
            catch (Exception e)
            {
                // not installed or not running
                Logger.log_startup("service not stopped [" + service_name + "] [" + e.Message + "]");
            }
        }

        public static void uninstall_service(string service_name)
        {
            ManagedInstallerClass.InstallHelper(new string[] { "/u", exe_path() });
            Logger.log_startup("service uninstalled [" + service_name + "]");
        }
    }
}
