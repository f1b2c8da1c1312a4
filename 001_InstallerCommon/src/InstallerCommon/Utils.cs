using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceProcess;
using Microsoft.Win32;

namespace InstallerCommon
{
    /// <summary>
    /// Process, service, build number and local HTTP helpers shared by the installers and apps.
    /// </summary>
    public static class Utils
    {
        private static readonly Random random = new Random();

        /// <summary>
        /// Ends every process with this name (".exe" dropped) and waits up to 15 seconds for each.
        /// Returns how many ended.
        /// </summary>
        public static int stop_process(string exeName)
        {
            int number_killed = 0;
            foreach (Process process in Process.GetProcessesByName(process_name(exeName)))
            {
                try
                {
                    process.Kill();
                    if (process.WaitForExit(15 * 1000))
                        number_killed++;
                }
                catch (Exception) { }
            }
            return number_killed;
        }

        public static int start_process(string path, string workDir, string args, bool runAsAdmin, bool waitForCompletion)
        {
            return start_process(path, workDir, args, runAsAdmin, waitForCompletion, out _);
        }

        /// <summary>
        /// Starts the program hidden. Returns 0 once it started, or its exit code when waiting for
        /// it; -1 when it could not be started. output holds what it wrote to stderr, or the start
        /// error, else null.
        /// </summary>
        public static int start_process(string path, string workDir, string args, bool runAsAdmin, bool waitForCompletion, out string output)
        {
            output = null;
            try
            {
                using (Process process = new Process())
                {
                    if (runAsAdmin)
                        process.StartInfo.Verb = "runas";
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo.FileName = path;
                    if (args != null)
                        process.StartInfo.Arguments = args;
                    if (workDir != null)
                        process.StartInfo.WorkingDirectory = workDir;
                    process.StartInfo.RedirectStandardError = waitForCompletion;
                    process.Start();

                    if (!waitForCompletion)
                        return 0;

                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (!string.IsNullOrEmpty(error))
                        output = error;
                    return process.ExitCode;
                }
            }
            catch (Exception e)
            {
                output = e.Message;
                return -1;
            }
        }

        public static bool is_running(string exeName)
        {
            return Process.GetProcessesByName(process_name(exeName)).Length > 0;
        }

        /// <summary>The packaged python programs run under their own exe name.</summary>
        public static bool is_python_package_running(string exeName)
        {
            return is_running(exeName);
        }

        /// <summary>Only processes in the current user's session count.</summary>
        public static bool is_user_process_running(string exeName)
        {
            int session = Process.GetCurrentProcess().SessionId;
            foreach (Process process in Process.GetProcessesByName(process_name(exeName)))
            {
                if (process.SessionId == session)
                    return true;
            }
            return false;
        }

        /// <summary>True when the Windows service (name without ".exe") is running.</summary>
        public static bool ping_service(string serviceName)
        {
            try
            {
                using (ServiceController service = new ServiceController(process_name(serviceName)))
                    return service.Status == ServiceControllerStatus.Running;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>GET {url}/sync/v2/ping; true on 200.</summary>
        public static bool PingDaemon(string baseUrl)
        {
            return http_get_ok(baseUrl + "/sync/v2/ping");
        }

        /// <summary>GET {url}/v2/shutdown: asks a partner app to exit; true on 200.</summary>
        public static bool ShutdownApplication(string baseUrl)
        {
            return http_get_ok(baseUrl + "/v2/shutdown");
        }

        /// <summary>
        /// The installed build is the highest numeric folder under packagePath; the GalmeTix build is
        /// read from buildnum.txt in its galmeTixFolder. False when no build folder exists.
        /// </summary>
        public static bool GetInstalledBuild(string packagePath, string galmeTixFolder, Logger log, out int majorBuild, out int galmeTixBuild)
        {
            majorBuild = 0;
            galmeTixBuild = 0;
            if (!Directory.Exists(packagePath))
                return false;

            foreach (string folder in Directory.GetDirectories(packagePath))
            {
                if (int.TryParse(Path.GetFileName(folder), out int build) && build > majorBuild)
                    majorBuild = build;
            }
            if (majorBuild == 0)
                return false;

            Product.Package.ProductPackage.GetBuildnum(Path.Combine(packagePath, majorBuild.ToString(), galmeTixFolder), out galmeTixBuild);
            if (log != null)
                log.log(string.Format("Installed build [{0}] [{1}] in [{2}]", majorBuild, galmeTixBuild, packagePath));
            return true;
        }

        /// <summary>Reads buildnum.txt in the distribution folder.</summary>
        public static bool get_distribution_buildnum(string folder, Logger log, out int build)
        {
            bool found = Product.Package.ProductPackage.GetBuildnum(folder, out build);
            if (log != null)
                log.log(string.Format("Distribution build [{0}] in [{1}] [{2}]", build, folder, found ? "found" : "missing"));
            return found;
        }

        public static string FormatOutput(string json)
        {
            return ApplicationConfig.FormatOutput(json);
        }

        /// <summary>
        /// Adds the \\?\ prefix that lifts the MAX_PATH limit (\\?\UNC\ for shares); offset is the
        /// number of characters added.
        /// </summary>
        public static string GetLongPath(string path, out int offset)
        {
            offset = 0;
            if (path.StartsWith(@"\\?\"))
                return path;
            if (path.StartsWith(@"\\"))
            {
                offset = @"\\?\UNC".Length - 1;
                return @"\\?\UNC\" + path.Substring(2);
            }
            offset = @"\\?\".Length;
            return @"\\?\" + path;
        }

        public static long to_epoch(DateTime time)
        {
            return (long)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>A TCP port on 127.0.0.1 that is free now.</summary>
        public static int get_random_port()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static int get_random_int()
        {
            lock (random)
                return random.Next(1, int.MaxValue);
        }

        public static string get_current_user()
        {
            return WindowsIdentity.GetCurrent().Name;
        }

        /// <summary>Ends Explorer and starts it again so that it reloads its extensions.</summary>
        public static void restart_explorer()
        {
            stop_process("explorer.exe");
            start_process("explorer.exe", null, null, false, false);
        }

        /// <summary>.NET Framework 4.6.2 or later: NDP v4 Full Release 394802 and up.</summary>
        public static bool is_dot_net_462_installed()
        {
            using (RegistryKey ndp = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
            {
                object release = ndp == null ? null : ndp.GetValue("Release");
                return release != null && Convert.ToInt32(release) >= 394802;
            }
        }

        private static string process_name(string exeName)
        {
            return exeName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exeName.Substring(0, exeName.Length - 4) : exeName;
        }

        private static bool http_get_ok(string url)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    return response.StatusCode == HttpStatusCode.OK;
            }
            catch (WebException)
            {
                return false;
            }
        }
    }
}
