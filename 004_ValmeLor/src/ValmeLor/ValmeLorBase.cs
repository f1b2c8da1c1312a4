/*
 * Hosts the program as a Windows service and gives it a command-line front end. Main reads
 * config.json from the entry assembly's folder, takes one namespace from it, and copies the
 * service name and display name into ValmeLorInstaller's static fields. It does this before it
 * either runs the service or handles -install, -uninstall or -test. The ServiceBase overrides log
 * each control event and route start and stop into Lifecycle. The static helpers drive the
 * minifilter through net.exe and fltmc.exe, and they report failures through the log and a bool
 * rather than by throwing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Diagnostics;
using System.ComponentModel;
using System.Configuration.Install;

namespace ValmeLor
{

    class ValmeLorBase : ServiceBase
    {
        /// <summary>
        /// Turns on power, session, shutdown and stop notifications but not pause/continue. Event
        /// log writes go to the Application log under a source named after the service.
        /// </summary>
        public ValmeLorBase(string service_name)
        {
            this.ServiceName = service_name;
            this.EventLog.Source = service_name;
            this.EventLog.Log = "Application";

            this.CanHandlePowerEvent = true;
            this.CanHandleSessionChangeEvent = true;
            this.CanPauseAndContinue = false;
            this.CanShutdown = true;
            this.CanStop = true;

            // Creating an event source requires rights to write to the registry, and the new
            // source is registered with the Application log set above.
            if (!EventLog.SourceExists(service_name))
                EventLog.CreateEventSource(service_name, "Application");
        }

        static void Main(string[] args)
        {
            // read in the service name from the config file (so it can be changed without editing the binaries)
            String dir_path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // The path comes from the entry assembly, so config.json is found next to the
            // executable whatever the current working directory is.
            String config_path = Path.Combine(dir_path, "config.json");

            Dictionary<string, object> config_json_dict;
            load_config("win.galmetix.service", config_path, out config_json_dict);
            // load_config returns an empty dictionary when the file is missing or lacks the
            // namespace, and this indexer then throws KeyNotFoundException before any startup
            // logging.
            ValmeLorInstaller.SERVICE_NAME = config_json_dict["service.name"].ToString();
            ValmeLorInstaller.SERVICE_DISPLAY_NAME = config_json_dict["service.name.display"].ToString();

            Logger.log_startup(string.Format("Service Main Entry"));
            Logger.log_startup(string.Format("[{0}]", ValmeLorInstaller.SERVICE_NAME)); // log again here in case the dll is referenced instead of the above
            Logger.log_startup(string.Format("Service User: {0}\\{1}", Environment.UserDomainName, Environment.UserName));

            // With no arguments the process is assumed to be launched by the service control
            // manager. ServiceBase.Run blocks until the service stops.
            if (args.Length == 0)
            {
                // Logger.log_event was throwing an exception when trying to write to the event log
                Logger.log_startup("Normal Startup of the service");
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new ValmeLorBase(ValmeLorInstaller.SERVICE_NAME) };
                ServiceBase.Run(ServicesToRun);
            }
            else
            {
                switch (args[0])
                {
                    case "-install":
                        Logger.log_startup("-install : Installing the service");
                        ServiceLib.install_service(ValmeLorInstaller.SERVICE_NAME);
                        break;
                    case "-uninstall":
                        Logger.log_startup("-uninstall: Removing the service");
                        // The service is stopped before it is uninstalled.
                        ServiceLib.stop_service(ValmeLorInstaller.SERVICE_NAME);
                        ServiceLib.uninstall_service(ValmeLorInstaller.SERVICE_NAME);
                        break;
                    case "-test":
                        Logger.log_startup("-test: Testing the service");
                        // Runs the same startup as OnStart, but in the console process without the
                        // service control manager.
                        Lifecycle.startup();
                        break;
                    default:
                        Logger.log_startup("Not implemented " + args[0]);
                        // An unknown switch is logged and then ends Main with an exception.
                        throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Like OnStop and OnShutdown, this calls Lifecycle.shutdown. If shutdown throws,
        /// base.Dispose is skipped, and the exception is reported and swallowed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                Logger.log_ops("service Dispose");
                Lifecycle.shutdown();
                base.Dispose(disposing);
            }
            catch (Exception ex)
            {
                support.sentry.SendErrorToSentry(ex, "ValmeLor", "Unexpected exception in Dispose()");
                ValmeLor.Logger.log_error("Dispose Unexpected Exception : " + ex.Message);
                ValmeLor.Logger.log_error("Stack Trace : " + ex.StackTrace);
            }
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                Logger.log_startup("service OnStart");

                // Lifecycle.startup runs before base.OnStart, so a failure here never reaches the
                // base handler.
                Lifecycle.startup();
                base.OnStart(args);
            }
            catch (Exception ex_startup)
            {
                // After a failed start the partly started components are shut down, with a
                // two-second pause before logging. The exception is thrown again so the service
                // control manager sees the start fail.
                Lifecycle.shutdown();
                System.Threading.Thread.Sleep(2000);
                ValmeLor.Logger.log_error("OnStart Unexpected Exception : " + ex_startup.Message);
                ValmeLor.Logger.log_error("Stack Trace : " + ex_startup.StackTrace);
                throw ex_startup;
            }
        }

        protected override void OnStop()
        {
            try
            {
                Logger.log_ops("service OnStop");
                Lifecycle.shutdown();
                base.OnStop();
            }
            catch (Exception ex)
            {
                // Stop errors are reported and swallowed, so OnStop itself never throws.
                support.sentry.SendErrorToSentry(ex, "ValmeLor", "Unexpected exception in OnStop()");
                ValmeLor.Logger.log_error("OnStop Unexpected Exception : " + ex.Message);
                ValmeLor.Logger.log_error("Stack Trace : " + ex.StackTrace);
            }
        }

        protected override void OnPause()
        {
            try
            {
                Logger.log_ops("service OnPause");
                base.OnPause();
            }
            catch (Exception ex)
            {
                support.sentry.SendErrorToSentry(ex, "ValmeLor", "Unexpected exception in OnPause()");
                ValmeLor.Logger.log_error("OnPause Unexpected Exception : " + ex.Message);
                ValmeLor.Logger.log_error("Stack Trace : " + ex.StackTrace);
            }
        }

        protected override void OnContinue()
        {
            try
            {
                Logger.log_ops("service OnContinue");
                base.OnContinue();
            }
            catch (Exception ex)
            {
                support.sentry.SendErrorToSentry(ex, "ValmeLor", "Unexpected exception in OnContinue()");
                ValmeLor.Logger.log_error("OnContinue Unexpected Exception : " + ex.Message);
                ValmeLor.Logger.log_error("Stack Trace : " + ex.StackTrace);
            }
        }

        protected override void OnShutdown()
        {
            try
            {
                Logger.log_ops("service OnShutdown");
                Lifecycle.shutdown();
                base.OnShutdown();
            }
            catch (Exception ex)
            {
                support.sentry.SendErrorToSentry(ex, "ValmeLor", "Unexpected exception in OnShutdown()");
                ValmeLor.Logger.log_error("OnShutdown Unexpected Exception : " + ex.Message);
                ValmeLor.Logger.log_error("Stack Trace : " + ex.StackTrace);
            }
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            try
            {
                Logger.log_ops("service OnPowerEvent");
                // Unlike the stop and pause handlers, the power and session handlers rethrow after
                // reporting.
                return base.OnPowerEvent(powerStatus);
            }
            catch (Exception ex)
            {
                support.sentry.SendErrorToSentry(ex, "ValmeLor", "Unexpected exception in OnPowerEvent()");
                ValmeLor.Logger.log_error("OnPowrEvent Unexpected Exception : " + ex.Message);
                ValmeLor.Logger.log_error("Stack Trace : " + ex.StackTrace);
                throw;
            }
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            try
            {
                Logger.log_ops("service OnSessionChange");
                base.OnSessionChange(changeDescription);
            }
            catch (Exception ex)
            {
                support.sentry.SendErrorToSentry(ex, "ValmeLor", "Unexpected exception in OnSessionChange()");
                ValmeLor.Logger.log_error("OnSessionChange Unexpected Exception : " + ex.Message);
                ValmeLor.Logger.log_error("Stack Trace : " + ex.StackTrace);
                throw;
            }
        }

        protected override void OnCustomCommand(int command)
        {
            try
            {
                // Custom command codes come from the service control manager. Only 178 acts, by
                // reloading the path filters; 144 and 177 are only logged, and any other code is
                // logged as invalid.
                switch (command)
                {
                    case 144:
                        Logger.log_ops("ValmeLor pinged.");
                        break;
                    case 177:
                        Logger.log_ops("177 internal command [access control list reload]");
                        break;
                    case 178:
                        //rereading filter files config.json command [reload.filters]
                        PathRuleController.load_filters_json();
                        Logger.log_ops("178 internal command [filtering.jsons reload]");
                        break;
                    default:
                        Logger.log_ops("Invalid command request : " + command);
                        break;
                }
            }
            catch (Exception ex)
            {
                support.sentry.SendErrorToSentry(ex, "ValmeLor", "Unexpected exception in OnCustomCommand()");
                ValmeLor.Logger.log_error("Unexpected Exception in OnCustomCommand(" + command + ") : " + ex.Message);
                ValmeLor.Logger.log_error("Stack Trace : " + ex.StackTrace);
            }

            // Runs after the try/catch, so the base handler is called even when the command
            // handler failed.
            base.OnCustomCommand(command);
        }

        /// <summary>
        /// With UseShellExecute on, process_path is opened through the shell. The method returns as
        /// soon as the process starts, without waiting for it or checking its exit.
        /// </summary>
        public static void start_update_process(string process_path)
        {
            Process p = new Process();
            p.StartInfo.UseShellExecute = true;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.FileName = process_path;
            p.Start();
        }

        /// <summary>
        /// The result comes only from the start step, so a failed stop is visible only in the log.
        /// </summary>
        public static bool ResetMinifilter(string syncmf_name)
        {
            stop_minifilter(syncmf_name);
            System.Threading.Thread.Sleep(2000);
            return StartMinifilter(syncmf_name);
        }

        /// <summary>
        /// Returns true when net start exits with 0, or when fltmc lists the driver afterwards.
        /// Every other outcome, including any exception, returns false.
        /// </summary>
        public static bool StartMinifilter(string syncmf_name)
        {
            // start process
            try
            {
                Process p = new Process();
                p.StartInfo.UseShellExecute = true;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.FileName = "net.exe";
                p.StartInfo.Arguments = string.Format("start {0}", syncmf_name);
                p.Start();
                // The method blocks until net.exe exits, so the exit code is final when it is
                // read.
                p.WaitForExit();
                int exit_code = p.ExitCode;
                p.Dispose();
                if (exit_code == 0)
                {
                    ValmeLor.Logger.log_ops(string.Format("filter driver {0} started", syncmf_name));
                    return true;
                }
                else
                {
                    // might have failed to start because it is already started...
                    // check the list of active filter drivers here...
                    bool found_in_list = false;
                    System.Diagnostics.ProcessStartInfo start_info = new System.Diagnostics.ProcessStartInfo();
                    start_info.CreateNoWindow = true;
                    // Redirecting standard output requires UseShellExecute to be false.
                    start_info.UseShellExecute = false;
                    start_info.WindowStyle = ProcessWindowStyle.Hidden;
                    start_info.FileName = @"fltmc.exe";
                    start_info.RedirectStandardOutput = true;
                    string command_output = "";

                    using (Process process = System.Diagnostics.Process.Start(start_info))
                    {
                        using (StreamReader reader = process.StandardOutput)
                        {
                            command_output += reader.ReadToEnd();
                        }
                    }

                    if (command_output != "")
                    {
                        // Splitting on carriage returns leaves each following line starting with a
                        // line feed, which does not affect the Contains test.
                        string[] lines = command_output.Split('\r');
                        foreach (string line in lines)
                        {
                            // Contains is a substring test. For example, with a name of "flt", a
                            // line listing "fltX" also counts as a match.
                            if (line.Contains(syncmf_name))
                            {
                                found_in_list = true;
                                ValmeLor.Logger.log_ops(string.Format("filter driver {0} already running [fltmc verified]", syncmf_name));
                                return true;
                            }
                        }
                    }

                    // unable to start or verify in list
                    if (!found_in_list)
                    {
                        // Reached only when net start failed and no fltmc line named the driver.
                        // The fltmc output is logged to both the error and ops logs.
                        string err_msg = string.Format("Assert: Unable to start {0} filter driver [exit_code:{1}] [fltmc:{2}]", syncmf_name, exit_code, command_output);
                        ValmeLor.Logger.log_error(err_msg);
                        ValmeLor.Logger.log_ops(err_msg);
                    }
                }
            }
            catch (Exception ex)
            {
                support.sentry.SendErrorToSentry(ex, "ValmeLor", "Unexpected exception in start_minifilter() at net start");
                ValmeLor.Logger.log_error("Unexpected Exception in start_minifilter when issuing net start : " + ex.Message);
                ValmeLor.Logger.log_error("Stack Trace : " + ex.StackTrace);
            }
            return false;
        }

        /// <summary>
        /// Never throws and returns nothing. The outcome is visible only in the log, based on
        /// net.exe's exit code.
        /// </summary>
        public static void stop_minifilter(string syncmf_name)
        {
            try
            {
                // stop process
                Process p = new Process();
                p.StartInfo.UseShellExecute = true;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                p.StartInfo.FileName = "net.exe";
                p.StartInfo.Arguments = string.Format("stop {0}", syncmf_name);
                p.Start();
                p.WaitForExit();
                int exit_code = p.ExitCode; // this is the combination of other errors - exit(2) could indicate another type of NOT_STARTED than our service
                p.Dispose();

                // Exit code 2 is logged as "not running" and 0 as stopped. Any other code is
                // logged as an error with its value.
                if (exit_code == 2)
                    Logger.log_ops(string.Format("{0} not running", syncmf_name));
                else if (exit_code == 0)
                    Logger.log_ops(string.Format("{0} stopped", syncmf_name));
                else
                    Logger.log_ops(string.Format("Error stopping {0} [exit_code:{1}]", syncmf_name, exit_code));
            }
            catch (Exception ex)
            {
                support.sentry.SendErrorToSentry(ex, "ValmeLor", "Unexpected exception in stop_minifilter() at net stop");
                ValmeLor.Logger.log_error("Unexpected Exception in stop_minifilter when issuing net stop : " + ex.Message);
                ValmeLor.Logger.log_error("Stack Trace : " + ex.StackTrace);
            }
        }

        // read in a single configuration namespace, and return that config
        public static void load_config(string config_namespace, string config_json_path, out Dictionary<string, object> config_json_dict)
        {
            // Assigned before the try, so the out value is an empty dictionary, never null, when
            // any later step fails.
            config_json_dict = new Dictionary<string, object>();
            try
            {
                // read from the config.json
                string config_str = "";
                // The file is opened read-only with FileShare.Read, so other readers are not
                // blocked while it is loaded.
                using (var sm = new FileStream(config_json_path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (var reader = new StreamReader(sm))
                    {
                        config_str = reader.ReadToEnd();
                    }
                }

                // get the config namespace that we are interested in reading
                JavaScriptSerializer jo = new JavaScriptSerializer();
                // Without this, JavaScriptSerializer refuses input longer than its default maximum
                // JSON length.
                jo.MaxJsonLength = int.MaxValue; // remove the 4k char limit on max config file size
                // JavaScriptSerializer turns JSON objects into Dictionary<string, object>, so the
                // cast below works only when the namespace holds an object. An array or scalar
                // makes the cast throw, and the catch leaves the empty dictionary.
                var json_data = jo.Deserialize<Dictionary<string, object>>(config_str);
                object o = null;
                if (json_data.TryGetValue(config_namespace, out o))
                    config_json_dict = (Dictionary<string, object>)o;
            }
            catch (Exception)
            {
                // a missing or unreadable config leaves the returned config empty
            }
        }


    }

    /// <summary>
    /// RunInstaller(true) marks this class as the installer that installer tools pick up from the
    /// assembly.
    /// </summary>
    [RunInstaller(true)]
    public class ValmeLorInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// These stay empty strings until Main assigns them from config.json, and the installer
        /// constructor copies whatever value they hold at that moment.
        /// </summary>
        public static String SERVICE_NAME = "";
        public static String SERVICE_DISPLAY_NAME = "";

        public ValmeLorInstaller()
        {
            Logger.log_startup("ValmeLorInstaller() start");
            var process_installer = new ServiceProcessInstaller();
            var service_installer = new ServiceInstaller();

            // Runs the service as LocalSystem, so no user name or password is stored. Automatic
            // start launches it at boot.
            process_installer.Account = ServiceAccount.LocalSystem;
            process_installer.Username = null;
            process_installer.Password = null;
            service_installer.DisplayName = ValmeLorInstaller.SERVICE_DISPLAY_NAME;
            service_installer.StartType = ServiceStartMode.Automatic;
            // must be the same as what was set in Program's constructor
            service_installer.ServiceName = ValmeLorInstaller.SERVICE_NAME;
            this.Installers.Add(process_installer);
            this.Installers.Add(service_installer);
            ValmeLor.Logger.log_startup("ValmeLorInstaller() completed");
        }
    }

}
