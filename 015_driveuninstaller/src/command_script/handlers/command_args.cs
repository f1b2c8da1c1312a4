/*
 * Uninstalls the minifilter components. default_command force-closes a fixed list of helper
 * processes by name, then runs syncminifilter_uninstall.exe from the entry assembly's folder and
 * waits for it. It ends the process with exit code 0, or with 1 as soon as the helper reports a
 * nonzero code. The static _config dictionary is filled by default_config and then overlaid by
 * optional_config before any command runs. Both outcomes end in Environment.Exit, so
 * default_command never returns normally to the dispatcher.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;

using Microsoft.Win32;

using command_script.services;

namespace command_script.handlers
{
    public static class command_args
    {
        #region defaults

        /// <summary>
        /// Keys are added by default_config, then replaced or added by optional_config, so values
        /// from the optional file win over the defaults.
        /// </summary>
        public static Dictionary<string, object> _config = new Dictionary<string, object>();

        #endregion

        /// <summary>
        /// The message is logged before terminating; Environment.Exit ends the whole process, so
        /// statements after a call to exit never run.
        /// </summary>
        public static void exit(int exit_code, string message)
        {
            logger.log("exit : " + exit_code + " message : " + message);
            System.Environment.Exit(exit_code);
        }


        /// <summary>
        /// Handler for the only dispatched command. syncminifilter_uninstall calls exit(1) itself
        /// when the helper fails, so reaching exit(0) means the helper returned 0.
        /// </summary>
        public static void default_command()
        {
            syncminifilter_uninstall();

            exit(0, "success");
        }

        /// <summary>
        /// Stops any running copies of the listed tools before launching the uninstall helper, then
        /// treats any nonzero helper exit code as fatal.
        /// </summary>
        private static void syncminifilter_uninstall()
        {
            try
            {
                stop_process("install_infinity");
                stop_process("syncmf_register");
                stop_process("syncmf_unregister");
                stop_process("syncminifilter_install");
                stop_process("syncminifilter_uninstall");
                stop_process("syncshell_register");
                stop_process("syncshell_unregister");
            }
            catch (Exception ex)
            {
                // stop_process swallows its own per-process errors, so this catch only sees
                // failures such as enumerating processes; they are logged and the uninstall
                // continues anyway.
                logger.log("Unable to close the running GalmeTix applications.");
                logger.log(ex.ToString());
            }

            logger.log("Beggining minifilter components uninstallation");

            // The helper is looked up beside the running executable, not in the working directory,
            // so both files must sit in the same folder.
            string script_path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string syncminifilter_uninstall_file_path
                = Path.Combine(script_path, "syncminifilter_uninstall.exe");

            // start_process returns 1 when the helper cannot be launched, for example when the
            // file is missing. A launch error therefore ends the run the same way as a failed
            // helper: an exit code of 3 from the helper and a launch exception both lead to
            // exit(1, ...).
            int exit_code = start_process(syncminifilter_uninstall_file_path);
            if (exit_code != 0)
                exit(1, "error unregistering the minifilter components");

            logger.log("Completed minifilter components uninstallation");
        }

        /// <summary>
        /// Runs an executable without a shell or window and blocks with no timeout until it exits,
        /// then returns its exit code. Any exception while starting or waiting is logged and
        /// reported as 1.
        /// </summary>
        private static int start_process(string process_path)
        {
            try
            {
                Process process_object = new Process();
                // With UseShellExecute false, FileName must name an executable file directly; file
                // associations are not resolved.
                process_object.StartInfo.UseShellExecute = false;
                process_object.StartInfo.CreateNoWindow = true;
                process_object.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                process_object.StartInfo.FileName = process_path;

                process_object.Start();
                process_object.WaitForExit();

                int exit_code = process_object.ExitCode;
                process_object.Dispose();
                return exit_code;
            }
            catch (Exception ex)
            {
                logger.log("start_process Unexpected Exception (a) : " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Kills every process whose name equals process_name and returns how many of them exited
        /// within the timeout. Kill failures, such as access denied or a process that already
        /// ended, are swallowed and simply not counted. syncminifilter_uninstall does not use the
        /// returned count.
        /// </summary>
        public static int stop_process(string process_name)
        {
            int stopped = 0;
            int timeout = 15; // seconds
            List<Process> processes_to_kill = new List<Process>();

            Process[] all_processes = Process.GetProcesses();
            foreach (Process process_candidate in all_processes)
            {
                // ProcessName has no ".exe" extension, so the names passed in match without it.
                // The match is case-sensitive. A process that exits meanwhile has no name to read
                // and is skipped.
                try
                {
                    if (process_candidate.ProcessName == process_name)
                    {
                        processes_to_kill.Add(process_candidate);
                    }
                }
                catch { }
            }

            if (processes_to_kill.Count > 0)
            {
                foreach (Process process_candidate in processes_to_kill)
                {
                    try
                    {
                        process_candidate.Kill();
                        // Waits up to 15 * 1000 = 15000 ms for each process. One still alive after
                        // that is left running and not counted, and the loop moves on to the next.
                        bool result = process_candidate.WaitForExit(timeout * 1000);

                        if (result)
                            ++stopped;
                    }
                    catch { }
                }
            }

            return stopped;
        }

        private static void remove_registrykeys()
        {
            RegistryKey registry_key = null;
            try
            {
                List<RegistryView> bitviews = new List<RegistryView>();
                bitviews.Add(RegistryView.Registry64);
                bitviews.Add(RegistryView.Registry32);

                foreach (RegistryView bitview in bitviews)
                {
                    // remove keys from  LocalMachine
                    try
                    {
                        registry_key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, bitview);
                        registry_key = registry_key.OpenSubKey((string)_config["registry.key.root"], true);

                        if (registry_key != null && registry_key.OpenSubKey("sync", true) != null)
                        {
                            registry_key.DeleteSubKeyTree("sync");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.log("remove_registrykeys LocalMachine Unexpected Exception (a) : " + ex.Message);
                    }


                    // remove keys from  CurrentUser
                    registry_key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, bitview);
                    registry_key = registry_key.OpenSubKey((string)_config["registry.key.root"], true);

                    if (registry_key != null && registry_key.OpenSubKey("sync", true) != null)
                    {
                        registry_key.DeleteSubKeyTree("sync");
                    }
                }


                logger.log("Windows registry keys removed");

            }
            catch (Exception ex)
            {
                logger.log("remove_registrykeys Unexpected Exception (a) : " + ex.Message);
            }
            finally
            {
                if (registry_key != null)
                    registry_key.Dispose();
            }
        }

        #region debug + app defaults

        /// <summary>
        /// Copies every entry with Add, so a key already present in _config throws
        /// ArgumentException; configure calls this once, before optional_config.
        /// </summary>
        public static void default_config(Dictionary<string, object> config)
        {
            foreach (string default_config_key in config.Keys)
            {
                _config.Add(default_config_key, config[default_config_key]);
            }
        }

        /// <summary>
        /// Overlays settings: an existing key gets the new value and a new key is added. For
        /// example, a JSON file containing registry.key.root replaces the default path, while an
        /// empty dictionary leaves _config unchanged.
        /// </summary>
        public static void optional_config(Dictionary<string, object> optional_configs)
        {
            foreach (string key in optional_configs.Keys)
            {
                object value = null;
                if (_config.TryGetValue(key, out value))
                    _config[key] = optional_configs[key];
                else
                    _config.Add(key, optional_configs[key]);
            }
        }

        #endregion

    }
}
