/*
 * Appends timestamped lines to one log file. update_config builds the shared syncDaemonLogger from
 * config, and other classes such as AccessToken log through that static, so update_config must run
 * before they log. A per-instance lock serializes writes, and failures never reach the caller.
 */
using System;
using System.IO;
using System.Globalization;
using welderix.Util;

namespace Lanvanix.Util
{
class Logger
{
  public string log_path;

  private object _lock;

  private bool log_enabled;

  public static Logger syncDaemonLogger;

  /// <summary>
  /// Creates the log's directory up front. A permission failure is swallowed here, and later log
  /// calls then fail inside their own catch.
  /// </summary>
  public Logger(string log_path, bool log_enabled)
  {
    this.log_path = log_path;
     this.log_enabled = log_enabled;
   _lock = new object();
    try
    {
      var logDirectory = System.IO.Path.GetDirectoryName(this.log_path);
      if (!System.IO.Directory.Exists(logDirectory)) System.IO.Directory.CreateDirectory(logDirectory);
    }
    catch (System.UnauthorizedAccessException)
    {
      ; // Swallow the error
    }
  }

  /// <summary>
  /// Opens, appends one line and closes the file on each call, so the line is written out before
  /// the call returns. A disabled logger returns at once.
  /// </summary>
  public void log(string message)
  {
    if (!log_enabled)
      return;

    try
    {
    lock (_lock)
    {
      using (StreamWriter outfile = new StreamWriter(log_path, true))
      {
        DateTime dt = DateTime.Now;
        String d_string = dt.ToString("d", CultureInfo.InvariantCulture.DateTimeFormat);
        // hh is a 12-hour hour with no AM/PM marker, so 14:05:07 prints as 02.05.07.000000.
        String t_string = dt.ToString("hh.mm.ss.ffffff");

        outfile.WriteLine(d_string + " " + t_string + " : " + message);
        outfile.Flush();
        outfile.Close();
      }
    }
    } catch (Exception e)
    {
      Console.Write("Logging error: " + e.ToString());
    }
  }

  public static void update_config(System.Collections.Generic.Dictionary<string, object> config)
  {
    // Both keys must be present with these exact types; a missing key or a different type throws
    // here.
    syncDaemonLogger = new Logger((String)config["log.path"], (bool)config["operations.log.enabled"]);
  }
}
}
