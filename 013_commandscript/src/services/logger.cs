/*
 * Appends timestamped lines to a file named in the settings. default_config must run before log,
 * because it fills the settings, creates the log folder and creates the lock object. Each log call
 * opens, writes and closes the file under that lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace command_script.services
{
    static class logger
    {
        public static Dictionary<string, object> _config = new Dictionary<string, object>();
        private static bool log_enabled = true;
        private static object _lock;

        public static void log(string message)
        {
            if (!log_enabled) return;

            StreamWriter sw = null;
            try
            {
                lock (_lock)
                {
                    sw = new StreamWriter((string)(_config["log.path"]), true);
                    DateTime dt = DateTime.Now;
                    // The invariant "d" pattern gives the date as MM/dd/yyyy.
                    string date_part = dt.ToString("d", DateTimeFormatInfo.InvariantInfo);
                    string time_part = dt.ToString("hh.mm.ss.ffffff");
                    sw.WriteLine(date_part + " " + time_part + " [" + _config["product.name"] + "] : " + message);
                    sw.Flush();
                    sw.Close();
                }
            }
            catch (Exception e)
            {
                // Failures go to the console instead of the file, so log never throws to its
                // caller.
                Console.Write("Logging error: " + e.ToString());
            }
        }

        public static void default_config(Dictionary<string,object> config)
        {
            foreach (string key in config.Keys)
            {
                _config.Add(key, config[key]);
            }

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName((string)(_config["log.path"])));
                // If the folder can't be created or operations.log.enabled is absent, the
                // exception is swallowed and logging stays on. configure passes no such key.
                log_enabled = (bool)_config["operations.log.enabled"];
            }
            catch
            {
            }

            _lock = new object();
        }
    }
}
