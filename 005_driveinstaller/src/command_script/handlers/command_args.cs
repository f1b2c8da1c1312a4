/*
 * Runs the default install command: it launches syncminifilter_install.exe from the entry
 * assembly's folder, waits for it, and ends the process with code 0 on success or 1 when the child
 * returns nonzero. exit logs through logger and then calls Environment.Exit, so no code after an
 * exit call runs and logger must already be configured. The static _config is filled by
 * default_config and merged by optional_config.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using command_script.services;

namespace command_script.handlers
{
    public static class command_args
    {
        public static Dictionary<string, object> _config = new Dictionary<string, object>();

        public static void exit(int exit_code, string message)
        {
            logger.log("exit : " + exit_code + " message : " + message);
            Environment.Exit(exit_code);
        }

        public static void default_command()
        {
            install_galmetix();
            exit(0, "success");
        }

        private static void install_galmetix()
        {
            syncminifilter_install();
        }

        private static void syncminifilter_install()
        {
            logger.log("Beggining minifilter components installation");
            string cur_dir  = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            string syncminifilter_installexe = Path.Combine(cur_dir, "syncminifilter_install.exe");
            // The child's exit code decides the outcome, e.g. ec 5 leads to exit(1, "... [ec:5]");
            // the next log line is reached only when ec is 0.
            int ec = start_process(syncminifilter_installexe);
            if (ec != 0)
                exit(1, "error registering the minifilter components [ec:" + ec + "]");
            logger.log("Completed minifilter components installation");

        }
        private static int start_process(string process_path)
        {
            try
            {
                Process process = new Process();

                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.StartInfo.FileName = process_path;

                process.Start();
                process.WaitForExit();
                int exit_code = process.ExitCode;

                process.Dispose();
                return exit_code;
            }
            catch (Exception e)
            {
                logger.log("start_process Unexpected Exception (a) : " + e.Message);
            }

            // Reached when starting or waiting throws, so a launch failure looks to the caller
            // like a child that returned 1.
            return 1;
        }


        public static void default_config(Dictionary<string, object> config)
        {
            foreach (var key in config.Keys)
            {
                // Dictionary.Add throws on a key already present, so keys passed here must not
                // already be in _config.
                _config.Add(key, config[key]);
            }
        }

        /// <summary>
        /// Keys already present are overwritten and new keys are added, so these values always win
        /// over earlier ones.
        /// </summary>
        public static void optional_config(Dictionary<string, object> optional_configs)
        {
            foreach (var key in optional_configs.Keys)
            {
                object value = null;
                if (_config.TryGetValue(key, out value))
                    _config[key] = optional_configs[key];
                else
                    _config.Add(key, optional_configs[key]);
            }
        }
    }
}
