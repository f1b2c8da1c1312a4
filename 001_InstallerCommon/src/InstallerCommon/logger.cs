/*
 * Appends timestamped lines to a log file. Settings live in a static ModuleConfig that
 * update_config fills from a dictionary and that each Logger copies when it is constructed.
 * Settings must be loaded before a Logger is created, and later changes reach only new instances,
 * though log_path can still be reassigned on an instance.
 */
using System;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.IO;

namespace InstallerCommon
{
public class Logger
{
    public static ModuleConfig moduleConfig = new ModuleConfig();
    public class ModuleConfig
    {
        public string logPath;
        public bool logEnabled = false;
    }
    public string log_path;

    private object _lock;
    private bool log_enabled;

    public Logger()
    {
        log_path = moduleConfig.logPath;
        log_enabled = moduleConfig.logEnabled;
        _lock = new object();
    }

	public void log(string message)
	{
        if (!log_enabled)
            return;

		StreamWriter file = null;
		try {
			// The lock belongs to the instance, so two Logger objects writing the same file are
			// not serialized against each other. Each message reopens the file in append mode.
			lock (_lock) {
				file = new StreamWriter(log_path, append: true);
				var now = DateTime.Now;
				var date = now.ToString("d", System.Globalization.DateTimeFormatInfo.InvariantInfo);
				// hh is a 12-hour clock with no AM/PM marker, so 14:05:09 and 02:05:09 are both
				// written as 02.05.09 plus microseconds.
				var time = now.ToString("hh.mm.ss.ffffff");

				file.WriteLine(date + " " + time + " : " + message);
				file.Flush();
				file.Close();
			}
		}
		catch (Exception x)
		{
			System.Console.Write("Logging error: " + x.ToString());
		}
    }

    public void stop_logging()
    {
        try
        {
            // log_enabled is cleared only if the delete succeeds. If the delete throws, logging
            // carries on.
            System.IO.File.Delete(log_path);
            log_enabled = false;
        }
        catch (Exception)
        {

        }
    }

	public static void update_config(Dictionary<string, object> config)
	{
		// Both keys must exist, holding a string and a bool, or the lookup or cast throws to the
		// caller.
		moduleConfig.logPath = (string)config["log.path"];
		moduleConfig.logEnabled = (bool)config["operations.log.enabled"];
        if (!Directory.Exists(Path.GetDirectoryName(moduleConfig.logPath)))
        {
            try
            {
                // if the value logPath was not loaded, then logging is not enabled anyway
                Directory.CreateDirectory(Path.GetDirectoryName(moduleConfig.logPath));
            }
            catch(Exception)
            {
                // if there is a permission problem with logging, nothing can be done to log it
            }
        }
	}

}
}
