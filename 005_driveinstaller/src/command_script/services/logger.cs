/*
 * Appends timestamped lines tagged with "product.name" to the file at "log.path". default_config
 * must run first, because it fills _config, creates the log folder and creates _lock; before that,
 * lock on a null _lock throws and the error is only written to the console.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;

namespace command_script.services
{
    static class logger
    {
        public static Dictionary<string, object> _config = new Dictionary<string, object>();
        static object _lock;

        public static void log(string message)
        {
            StreamWriter stream = null;
            try
            {
                lock (_lock)
                {

                    // The file is opened in append mode on each call and closed after one line, so
                    // it is not held open between calls.
                    stream = new StreamWriter((string)_config["log.path"], true);
                    var now = System.DateTime.Now;
                    string date = now.ToString("d", DateTimeFormatInfo.InvariantInfo);
                    // "hh" is the 12-hour hour, followed by six fraction digits, e.g.
                    // 01.05.09.123456.
                    string fullsecond = now.ToString("hh.mm.ss.ffffff");
                    stream.WriteLine(date + " " + fullsecond + " [" + _config["product.name"] + "] : " + message);
                    stream.Flush();
                    stream.Close();
                }
            }
            catch (System.Exception e)
            {
                System.Console.Write("Logging error: " + e.ToString());
            }
        }

        public static void default_config(Dictionary<string, object> config)
        {
            foreach (var key in config.Keys)
            {
                _config.Add(key, config[key]);
            }

            try
            {
                // Errors are ignored here; if the folder cannot be made, each log call fails and
                // reports to the console instead.
                Directory.CreateDirectory(Path.GetDirectoryName((string)_config["log.path"]));
            }
            catch
            {
            }
            _lock = new object();
        }
    }
}
