/*
 * Restarts a program named on the command line. It checks the arguments, kills running processes
 * with the program's name, waits briefly, starts a new hidden instance and ends the application
 * with an exit code. default_command drives these steps through stop_process and start_process and
 * leaves through exit, so control never returns to its caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using command_script.services;

namespace command_script.handlers
{
    public static class command_args
    {
        /// <summary>
        /// Settings merged in by update_config; no method in this class reads them.
        /// </summary>
        public static Dictionary<string, object> _config = new Dictionary<string, object>();

        /// <summary>
        /// Logs the code and message, then ends the whole process, so no code after a call to exit
        /// runs.
        /// </summary>
        public static void exit(int exit_code, string message)
        {
            logger.log("exit : " + exit_code.ToString()
                                + " message : " + message);

            System.Environment.Exit(exit_code);
        }

        public static void default_command(string[] command_args)
        {
            // Environment.GetCommandLineArgs puts the program path at index 0, so three entries
            // mean exactly two user arguments, e.g. [tool.exe, --process, C:\app\svc.exe].
            if (command_args.Length != 3)
            {
                logger.log("Incorrect usage. '--process <process.exe>'");
                command_script.handlers.command_args.exit(1, "incorrect usage");
            }
            if (command_args[1] != "--process")
            {
                logger.log("Incorrect command argument '" + command_args[1] + "'");
                command_script.handlers.command_args.exit(1, "incorrect command argument");
            }
            string process_path = command_args[2];
            if (!File.Exists(process_path))
            {
                logger.log("Process does not exist to start [" + process_path + "]");
                command_script.handlers.command_args.exit(1, "process does not exist to start");
            }

            int processes_stopped = stop_process(process_path);

            // The pause runs only when at least one old instance ended within the kill timeout,
            // before the new instance is started.
            if (processes_stopped > 0)
            {
                System.Threading.Thread.Sleep(2000);
            }

            if (!start_process(process_path))
            {
                logger.log("Process failed to start [" + process_path + "]");
                command_script.handlers.command_args.exit(1, "process faile to start");
            }

            logger.log("Process started [" + process_path + "]");

            command_script.handlers.command_args.exit(0, "success");
        }

        public static int stop_process(string process_name)
        {
            int processes_stoped = 0;
            // A name ending in .exe is reduced to the bare file name, e.g. C:\app\svc.exe becomes
            // svc, the form Process.ProcessName reports; any other input is compared as given.
            if (process_name.EndsWith(".exe")) process_name = Path.GetFileNameWithoutExtension(process_name);

            int kill_timeout_sec = 15;
            List<Process> process_to_stop = new List<Process>();

            // find the process
            Process[] processes = Process.GetProcesses();
            foreach (Process p in processes)
            {
                // A process that exits meanwhile has no name to read and is skipped.
                try
                {
                    if (p.ProcessName == process_name)
                    {
                        process_to_stop.Add(p);
                    }
                }
                catch
                {
                    continue;
                }
            }

            if (process_to_stop.Count > 0)
            {
                // stop the process
                foreach (Process p in process_to_stop)
                {
                    try
                    {
                        p.Kill();
                        // Only processes that end within 15 seconds of Kill are counted; one whose
                        // Kill or wait throws, for instance because it already exited, is skipped.
                        bool end_cleanly = p.WaitForExit(kill_timeout_sec * 1000);
                        if (end_cleanly) processes_stoped++;
                    }
                    catch
                    {
                        continue;
                    }
                }
            }
            return processes_stoped;
        }

        static bool start_process(string process_path)
        {
            Process proc = new Process();
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            proc.StartInfo.FileName = process_path;
            // The new process runs from the program's own folder, without the shell and with no
            // window.
            proc.StartInfo.WorkingDirectory = Path.GetDirectoryName(process_path);

            return proc.Start();
        }

        public static void update_config(Dictionary<string, object> config)
        {
            foreach (string key in config.Keys)
            {
                // Dictionary.Add throws on a key that is already present, so each key can be
                // merged in only once.
                _config.Add(key, config[key]);
            }
        }
    }
}
