/*
 * Appends timestamped lines to one log file whose path and product tag come from _config.
 * default_config must run before log: it stores the settings, creates the log folder and creates
 * the lock object. Until then log fails and only writes the error to the console.
 */
using System;
using System.IO;
using System.Globalization;
using System.Collections.Generic;

namespace command_script.services
{
    static class logger
    {
        #region defaults

        public static Dictionary<string, object> _config = new Dictionary<string, object>();

        #endregion

        #region lock

        private static Object _lock;

        #endregion

        #region logging

        public static void log(string message)
        {
            StreamWriter log_writer = null;
            try
            {
                lock (_lock)
                {
                    // The file is opened in append mode and closed on every call, so each line is
                    // written out before log returns.
                    log_writer = new StreamWriter((string)_config["log.path"], true);
                    DateTime now = DateTime.Now;
                    string date = now.ToString("d", DateTimeFormatInfo.InvariantInfo);
                    // hh is a 12-hour clock without AM/PM, so 14:05:09.123456 and 02:05:09.123456
                    // both print as 02.05.09.123456. The date uses the invariant short pattern,
                    // month/day/year.
                    string time = now.ToString("hh.mm.ss.ffffff");

                    log_writer.WriteLine(date + " " + time + " [" + _config["product.name"] + "] : " + message);
                    log_writer.Flush();
                    log_writer.Close();
                }
            }
            catch (Exception ex)
            {
                Console.Write("Logging error: " + ex.ToString());
            }
        }
        #endregion

        public static void default_config(Dictionary<string, object> config)
        {
            foreach (string default_config_key in config.Keys)
            {
                _config.Add(default_config_key, config[default_config_key]);
            }

            try
            {
                // CreateDirectory does nothing if the folder exists; other failures are ignored
                // here and show up later as logging errors on the console.
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(_config["log.path"].ToString()));
            }
            catch { }

            _lock = new object();

        }
    }
}
