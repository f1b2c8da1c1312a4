/*
 * Gathers a support bundle for the installed sync product. update_config sets the diagnostic log
 * path. support_diagnostics then writes configuration, registry values and process status into
 * that log, copies user log files, asks the local service for admin logs, and queries the sync
 * daemon's HTTP API before and after retrying pending items. The log and copied files are zipped
 * and the zip is copied to the user's desktop. Every step shares the static moduleConfig, so
 * get_installed_package and log_configuration must run before anything that reads the package, the
 * installer config or the localhost URLs, and a disk-full error sets a shared flag that makes the
 * main flow stop and return false.
 */
using Infinity.Util;
using InstallerCommon;
using static InstallerCommon.WindowsRegistry;
using Product.Package;
using support_diagnostics.controllers;
using Lanvanix.Util;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Principal;
using System.Threading;
using System.Web.Script.Serialization;
using welderix.Util;
using Microsoft.Win32;
using SharpRaven.Data;

namespace support_diagnostics.handlers
{
  /// <summary>
  /// Static holder for a whole diagnostics run. Methods read and write moduleConfig instead of
  /// passing values to each other, so their call order matters, and two runs at once would share
  /// the same fields.
  /// </summary>
  public static class Diagnostics
  {

    #region "module config"

    /// <summary>
    /// Single shared instance. update_config fills diagnosticLogPath before a run, and
    /// get_installed_package and log_configuration refill most of the rest on each pass of
    /// support_diagnostics.
    /// </summary>
    public static Diagnostics.ModuleConfig moduleConfig = new Diagnostics.ModuleConfig();

    /// <summary>
    /// Mutable state for one run: installer settings, the open diagnostic log, localhost service
    /// URLs and two status flags that steer the main flow.
    /// </summary>
    public class ModuleConfig
    {
      /// <summary>
      /// Replaced on each pass by get_installed_package. Nearly every other method dereferences it,
      /// so it must be set before they run.
      /// </summary>
      public InstallerConfig installerConfig;
      /// <summary>
      /// Built in get_installed_package. applications_status uses it to resolve the file paths of
      /// the installed components.
      /// </summary>
      public ProductPackage productPackage;
      /// <summary>
      /// Opened by OpenDiagnosticLog with FileMode.Create, so each pass truncates whatever the
      /// previous pass wrote.
      /// </summary>
      public FileStream diagnosticLogFileStream;
      /// <summary>
      /// Buffered writer over the stream. WriteDiagnosticLog writes through it, and it must be
      /// closed before the log file is copied or the copy can miss buffered lines.
      /// </summary>
      public StreamWriter diagnosticLogFileWriter;
      /// <summary>
      /// Set only by update_config. The log is created at this path, and the second,
      /// admin-permission pass places its results folder in the same directory.
      /// </summary>
      public string diagnosticLogPath;
      /// <summary>
      /// Localhost URL built from the SYNCDAEMON.PORT registry value, or null when that value is
      /// missing. Every sync daemon query and the daemon ping use it.
      /// </summary>
      public string syncDaemonHttpUrl;
      /// <summary>
      /// Built from SHELLEXTENSION.PORT; applications_status pings it when the shell extension
      /// process is running.
      /// </summary>
      public string shellExtServerHttpUrl;
      /// <summary>
      /// Built from the auto update key's PORT value; applications_status pings it when the auto
      /// updater process is running.
      /// </summary>
      public string autoUpdateServerHttpUrl;
      /// <summary>
      /// Built from INFINITYSERVICE.PORT; get_admin_logs sends its diagnostic request to this
      /// address.
      /// </summary>
      public string galmeTixHttpUri;
      /// <summary>
      /// True only when the daemon process is running and also answers a ping. It decides whether
      /// the whole daemon query loop runs.
      /// </summary>
      public bool sync_daemon_operational;
      /// <summary>
      /// Set by any copy that hits the disk-full HResult. support_diagnostics checks it after each
      /// copy stage and returns false. update_config clears it.
      /// </summary>
      public bool fatal_disk_full_error;
    }

    #endregion

    #region "class exceptions"

    /// <summary>
    /// Thrown by the get_sync_* and get_schedule_* queries when a WebException carries no HTTP
    /// response, meaning the daemon could not be reached. The loop in support_diagnostics catches
    /// it to wait and retry the same step.
    /// </summary>
    private class DaemonConnectionException : Exception
    {
      public DaemonConnectionException() { }
      public DaemonConnectionException(string message) : base(message) { }
    }

    #endregion
    
    /// <summary>
    /// Runs the full collection and returns true only when copy_to_desktop succeeded. The outer
    /// while runs at most twice. The first pass gathers into a random temp folder; if zipping
    /// throws UnauthorizedAccessException, the whole collection is redone in a folder beside the
    /// diagnostic log. sentryEventId carries the id of a reported failure, and
    /// diagnostic_desktop_path the final zip location, which may be the user install folder rather
    /// than the desktop.
    /// </summary>
    public static bool support_diagnostics(out string sentryEventId, out string diagnostic_desktop_path)
    {
      // Both out values are assigned first, so every exit path, including the early disk-full
      // returns and the outer catch, leaves them defined.
      sentryEventId = null;
      diagnostic_desktop_path = null;
      // Declared outside the try so the finally block can delete whichever results folder the last
      // pass chose.
      string diagnostic_temp_path = "";
      // Set only from copy_to_desktop's result, so any failure before the copy leaves it false.
      bool createdDiagnostics = false;

      try
      {
        // Becomes true after the first UnauthorizedAccessException while zipping. That switches
        // the next pass to the folder next to the diagnostic log.
        bool admin_permission_allowed = false;
        bool loop_done = false;
        while (!loop_done)
        {
          // FileMode.Create means a second pass starts the diagnostic log from scratch instead of
          // appending a duplicate run to it.
          OpenDiagnosticLog();

          // Must precede the steps below, since it creates installerConfig and productPackage,
          // which they all read.
          get_installed_package();

          // Fills the localhost URLs that applications_status and the daemon queries rely on, so
          // it has to run before them.
          log_configuration();

          // Sets sync_daemon_operational, which decides further down whether any daemon query is
          // made.
          applications_status();
          log_registry();

          if (!admin_permission_allowed)
          {
            // create a temporary path for gathering the logs when we don't have admin permision since we want to write somewhere
            // that we know will be writable.  The first place we write might not be writable like "create diagnostic log" on the desktop.
            diagnostic_temp_path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // A fresh, randomly named folder under the user's temp directory, so copies from this
            // run cannot collide with files from an earlier one.
            System.IO.Directory.CreateDirectory(diagnostic_temp_path);
          }
          else 
          {
            // On the second pass, results go into a support_diagnostics_results folder in the same
            // directory as the diagnostic log. The folder is reused if it already exists.
            diagnostic_temp_path = Path.Combine(Path.GetDirectoryName(moduleConfig.diagnosticLogPath), "support_diagnostics_results");
            if (!System.IO.Directory.Exists(diagnostic_temp_path)) System.IO.Directory.CreateDirectory(diagnostic_temp_path);
          }

          // Bundle layout: user_logs/<productId>/ receives the diagnostic log, before_retry and
          // after_retry copies of the user log files, and an admin folder for the service's logs.
          // This folder is what gets zipped.
          string user_logs_folder = Path.Combine(diagnostic_temp_path, "user_logs", moduleConfig.installerConfig.productId);
          string user_logs_process_before_retry = Path.Combine(user_logs_folder, "before_retry");
          string user_logs_process_after_retry = Path.Combine(user_logs_folder, "after_retry");
          string admin_logs_folder = Path.Combine(user_logs_folder, "admin");

          // The application logger is separate from the diagnostic log. Its lines record the
          // collection itself and do not go into the bundle unless its file is among the copied
          // logs.
          InstallerCommon.Logger logger = (InstallerCommon.Logger)App.runtime.services["logger"];
          logger.log(string.Format("User logs collection path: [{0}]", user_logs_folder));
          // First copy of the user log files, taken before any pending item is retried, so it can
          // be compared with the after_retry copy.
          get_user_application_logs(user_logs_process_before_retry);

          // A disk-full error during the copy stops the run. The finally block still closes the
          // log and deletes the results folder.
          if (moduleConfig.fatal_disk_full_error)
          {
            return false;
          }

          // Asks the local service for its "logs" diagnostic into the admin folder. A failure only
          // changes the line written to the diagnostic log.
          get_admin_logs(admin_logs_folder, "logs");

          // When the daemon is not running or did not answer the ping, the query block is skipped
          // and the bundle holds no daemon data.
          bool run_sync_daemon_diagnostics = moduleConfig.sync_daemon_operational;
          // Extra attempts allowed for a step after a connection failure. It is reset to 2 each
          // time a step is given up, so each step gets up to three tries.
          int num_retries = 2;
          // Comma-separated names of steps that finished or were abandoned. After a caught
          // failure, the loop body starts again from the top and skips every name already listed,
          // so it resumes at the step that failed.
          string completedFunctions = "";
          // Holds the step being attempted so the catch below knows which one to record as
          // skipped.
          string functionName = "";
          

          // Repeats the body until every step has run or been given up. A
          // DaemonConnectionException from any step jumps to the catch, and the next iteration
          // resumes at that step.
          while (run_sync_daemon_diagnostics)
          {
            try
            {
              // Each block below follows the same pattern: skip if already listed, run the query,
              // then record the name. A step that throws DaemonConnectionException is not
              // recorded, so it is attempted again.
              functionName = "get_sync_gateways";
              if (!completedFunctions.Contains(functionName)) 
              {
                get_sync_gateways();
                completedFunctions = completedFunctions + functionName + ",";
              }
              functionName = "get_sync_folders";
              if (!completedFunctions.Contains(functionName)) 
              {
                get_sync_folders();
                completedFunctions = completedFunctions + functionName + ",";
              }
              functionName = "get_sync_progress";
              if (!completedFunctions.Contains(functionName)) 
              {
                get_sync_progress("Current Progress");
                completedFunctions = completedFunctions + functionName + ",";
              }
              functionName = "get_sync_pending";
              if (!completedFunctions.Contains(functionName)) 
              {
                get_sync_pending("Pending");
                completedFunctions = completedFunctions + functionName + ",";
              }
              functionName = "get_sync_failure";
              if (!completedFunctions.Contains(functionName)) 
              {
                get_sync_failure("Failures");
                completedFunctions = completedFunctions + functionName + ",";
              }
              functionName = "get_sync_conflicts";
              if (!completedFunctions.Contains(functionName)) 
              {
                get_sync_conflicts("Conflicts");
                completedFunctions = completedFunctions + functionName + ",";
              }
              functionName = "get_sync_trash";
              if (!completedFunctions.Contains(functionName)) 
              {
                get_sync_trash("Trash");
                completedFunctions = completedFunctions + functionName + ",";
              }
              functionName = "get_sync_exclusions";
              if (!completedFunctions.Contains(functionName)) 
              {
                get_sync_exclusions();
                completedFunctions = completedFunctions + functionName + ",";
              }
              functionName = "get_schedule_sync";
              if (!completedFunctions.Contains(functionName)) 
              {
                get_schedule_sync();
                completedFunctions = completedFunctions + functionName + ",";
              }
              functionName = "get_schedule_trash";
              if (!completedFunctions.Contains(functionName)) 
              {
                get_schedule_trash();
                completedFunctions = completedFunctions + functionName + ",";
              }
              // Retrying sits between the two sets of queries, so the before and after snapshots
              // show what the retries changed. retry_pending_items handles its own connection
              // failures and never throws DaemonConnectionException, so it is listed as done after
              // one attempt.
              functionName = "retry_pending_items";
              if (!completedFunctions.Contains(functionName)) 
              {
                retry_pending_items();
                completedFunctions = completedFunctions + functionName + ",";
              }

              // after retrying the pending items, grab the diagnostics again
              functionName = "get_sync_progress_after_retry";
              // Names for the second snapshot carry an _after_retry suffix, so they are tracked
              // apart from the first queries of the same endpoints.
              if (!completedFunctions.Contains(functionName)) 
              {
                get_sync_progress("Current Progress After Retry");
                completedFunctions = completedFunctions + functionName + ",";
              }
              functionName = "get_sync_pending_after_retry";
              if (!completedFunctions.Contains(functionName)) 
              {
                get_sync_pending("Pending After Retry");
                completedFunctions = completedFunctions + functionName + ",";
              }
              functionName = "get_sync_failure_after_retry";
              if (!completedFunctions.Contains(functionName)) 
              {
                get_sync_failure("Failures After Retry");
                completedFunctions = completedFunctions + functionName + ",";
              }
              functionName = "get_sync_conflicts_after_retry";
              if (!completedFunctions.Contains(functionName)) 
              {
                get_sync_conflicts("Conflicts After Retry");
                completedFunctions = completedFunctions + functionName + ",";
              }
              functionName = "get_sync_trash_after_retry";
              if (!completedFunctions.Contains(functionName)) 
              {
                get_sync_trash("Trash After Retry");
                completedFunctions = completedFunctions + functionName + ",";
              }
              // Second copy of the user log files, into after_retry, so log lines written while
              // the items were being retried are also captured.
              get_user_application_logs(user_logs_process_after_retry);
              if (moduleConfig.fatal_disk_full_error)
              {
                return false;
              }
              // Reached only after every step has run or been skipped, which ends the retry loop.
              run_sync_daemon_diagnostics = false;
            }
            catch(DaemonConnectionException)
            {
              // Example: if get_sync_folders cannot connect three times, the first two failures
              // drop num_retries from 2 to 1 and then 0, with a 5-second wait each. The third
              // failure takes the else branch, so the step is given up after about 10 seconds of
              // waiting.
              if (num_retries > 0)
              {
                // Stamps the diagnostic log so the gap caused by each wait is visible between
                // entries.
                write_timestamp();
                num_retries--;
                Thread.Sleep(5000);
              }
              else
              {
                // Marking the failed step as done makes the next iteration move past it instead of
                // looping forever on an unreachable daemon.
                completedFunctions = completedFunctions + functionName + ",";
                // Fresh allowance for the remaining steps, so a daemon that stays down costs up to
                // three attempts for each of them.
                num_retries = 2;
                write_timestamp();
                // Records which query was abandoned, so the bundle shows the missing section was a
                // connection failure rather than empty data.
                WriteDiagnosticLog(string.Format("Diagnostics unable to connect to the sync daemon. Skipping {0}().", functionName));
              }
            }
          }

          // Closes the log first so buffered lines reach disk, then copies it into the bundle
          // folder. WriteDiagnosticLog cannot be used after this until OpenDiagnosticLog runs on
          // the next pass.
          SaveDiagnosticLog(user_logs_folder);

          // Zip the diagnostic log and store on the desktop
          string diagnostic_zip_path = "";
          bool zipDone = false;
          try
          {
            // Throws UnauthorizedAccessException when the bundle folder cannot be read or the zip
            // cannot be written. Other exceptions fall through to the outer catch and end the run.
            zip_diagnostic_results(user_logs_folder, out diagnostic_zip_path);
            zipDone = true;
          }
          catch (UnauthorizedAccessException e)
          {
            // diagnostic_zip_path may already hold the temp zip path here, because the out value
            // is assigned before the zip is created.
            logger.log(string.Format("Unauthorized access zipping the diagnostics: [{0}] [{1}] [{2}]", user_logs_folder, diagnostic_zip_path, e.Message));
            // escalate permisson to admin and retry only if this is the first unauthorized access exception.
            if (!admin_permission_allowed)
            {
              // Leaving loop_done false reruns the entire collection, not just the zip, into the
              // folder beside the diagnostic log.
              admin_permission_allowed = true;
            }
            else
            {
              // if we got here, it means we have tried twice already and have gotten unauthorized access exceptions, no need to retry anymore
              loop_done = true;
              // Second failure: the run ends with createdDiagnostics still false, and the Sentry
              // event id is returned to the caller.
              sentryEventId = Sentry.SendErrorToSentry(e, "support_diagnostic.exe", string.Format("Unable to zip diagnostic logs [{0}] [{1}]", user_logs_folder, diagnostic_zip_path));
            }
          }

          // zipDone is false only after an UnauthorizedAccessException. In that case loop_done,
          // set above, decides between another pass and stopping.
          if (zipDone)
          {
            // copy the zip file to the desktop
            createdDiagnostics = copy_to_desktop(diagnostic_zip_path, out diagnostic_desktop_path, out sentryEventId);
            // Ends the loop whether or not the copy worked; a failed copy does not start another
            // pass.
            loop_done = true;
            // copy_to_desktop may have set the disk-full flag. The run then reports failure even
            // though a zip exists in its temp folder.
            if (moduleConfig.fatal_disk_full_error)
            {
              return false;
            }
          }
        }
      }
      catch (Exception e)
      {
        // Any other failure is reported to Sentry and written with its stack trace to the
        // application logger. The method then returns createdDiagnostics, which is still false
        // here.
        sentryEventId = Sentry.SendErrorToSentry(e, "support_diagnostic.exe", "Diagnostics Unexpected Exception");
        InstallerCommon.Logger logger = (InstallerCommon.Logger)App.runtime.services["logger"];
        logger.log(string.Format("Diagnostics Unexpected Exception [{0}]", e.Message));
        logger.log(string.Format("Stack Trace\r\n{0}", e.StackTrace));
      }
      finally
      {
        // Repeats the close already done by SaveDiagnosticLog, which has no further effect. It is
        // needed for paths that leave early, such as the disk-full returns and exceptions.
        CloseDiagnosticLog();
        try
        {
          // Recursive delete of the results folder chosen on the last pass. The zip lives in its
          // own temp folder and is not removed here.
          System.IO.Directory.Delete(diagnostic_temp_path, true);
        }
        catch (Exception)
        {
          // if we don't succeed, that's fine since it is a temporary folder and will eventually be cleand up by windows.
        }
      }

      // True only when copy_to_desktop reported success and no disk-full return was taken.
      return createdDiagnostics;
    }

    private static void log_configuration()
    {      
      // Cleared first, so a value missing from the registry on this pass leaves null instead of a
      // URL kept from the previous pass.
      moduleConfig.syncDaemonHttpUrl = null;
      moduleConfig.shellExtServerHttpUrl = null;
      moduleConfig.autoUpdateServerHttpUrl = null;
      moduleConfig.galmeTixHttpUri = null;

      // Kept in a local and only logged, because no later step sends requests to the sync client
      // app.
      string syncClientHttpUrl = null;
      int port;
      if (update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                                     moduleConfig.installerConfig.registrySyncClientApplicationKey,
                                                     "PORT",
                                                     (InstallerCommon.Logger)App.runtime.services["logger"],
                                                     out port))
      {
        syncClientHttpUrl = string.Format("http://127.0.0.1:{0}", port);
      }

      if (update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                                    moduleConfig.installerConfig.registrySyncClientApplicationKey,
                                                    "SYNCDAEMON.PORT",
                                                    (InstallerCommon.Logger)App.runtime.services["logger"],
                                                    out port))
      {
        moduleConfig.syncDaemonHttpUrl = string.Format("http://127.0.0.1:{0}", port);
      }

      if (update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                                    moduleConfig.installerConfig.registrySyncClientApplicationKey,
                                                    "SHELLEXTENSION.PORT",
                                                    (InstallerCommon.Logger)App.runtime.services["logger"],
                                                    out port))
      {
        moduleConfig.shellExtServerHttpUrl = string.Format("http://127.0.0.1:{0}", port);
      }

      if (update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                                     moduleConfig.installerConfig.registrySyncClientApplicationKey,
                                                     "INFINITYSERVICE.PORT",
                                                     (InstallerCommon.Logger)App.runtime.services["logger"],
                                                     out port))
      {
        moduleConfig.galmeTixHttpUri = string.Format("http://127.0.0.1:{0}", port);
      }

      if (update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                                     moduleConfig.installerConfig.registryAutoUpdateApplicationKey,
                                                     "PORT",
                                                     (InstallerCommon.Logger)App.runtime.services["logger"],
                                                     out port))
      {
        moduleConfig.autoUpdateServerHttpUrl = string.Format("http://127.0.0.1:{0}", port);
      }

      // Read only to be printed in the configuration section below, together with the sync daemon
      // id.
      int shellext_port;
      bool has_shellext_port = update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                                                         moduleConfig.installerConfig.registryShellExtensionApplicationKey, 
                                                                         "DLL.PORT", 
                                                                         (InstallerCommon.Logger)App.runtime.services["logger"], 
                                                                         out shellext_port);
      int sync_daemon_id;
      bool has_sync_daemon_id = update_registry.windows_registry_read_int(RegistryHive.CurrentUser,
                                                                          moduleConfig.installerConfig.registrySyncDaemonApplicationKey, 
                                                                          "ID", 
                                                                          (InstallerCommon.Logger)App.runtime.services["logger"], 
                                                                          out sync_daemon_id);
                                                                     
      // Formatting an empty string writes a blank line; this is used throughout as a section
      // separator.
      WriteDiagnosticLog(string.Format("", Array.Empty<object>()));
      // Each section starts with a timestamp line so its entries can be matched against the
      // application logs.
      write_timestamp();
      WriteDiagnosticLog(string.Format("", Array.Empty<object>()));
      WriteDiagnosticLog(string.Format("Configuration:", Array.Empty<object>()));
      // The labels below are fixed text. A URL left null formats as an empty string, so a missing
      // port shows as an empty value.
      WriteDiagnosticLog(string.Format("\t user: {0}\\{1}", (object)Environment.UserDomainName, (object)Environment.UserName));
      WriteDiagnosticLog(string.Format("\t product id: {0}", (object)moduleConfig.installerConfig.productId));
      WriteDiagnosticLog(string.Format("\t product name: {0}", (object)moduleConfig.installerConfig.productName));
      WriteDiagnosticLog(string.Format("\t product guid: {0}", (object)moduleConfig.installerConfig.productGuid));
      WriteDiagnosticLog(string.Format("\t install folder: {0}", (object)moduleConfig.installerConfig.programFilesX86FolderName));
      WriteDiagnosticLog(string.Format("\t syncmf altitude: {0}", (object)moduleConfig.installerConfig.syncmfAltitude));
      WriteDiagnosticLog(string.Format("\t app.partner.shellext.server.tcp.host.port: {0}", (object)shellext_port));
      WriteDiagnosticLog(string.Format("\t app.partner.shell_extension.server.http.url: {0}", (object)moduleConfig.shellExtServerHttpUrl));
      WriteDiagnosticLog(string.Format("\t app.partner.sync.app.http.url: {0}", (object)syncClientHttpUrl));
      WriteDiagnosticLog(string.Format("\t app.partner.daemon.sync.http.url: {0}", (object)moduleConfig.syncDaemonHttpUrl));
      WriteDiagnosticLog(string.Format("\t galmetix.server.url: {0}", (object)moduleConfig.galmeTixHttpUri));
      WriteDiagnosticLog(string.Format("\t auto.update.server.url: {0}", (object)moduleConfig.autoUpdateServerHttpUrl));
      WriteDiagnosticLog(string.Format("\t sync daemon id: {0}", (object)sync_daemon_id));
      WriteDiagnosticLog(string.Format("\t build: {0}", (object)moduleConfig.installerConfig.installVersion.get_version()));
      WriteDiagnosticLog(string.Format("\t valmelor build: {0}", (object)moduleConfig.installerConfig.installedGalmeTixBuild));
      WriteDiagnosticLog(string.Format("\t user app data: {0}", (object)moduleConfig.installerConfig.systemPathUserLocalAppdata));
      WriteDiagnosticLog(string.Format("\t user profile path: {0}", (object)moduleConfig.installerConfig.systemPathUserProfile));
    }

    /// <summary>
    /// Writes a raw dump of registry values from HKEY_CURRENT_USER, grouped by key. Each value is
    /// printed only if its read succeeds, so a missing value just leaves no line.
    /// </summary>
    private static void log_registry()
    {
      WriteDiagnosticLog(string.Format("", Array.Empty<object>()));
      WriteDiagnosticLog(string.Format("Registry: ", Array.Empty<object>()));
      // windows_registry_read returns an object; a null result prints nothing.
      object obj = update_registry.windows_registry_read(RegistryHive.CurrentUser, 
                                                          moduleConfig.installerConfig.registryInstallerApplicationKey, 
                                                          "INSTALL.TOKEN", 
                                                          (InstallerCommon.Logger)App.runtime.services["logger"]);
      int port;
      if (obj != null)
      {
        string str = obj.ToString();
        WriteDiagnosticLog(string.Format("\t INSTALL.TOKEN: {0} ", (object)str));
      }
      // Each key heading starts with a CRLF and a tab, so that key's values form an indented block
      // under it.
      WriteDiagnosticLog(string.Format("\r\n\t {0}: ", (object)moduleConfig.installerConfig.registrySyncClientApplicationKey));
      if (update_registry.windows_registry_read_int(RegistryHive.CurrentUser, moduleConfig.installerConfig.registrySyncClientApplicationKey, "PORT", (InstallerCommon.Logger)App.runtime.services["logger"], out port))
        WriteDiagnosticLog(string.Format("\t\t PORT: {0} ", (object)port));
      if (update_registry.windows_registry_read_int(RegistryHive.CurrentUser, moduleConfig.installerConfig.registrySyncClientApplicationKey, "SYNCDAEMON.PORT", (InstallerCommon.Logger)App.runtime.services["logger"], out port))
        WriteDiagnosticLog(string.Format("\t\t SYNCDAEMON.PORT: {0} ", (object)port));
      if (update_registry.windows_registry_read_int(RegistryHive.CurrentUser, moduleConfig.installerConfig.registrySyncClientApplicationKey, "SHELLEXTENSION.PORT", (InstallerCommon.Logger)App.runtime.services["logger"], out port))
        WriteDiagnosticLog(string.Format("\t\t SHELLEXTENSION.PORT: {0} ", (object)port));
      if (update_registry.windows_registry_read_int(RegistryHive.CurrentUser, moduleConfig.installerConfig.registrySyncClientApplicationKey, "INFINITYSERVICE.PORT", (InstallerCommon.Logger)App.runtime.services["logger"], out port))
        WriteDiagnosticLog(string.Format("\t\t INFINITYSERVICE.PORT: {0} ", (object)port));

      // The canopy values sit in a subkey of registryAppGuidKey named by the build's gateway guid
      // constant.
      string canopy_prefs = string.Format("{0}\\{1}", moduleConfig.installerConfig.registryAppGuidKey, BuildConfig.welderix_dist_build_product_gateway_guid);
      obj = update_registry.windows_registry_read(RegistryHive.CurrentUser, canopy_prefs, "CANOPYSIGNIN", (InstallerCommon.Logger)App.runtime.services["logger"]);
      if (obj != null)
      {
        string str = obj.ToString();
        WriteDiagnosticLog(string.Format("\t\t CANOPYSIGNIN: {0} ", (object)str));
      }
      obj = update_registry.windows_registry_read(RegistryHive.CurrentUser, canopy_prefs, "CANOPYSTATE", (InstallerCommon.Logger)App.runtime.services["logger"]);
      if (obj != null)
      {
        string str = obj.ToString();
        WriteDiagnosticLog(string.Format("\t\t CANOPYSTATE: {0} ", (object)str));
      }
      obj = update_registry.windows_registry_read(RegistryHive.CurrentUser, canopy_prefs, "SYNCFOLDERACCESSLOCALPATH", (InstallerCommon.Logger)App.runtime.services["logger"]);
      if (obj != null)
      {
        string str = obj.ToString();
        WriteDiagnosticLog(string.Format("\t\t SYNCFOLDERACCESSLOCALPATH: {0} ", (object)str));
      }

      WriteDiagnosticLog(string.Format("\r\n\t {0}: ", (object)moduleConfig.installerConfig.registryShellExtensionApplicationKey));
      if (update_registry.windows_registry_read_int(RegistryHive.CurrentUser, moduleConfig.installerConfig.registryShellExtensionApplicationKey, "PORT", (InstallerCommon.Logger)App.runtime.services["logger"], out port))
        WriteDiagnosticLog(string.Format("\t\t PORT: {0} ", (object)port));
      if (update_registry.windows_registry_read_int(RegistryHive.CurrentUser, moduleConfig.installerConfig.registryShellExtensionApplicationKey, "DLL.PORT", (InstallerCommon.Logger)App.runtime.services["logger"], out port))
        WriteDiagnosticLog(string.Format("\t\t DLL.PORT: {0} ", (object)port));
      if (update_registry.windows_registry_read_int(RegistryHive.CurrentUser, moduleConfig.installerConfig.registryShellExtensionApplicationKey, "SYNCDAEMON.PORT", (InstallerCommon.Logger)App.runtime.services["logger"], out port))
        WriteDiagnosticLog(string.Format("\t\t SYNCDAEMON.PORT: {0} ", (object)port));
      WriteDiagnosticLog(string.Format("\r\n\t {0}: ", (object)moduleConfig.installerConfig.registrySyncDaemonApplicationKey));
      if (update_registry.windows_registry_read_int(RegistryHive.CurrentUser, moduleConfig.installerConfig.registrySyncDaemonApplicationKey, "PORT", (InstallerCommon.Logger)App.runtime.services["logger"], out port))
        WriteDiagnosticLog(string.Format("\t\t PORT: {0} ", (object)port));
      // The port variable is reused to hold the daemon's ID value.
      if (update_registry.windows_registry_read_int(RegistryHive.CurrentUser, moduleConfig.installerConfig.registrySyncDaemonApplicationKey, "ID", (InstallerCommon.Logger)App.runtime.services["logger"], out port))
        WriteDiagnosticLog(string.Format("\t\t ID: {0} ", (object)port));

      WriteDiagnosticLog(string.Format("\r\n\t {0}: ", (object)moduleConfig.installerConfig.registryAutoUpdateApplicationKey));
      if (update_registry.windows_registry_read_int(RegistryHive.CurrentUser, moduleConfig.installerConfig.registryAutoUpdateApplicationKey, "PORT", (InstallerCommon.Logger)App.runtime.services["logger"], out port))
        WriteDiagnosticLog(string.Format("\t\t PORT: {0} ", (object)port));
    }

    /// <summary>
    /// Writes whether each component is installed, running and answering. It also sets
    /// sync_daemon_operational, which decides whether the daemon queries run.
    /// </summary>
    private static void applications_status()
    {      
      WriteDiagnosticLog(string.Format("", Array.Empty<object>()));
      WriteDiagnosticLog(string.Format("Applications Status:", Array.Empty<object>()));
      
      try 
      {
        // The service name is checked without its file extension. Any exception from the check is
        // recorded as not running rather than stopping the run.
        bool isServiceRunning = Utils.ping_service(Path.GetFileNameWithoutExtension(moduleConfig.installerConfig.galmeTixServceName));
        WriteDiagnosticLog(string.Format("\t valmelor running: {0}", isServiceRunning));
      }
      catch (Exception)
      {
        WriteDiagnosticLog(string.Format("\t valmelor running: false", Array.Empty<object>()));
      }

      // Reset first, so a second pass does not inherit true from the first.
      moduleConfig.sync_daemon_operational = false;
      bool isRunning = Utils.is_python_package_running(moduleConfig.installerConfig.syncDaemonName);
      WriteDiagnosticLog(string.Format("\t sync daemon running: {0}", isRunning));
      if (isRunning)
      {
        // A running process is not enough: the daemon must also answer at syncDaemonHttpUrl, which
        // log_configuration set earlier in the pass.
        moduleConfig.sync_daemon_operational = Utils.PingDaemon(moduleConfig.syncDaemonHttpUrl);
        WriteDiagnosticLog(string.Format("\t sync daemon operational: {0}", moduleConfig.sync_daemon_operational));
      }

      // exists checks the file path computed by the package, and running checks for the process by
      // name. The sync client app is not pinged.
      string file_path = moduleConfig.productPackage.GetComponentFilePath(moduleConfig.installerConfig.productId, moduleConfig.installerConfig.syncApplicationName);
      bool isInstalled = File.Exists(file_path);
      isRunning = Utils.is_running(moduleConfig.installerConfig.syncApplicationName);
      WriteDiagnosticLog(string.Format("\t sync client app: [{0}] [exists:{1}] [running:{2}]", file_path, isInstalled, isRunning));

      // The shell extension path is looked up under the "Shell Extension" component rather than
      // the product id.
      file_path = moduleConfig.productPackage.GetComponentFilePath("Shell Extension", moduleConfig.installerConfig.shellExtName);
      isInstalled = File.Exists(file_path);
      isRunning = Utils.is_running(moduleConfig.installerConfig.shellExtName);
      bool isResponding = false;
      // Pinged only when running, so a stopped app shows responding:false without a network call.
      if (isRunning) isResponding = Utils.PingDaemon(moduleConfig.shellExtServerHttpUrl);
      WriteDiagnosticLog(string.Format("\t shell extension server app: [{0}] [exists:{1}] [running:{2}] [responding:{3}]", file_path, isInstalled, isRunning, isResponding));

      // The auto updater's path is looked up under the "Installer" component, and it gets the same
      // running and responding checks as the shell extension.
      file_path = moduleConfig.productPackage.GetComponentFilePath("Installer", moduleConfig.installerConfig.autoUpgraderName);
      isInstalled = File.Exists(file_path);
      isRunning = Utils.is_running(moduleConfig.installerConfig.autoUpgraderName);
      isResponding = false;
      if (isRunning) isResponding = Utils.PingDaemon(moduleConfig.autoUpdateServerHttpUrl);
      WriteDiagnosticLog(string.Format("\t auto update app: [{0}] [exists:{1}] [running:{2}] [responding:{3}]", file_path, isInstalled, isRunning, isResponding));
    }

    /// <summary>
    /// Requests the named diagnostic from the local service into resultPath and records in the
    /// diagnostic log whether it arrived. Errors go only to the application logger, so the
    /// collection continues.
    /// </summary>
    private static void get_admin_logs(string resultPath, string diagnosticRequest)
    {
      InstallerCommon.Logger logger = (InstallerCommon.Logger)App.runtime.services["logger"];
      bool diagnosticReceived = false;

      try 
      {
        // Only the returned flag decides which of the two lines below is written.
        diagnosticReceived = DiagnosticInfinityService.Diagnostic(moduleConfig.galmeTixHttpUri, resultPath, diagnosticRequest);
      }
      catch (Exception e) 
      {
        logger.log(string.Format("ValmeLor exception getting admin logs: [{0}]", e.Message));
      }
      
      WriteDiagnosticLog(string.Format("", Array.Empty<object>()));
      write_timestamp();
      if (diagnosticReceived)
        WriteDiagnosticLog(string.Format("ValmeLor /v2/diagnostics: Received", Array.Empty<object>()));
      else
        WriteDiagnosticLog(string.Format("ValmeLor /v2/diagnostics: Did not receive", Array.Empty<object>()));
    }

    /// <summary>
    /// Fetches the daemon's sync gateway list, serializes it to JSON and appends it to the
    /// diagnostic log under a timestamp. The error handling here is repeated in every get_sync_*
    /// and get_schedule_* query.
    /// </summary>
    private static void get_sync_gateways()
    {
      string functionName = "get_sync_gateways";
      try 
      {
        ArrayList _syncGateways = SyncGateway.GetSyncGateways(moduleConfig.syncDaemonHttpUrl);
        JavaScriptSerializer _jsSer = new JavaScriptSerializer();
        // The serializer's default length cap would throw on a large list, so it is raised to the
        // maximum.
        _jsSer.MaxJsonLength = System.Int32.MaxValue;
        string _strJson = InstallerCommon.Utils.FormatOutput(_jsSer.Serialize(_syncGateways));
        WriteDiagnosticLog(string.Format("", Array.Empty<object>()));
        write_timestamp();
        WriteDiagnosticLog(string.Format("Gateways /sync/v2/sync_gateway:\r\n{0}", (object)_strJson));
      }
      catch (WebException e)
      {
        // No response means the request never got an HTTP reply, for example because nothing is
        // listening on the daemon port.
        if (e.Response == null)
        {
          // Thrown from inside a catch clause, it skips the sibling catch (Exception) below and
          // reaches the retry loop in support_diagnostics.
          throw new DaemonConnectionException();
        }
        else 
        {
          // The status code and the X-Reason and X-Status headers come from the daemon's error
          // reply. They are logged together so the line explains the refusal.
          int code = (int)((HttpWebResponse)e.Response).StatusCode;
          string reason = ((HttpWebResponse)e.Response).Headers.Get("X-Reason");
          string status = ((HttpWebResponse)e.Response).Headers.Get("X-Status");
          // A 500 is written to the diagnostic log only; any other status is also sent to Sentry.
          if (code == 500) 
          {
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, functionName, e.Message, reason, status);
            WriteDiagnosticLog(msg);
          }
          else 
          {  
            // In capturing this Exception, specify a caller signature for better grouping of exceptions.
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, functionName, e.Message, reason, status);
            WriteDiagnosticLog(msg);
            // Reported after logging and not rethrown, so the caller counts the step as complete
            // and does not retry it.
            Sentry.SendErrorToSentry(e, "support_diagnostics.exe", msg);
          }
        }
      }
      catch (Exception e)
      {
        // Any other error, such as a serialization failure, is also logged and reported without
        // rethrowing, so it is not retried.
        string msg = string.Format("Unexpected Exception [{0}] [{1}]", functionName, e.Message);
        WriteDiagnosticLog(msg);
        Sentry.SendErrorToSentry(e, "support_diagnostics", msg);
      }
    }

    /// <summary>
    /// Same query and error handling as get_sync_gateways, for the list of sync folders.
    /// </summary>
    private static void get_sync_folders()
    {
      string functionName = "get_sync_folders";
      try 
      {
        ArrayList _syncFolders = Lanvanix.Util.SyncFolder.GetSyncFolders(moduleConfig.syncDaemonHttpUrl);
        JavaScriptSerializer _jsSer = new JavaScriptSerializer();
        _jsSer.MaxJsonLength = System.Int32.MaxValue;
        string _strJson = InstallerCommon.Utils.FormatOutput(_jsSer.Serialize(_syncFolders));
        WriteDiagnosticLog(string.Format("", Array.Empty<object>()));
        write_timestamp();
        WriteDiagnosticLog(string.Format("Folders /sync/v2/sync_folder:\r\n{0}", (object)_strJson));
      }
      catch (WebException e)
      {
        if (e.Response == null)
        {
          throw new DaemonConnectionException();
        }
        else 
        {
          int code = (int)((HttpWebResponse)e.Response).StatusCode;
          string reason = ((HttpWebResponse)e.Response).Headers.Get("X-Reason");
          string status = ((HttpWebResponse)e.Response).Headers.Get("X-Status");
          if (code == 500) 
          {
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, functionName, e.Message, reason, status);
            WriteDiagnosticLog(msg);
          }
          else 
          {  
            // In capturing this Exception, specify a caller signature for better grouping of exceptions.
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, functionName, e.Message, reason, status);
            WriteDiagnosticLog(msg);
            Sentry.SendErrorToSentry(e, "support_diagnostics.exe", msg);
          }
        }
      }
      catch (Exception e)
      {
        string msg = string.Format("Unexpected Exception [{0}] [{1}]", functionName, e.Message);
        WriteDiagnosticLog(msg);
        Sentry.SendErrorToSentry(e, "support_diagnostics", msg);
      }
    }

    /// <summary>
    /// msgSubject labels the section: "Current Progress" before the retries and "Current Progress
    /// After Retry" after, so the two snapshots can be told apart. The name in error lines stays
    /// get_sync_progress for both.
    /// </summary>
    private static void get_sync_progress(string msgSubject)
    {
      string functionName = "get_sync_progress";
      try 
      {
        // Progress comes back as a dictionary rather than a list, but it is serialized and logged
        // the same way.
        Dictionary<string, object> _syncProgress= SyncProgress.GetSyncProgress(moduleConfig.syncDaemonHttpUrl);
        JavaScriptSerializer _jsSer = new JavaScriptSerializer();
        _jsSer.MaxJsonLength = System.Int32.MaxValue;
        string _strJson = InstallerCommon.Utils.FormatOutput(_jsSer.Serialize(_syncProgress));
        WriteDiagnosticLog(string.Format("", Array.Empty<object>()));
        write_timestamp();
        WriteDiagnosticLog(string.Format("{0} /sync/v2/sync_progress:\r\n{1}", msgSubject, (object)_strJson));
      }
      catch (WebException e)
      {
        if (e.Response == null)
        {
          throw new DaemonConnectionException();
        }
        else 
        {
          int code = (int)((HttpWebResponse)e.Response).StatusCode;
          string reason = ((HttpWebResponse)e.Response).Headers.Get("X-Reason");
          string status = ((HttpWebResponse)e.Response).Headers.Get("X-Status");
          if (code == 500) 
          {
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, functionName, e.Message, reason, status);
            WriteDiagnosticLog(msg);
          }
          else 
          {  
            // In capturing this Exception, specify a caller signature for better grouping of exceptions.
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, functionName, e.Message, reason, status);
            WriteDiagnosticLog(msg);
            Sentry.SendErrorToSentry(e, "support_diagnostics.exe", msg);
          }
        }
      }
      catch (Exception e)
      {
        string msg = string.Format("Unexpected Exception [{0}] [{1}]", functionName, e.Message);
        WriteDiagnosticLog(msg);
        Sentry.SendErrorToSentry(e, "support_diagnostics", msg);
      }
    }

    /// <summary>
    /// Logs the pending list under the caller's label. retry_pending_items fetches the same list
    /// again itself rather than reusing this output.
    /// </summary>
    private static void get_sync_pending(string msgSubject)
    {
      string functionName = "get_sync_pending";
      try 
      {
        ArrayList _syncPending = SyncPending.GetSyncPending(moduleConfig.syncDaemonHttpUrl);
        JavaScriptSerializer _jsSer = new JavaScriptSerializer();
        _jsSer.MaxJsonLength = System.Int32.MaxValue;
        string _strJson = InstallerCommon.Utils.FormatOutput(_jsSer.Serialize(_syncPending));
        WriteDiagnosticLog(string.Format("", Array.Empty<object>()));
        write_timestamp();
        WriteDiagnosticLog(string.Format("{0} /sync/v2/sync_pending:\r\n{1}", msgSubject, (object)_strJson));
      }
      catch (WebException e)
      {
        if (e.Response == null)
        {
          throw new DaemonConnectionException();
        }
        else 
        {
          int code = (int)((HttpWebResponse)e.Response).StatusCode;
          string reason = ((HttpWebResponse)e.Response).Headers.Get("X-Reason");
          string status = ((HttpWebResponse)e.Response).Headers.Get("X-Status");
          if (code == 500) 
          {
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, functionName, e.Message, reason, status);
            WriteDiagnosticLog(msg);
          }
          else 
          {  
            // In capturing this Exception, specify a caller signature for better grouping of exceptions.
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, functionName, e.Message, reason, status);
            WriteDiagnosticLog(msg);
            Sentry.SendErrorToSentry(e, "support_diagnostics.exe", msg);
          }
        }
      }
      catch (Exception e)
      {
        string msg = string.Format("Unexpected Exception [{0}] [{1}]", functionName, e.Message);
        WriteDiagnosticLog(msg);
        Sentry.SendErrorToSentry(e, "support_diagnostics", msg);
      }
    }

    /// <summary>
    /// Logs the failure list under the caller's label; it is called once before and once after the
    /// retries.
    /// </summary>
    private static void get_sync_failure(string msgSubject)
    {
      string functionName = "get_sync_failure";
      try 
      {
        ArrayList _syncFailure= SyncFailure.GetSyncFailure(moduleConfig.syncDaemonHttpUrl);
        JavaScriptSerializer _jsSer = new JavaScriptSerializer();
        _jsSer.MaxJsonLength = System.Int32.MaxValue;
        string _strJson = InstallerCommon.Utils.FormatOutput(_jsSer.Serialize(_syncFailure));
        WriteDiagnosticLog(string.Format("", Array.Empty<object>()));
        write_timestamp();
        WriteDiagnosticLog(string.Format("{0} /sync/v2/sync_failure:\r\n{1}", msgSubject, (object)_strJson));
      }
      catch (WebException e)
      {
        if (e.Response == null)
        {
          throw new DaemonConnectionException();
        }
        else 
        {
          int code = (int)((HttpWebResponse)e.Response).StatusCode;
          string reason = ((HttpWebResponse)e.Response).Headers.Get("X-Reason");
          string status = ((HttpWebResponse)e.Response).Headers.Get("X-Status");
          if (code == 500) 
          {
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, functionName, e.Message, reason, status);
            WriteDiagnosticLog(msg);
          }
          else 
          {  
            // In capturing this Exception, specify a caller signature for better grouping of exceptions.
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, functionName, e.Message, reason, status);
            WriteDiagnosticLog(msg);
            Sentry.SendErrorToSentry(e, "support_diagnostics.exe", msg);
          }
        }
      }
      catch (Exception e)
      {
        string msg = string.Format("Unexpected Exception [{0}] [{1}]", functionName, e.Message);
        WriteDiagnosticLog(msg);
        Sentry.SendErrorToSentry(e, "support_diagnostics", msg);
      }
    }

    /// <summary>
    /// Logs the conflict list under the caller's label, with the same error handling as the other
    /// queries.
    /// </summary>
    private static void get_sync_conflicts(string msgSubject)
    {
      string functionName = "get_sync_conflicts";
      try 
      {
        ArrayList _syncConflicts = SyncConflict.GetSyncConflict(moduleConfig.syncDaemonHttpUrl);
        JavaScriptSerializer _jsSer = new JavaScriptSerializer();
        _jsSer.MaxJsonLength = System.Int32.MaxValue;
        string _strJson = InstallerCommon.Utils.FormatOutput(_jsSer.Serialize(_syncConflicts));
        WriteDiagnosticLog(string.Format("", Array.Empty<object>()));
        write_timestamp();
        WriteDiagnosticLog(string.Format("{0} /sync/v2/sync_conflict:\r\n{1}", msgSubject, (object)_strJson));
      }
      catch (WebException e)
      {
        if (e.Response == null)
        {
          throw new DaemonConnectionException();
        }
        else 
        {
          int code = (int)((HttpWebResponse)e.Response).StatusCode;
          string reason = ((HttpWebResponse)e.Response).Headers.Get("X-Reason");
          string status = ((HttpWebResponse)e.Response).Headers.Get("X-Status");
          if (code == 500) 
          {
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, functionName, e.Message, reason, status);
            WriteDiagnosticLog(msg);
          }
          else 
          {  
            // In capturing this Exception, specify a caller signature for better grouping of exceptions.
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, functionName, e.Message, reason, status);
            WriteDiagnosticLog(msg);
            Sentry.SendErrorToSentry(e, "support_diagnostics.exe", msg);
          }
        }
      }
      catch (Exception e)
      {
        string msg = string.Format("Unexpected Exception [{0}] [{1}]", functionName, e.Message);
        WriteDiagnosticLog(msg);
        Sentry.SendErrorToSentry(e, "support_diagnostics", msg);
      }
    }
    private static void get_sync_excluded()
    {
      string functionName = "get_sync_excluded";
      try 
      {
        ArrayList _syncExcludes = SyncExcluded.GetExcluded(moduleConfig.syncDaemonHttpUrl);
        JavaScriptSerializer _jsSer = new JavaScriptSerializer();
        _jsSer.MaxJsonLength = System.Int32.MaxValue;
        string _strJson = InstallerCommon.Utils.FormatOutput(_jsSer.Serialize(_syncExcludes));
        WriteDiagnosticLog(string.Format("", Array.Empty<object>()));
        write_timestamp();
        WriteDiagnosticLog(string.Format("Sync Excluded /sync/v2/sync_excluded:\r\n{0}", (object)_strJson));
      }
      catch (WebException e)
      {
        if (e.Response == null)
        {
          throw new DaemonConnectionException();
        }
        else 
        {
          int code = (int)((HttpWebResponse)e.Response).StatusCode;
          string reason = ((HttpWebResponse)e.Response).Headers.Get("X-Reason");
          string status = ((HttpWebResponse)e.Response).Headers.Get("X-Status");
          if (code == 500) 
          {
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, functionName, e.Message, reason, status);
            WriteDiagnosticLog(msg);
          }
          else 
          {  
            // In capturing this Exception, specify a caller signature for better grouping of exceptions.
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, functionName, e.Message, reason, status);
            WriteDiagnosticLog(msg);
            Sentry.SendErrorToSentry(e, "support_diagnostics.exe", msg);
          }
        }
      }
      catch (Exception e)
      {
        string msg = string.Format("Unexpected Exception [{0}] [{1}]", functionName, e.Message);
        WriteDiagnosticLog(msg);
        Sentry.SendErrorToSentry(e, "support_diagnostics", msg);
      }
    }

    /// <summary>
    /// Logs the exclusion list. It takes no label because it runs only once, before the retries.
    /// </summary>
    private static void get_sync_exclusions()
    {
      string functionName = "get_sync_exclusions";
      try 
      {
        ArrayList _syncExclusions = SyncExclusion.ListExclusions(moduleConfig.syncDaemonHttpUrl);
        JavaScriptSerializer _jsSer = new JavaScriptSerializer();
        _jsSer.MaxJsonLength = System.Int32.MaxValue;
        string _strJson = InstallerCommon.Utils.FormatOutput(_jsSer.Serialize(_syncExclusions));
        WriteDiagnosticLog(string.Format("", Array.Empty<object>()));
        write_timestamp();
        WriteDiagnosticLog(string.Format("Sync Exclusions /sync/v2/sync_exclusions:\r\n{0}", (object)_strJson));
      }
      catch (WebException e)
      {
        if (e.Response == null)
        {
          throw new DaemonConnectionException();
        }
        else 
        {
          int code = (int)((HttpWebResponse)e.Response).StatusCode;
          string reason = ((HttpWebResponse)e.Response).Headers.Get("X-Reason");
          string status = ((HttpWebResponse)e.Response).Headers.Get("X-Status");
          if (code == 500) 
          {
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, functionName, e.Message, reason, status);
            WriteDiagnosticLog(msg);
          }
          else 
          {  
            // In capturing this Exception, specify a caller signature for better grouping of exceptions.
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, functionName, e.Message, reason, status);
            WriteDiagnosticLog(msg);
            Sentry.SendErrorToSentry(e, "support_diagnostics.exe", msg);
          }
        }
      }
      catch (Exception e)
      {
        string msg = string.Format("Unexpected Exception [{0}] [{1}]", functionName, e.Message);
        WriteDiagnosticLog(msg);
        Sentry.SendErrorToSentry(e, "support_diagnostics", msg);
      }
    }

    /// <summary>
    /// Logs the trash list under the caller's label, once before and once after the retries.
    /// </summary>
    private static void get_sync_trash(string msgSubject)
    {
      string functionName = "get_sync_trash";
      try 
      {
        ArrayList _syncTrash = SyncTrash.GetSyncTrash(moduleConfig.syncDaemonHttpUrl);
        JavaScriptSerializer _jsSer = new JavaScriptSerializer();
        _jsSer.MaxJsonLength = System.Int32.MaxValue;
        string _strJson = InstallerCommon.Utils.FormatOutput(_jsSer.Serialize(_syncTrash));
        WriteDiagnosticLog(string.Format("", Array.Empty<object>()));
        write_timestamp();
        WriteDiagnosticLog(string.Format("{0} /sync/v2/sync_trash:\r\n{1}", msgSubject, (object)_strJson));
      }
      catch (WebException e)
      {
        if (e.Response == null)
        {
          throw new DaemonConnectionException();
        }
        else 
        {
          int code = (int)((HttpWebResponse)e.Response).StatusCode;
          string reason = ((HttpWebResponse)e.Response).Headers.Get("X-Reason");
          string status = ((HttpWebResponse)e.Response).Headers.Get("X-Status");
          if (code == 500) 
          {
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, functionName, e.Message, reason, status);
            WriteDiagnosticLog(msg);
          }
          else 
          {  
            // In capturing this Exception, specify a caller signature for better grouping of exceptions.
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, functionName, e.Message, reason, status);
            WriteDiagnosticLog(msg);
            Sentry.SendErrorToSentry(e, "support_diagnostics.exe", msg);
          }
        }
      }
      catch (Exception e)
      {
        string msg = string.Format("Unexpected Exception [{0}] [{1}]", functionName, e.Message);
        WriteDiagnosticLog(msg);
        Sentry.SendErrorToSentry(e, "support_diagnostics", msg);
      }
    }

    /// <summary>
    /// Logs the daemon's sync schedule; it runs once, before the retries.
    /// </summary>
    private static void get_schedule_sync()
    {
      string functionName = "get_schedule_sync";
      try 
      {
        ArrayList _scheduleSync = ScheduleSync.GetScheduleSync(moduleConfig.syncDaemonHttpUrl);
        JavaScriptSerializer _jsSer = new JavaScriptSerializer();
        _jsSer.MaxJsonLength = System.Int32.MaxValue;
        string _strJson = InstallerCommon.Utils.FormatOutput(_jsSer.Serialize(_scheduleSync));
        WriteDiagnosticLog(string.Format("", Array.Empty<object>()));
        write_timestamp();
        WriteDiagnosticLog(string.Format("Schedule Sync /sync/v2/schedule_sync:\r\n{0}", (object)_strJson));
      }
      catch (WebException e)
      {
        if (e.Response == null)
        {
          throw new DaemonConnectionException();
        }
        else 
        {
          int code = (int)((HttpWebResponse)e.Response).StatusCode;
          string reason = ((HttpWebResponse)e.Response).Headers.Get("X-Reason");
          string status = ((HttpWebResponse)e.Response).Headers.Get("X-Status");
          if (code == 500) 
          {
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, functionName, e.Message, reason, status);
            WriteDiagnosticLog(msg);
          }
          else 
          {  
            // In capturing this Exception, specify a caller signature for better grouping of exceptions.
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, functionName, e.Message, reason, status);
            WriteDiagnosticLog(msg);
            Sentry.SendErrorToSentry(e, "support_diagnostics.exe", msg);
          }
        }
      }
      catch (Exception e)
      {
        string msg = string.Format("Unexpected Exception [{0}] [{1}]", functionName, e.Message);
        WriteDiagnosticLog(msg);
        Sentry.SendErrorToSentry(e, "support_diagnostics", msg);
      }
    }

    /// <summary>
    /// Logs the daemon's trash schedule; it is the last query before pending items are retried.
    /// </summary>
    private static void get_schedule_trash()
    {
      string functionName = "get_schedule_trash";
      try 
      {
        ArrayList _scheduleTrash = ScheduleTrash.GetScheduleTrash(moduleConfig.syncDaemonHttpUrl);
        JavaScriptSerializer _jsSer = new JavaScriptSerializer();
        _jsSer.MaxJsonLength = System.Int32.MaxValue;
        string _strJson = InstallerCommon.Utils.FormatOutput(_jsSer.Serialize(_scheduleTrash));
        WriteDiagnosticLog(string.Format("", Array.Empty<object>()));
        write_timestamp();
        WriteDiagnosticLog(string.Format("Schedule Trash /sync/v2/schedule_trash:\r\n{0}", (object)_strJson));
      }
      catch (WebException e)
      {
        if (e.Response == null)
        {
          throw new DaemonConnectionException();
        }
        else 
        {
          int code = (int)((HttpWebResponse)e.Response).StatusCode;
          string reason = ((HttpWebResponse)e.Response).Headers.Get("X-Reason");
          string status = ((HttpWebResponse)e.Response).Headers.Get("X-Status");
          if (code == 500) 
          {
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, functionName, e.Message, reason, status);
            WriteDiagnosticLog(msg);
          }
          else 
          {  
            // In capturing this Exception, specify a caller signature for better grouping of exceptions.
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, functionName, e.Message, reason, status);
            WriteDiagnosticLog(msg);
            Sentry.SendErrorToSentry(e, "support_diagnostics.exe", msg);
          }
        }
      }
      catch (Exception e)
      {
        string msg = string.Format("Unexpected Exception [{0}] [{1}]", functionName, e.Message);
        WriteDiagnosticLog(msg);
        Sentry.SendErrorToSentry(e, "support_diagnostics", msg);
      }
    }

    /// <summary>
    /// Asks the daemon to retry up to 20 pending items, one at a time, and logs each outcome.
    /// Connection failures end the loop early but are never rethrown, so the caller's retry loop
    /// never repeats this step.
    /// </summary>
    private static void retry_pending_items()
    {
      // Upper bound on items examined per run; it is lowered to the list size when fewer are
      // pending.
      int maxRetries = 20;
      WriteDiagnosticLog(string.Format("", Array.Empty<object>()));
      write_timestamp();
      WriteDiagnosticLog(string.Format("Retrying Pending Items POST /sync/v2/sync_pending_retry:\r\n", Array.Empty<object>()));
      string _path = null;
      try 
      {
        ArrayList _syncPending = SyncPending.GetSyncPending(moduleConfig.syncDaemonHttpUrl);
        // Example: 50 pending items give 20, and 3 give 3. Only the first maxRetries entries are
        // looked at, and entries of other categories still use up a slot without sending a
        // request.
        if (_syncPending.Count < maxRetries) maxRetries = _syncPending.Count;
        WriteDiagnosticLog(string.Format("Total of {0} pending items in the pending list.  {1} will be retried.", _syncPending.Count, maxRetries));

        bool isDaemonConnected = true;
        // isDaemonConnected stops the loop after a lost connection or an unexpected error, so the
        // remaining items are left untried.
        for (int i = 0; i < maxRetries && isDaemonConnected; i++)
        {
          // Each entry is a dictionary from the pending list. A missing key or a different type
          // throws outside the inner try, lands in the outer catch and ends all retries.
          Dictionary<string, object> _item = (Dictionary<string, object>)_syncPending[i];
          _path = _item["sync.pending.local.path"].ToString();
          string _category = _item["sync.pending.category"].ToString();
          // Only "failed" and "dirty" items are sent for retry; other categories are logged as not
          // retried.
          if (_category == "failed" || _category == "dirty")
          {
            try 
            {
              // A one-second pause before each request paces the retries, so 20 items take at
              // least 20 seconds.
              Thread.Sleep(1000);
              Lanvanix.Util.SyncPendingRetry.Retry(moduleConfig.syncDaemonHttpUrl, _path);
              // A successful retry is written as a 200 line with the item's local path.
              WriteDiagnosticLog(string.Format("{0} {1}", 200, _path));
            }
            catch (WebException e)
            {
              // No response means the daemon is unreachable, so the loop stops here instead of
              // trying every remaining item.
              if (e.Response == null)
              {
                WriteDiagnosticLog(string.Format("Cannot connect to the sync daemon.  Aborting retries. [{0}]", e.Message));
                isDaemonConnected = false;
              }
              else 
              {
                int code = (int)((HttpWebResponse)e.Response).StatusCode;
                string reason = ((HttpWebResponse)e.Response).Headers.Get("X-Reason");
                string status = ((HttpWebResponse)e.Response).Headers.Get("X-Status");
                // A 429 means the daemon is throttling. The code waits as long as Retry-After
                // asks, then moves to the next item, so the throttled item itself is not sent
                // again.
                if (code == 429) 
                {
                  // Convert.ToInt32 of a missing header, which is null, yields 0, and that selects
                  // the 5-second default below. Example: "Retry-After: 3" waits 3000 ms.
                  int retryInSeconds = Convert.ToInt32(((HttpWebResponse)e.Response).Headers.Get("Retry-After"));
                  string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}] [Retry-After:{5}]", code, _path, e.Message, reason, status, retryInSeconds);
                  WriteDiagnosticLog(msg);
                  if (retryInSeconds > 0)
                    Thread.Sleep(retryInSeconds * 1000);
                  else
                    Thread.Sleep(5000);
                }
                else if (code == 500) 
                {
                  string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, _path, e.Message, reason, status);
                  WriteDiagnosticLog(msg);
                }
                else 
                {  
                  // In capturing this Exception, specify a caller signature for better grouping of exceptions.
                  string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, _path, e.Message, reason, status);
                  WriteDiagnosticLog(msg);
                  Sentry.SendErrorToSentry(e, "support_diagnostics.exe", msg);
                }
              }
            }
            catch (Exception e)
            {
              string msg = string.Format("Unexpected Exception [{0}] [{1}]", _path, e.Message);
              WriteDiagnosticLog(msg);
              WriteDiagnosticLog("Stopping Pending Retries");
              Sentry.SendErrorToSentry(e, "support_diagnostics", msg);
              isDaemonConnected = false;
            }
          }
          else 
          {
            // Items in any other category are listed with their category, so the bundle shows why
            // they were left alone.
            WriteDiagnosticLog(string.Format("did not retry [{0}] [{1}]", _path, _category));
          }
        }
      }
      catch (WebException e)
      {
        // Reached when fetching the pending list fails before any item is tried, or when something
        // escapes the inner handlers.
        if (e.Response == null)
        {
          WriteDiagnosticLog(string.Format("Cannot connect to the sync daemon. [{0}]", e.Message));
        }
        else 
        {
          int code = (int)((HttpWebResponse)e.Response).StatusCode;
          string reason = ((HttpWebResponse)e.Response).Headers.Get("X-Reason");
          string status = ((HttpWebResponse)e.Response).Headers.Get("X-Status");
          if (code == 500) 
          {
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, _path, e.Message, reason, status);
            WriteDiagnosticLog(msg);
          }
          else 
          {  
            // In capturing this Exception, specify a caller signature for better grouping of exceptions.
            string msg = string.Format("{0} {1} [{2}] [X-Reason: {3}] [X-Status: {4}]", code, _path, e.Message, reason, status);
            WriteDiagnosticLog(msg);
            Sentry.SendErrorToSentry(e, "support_diagnostics.exe", msg);
          }
        }
      }
      catch (Exception e)
      {
        string msg = string.Format("Unexpected Exception [{0}]", e.Message);
        WriteDiagnosticLog(msg);
        Sentry.SendErrorToSentry(e, "support_diagnostics", msg);
      }
      // Closing timestamp, so the time taken by the retries can be read from the log.
      write_timestamp();
    }

    /// <summary>
    /// Copies the user's .log and .json files from userInstallPath into user_logs_process_path,
    /// keeping their relative folder layout. A disk-full error sets the shared flag and stops the
    /// copy.
    /// </summary>
    private static void get_user_application_logs(string user_logs_process_path)
    {
      InstallerCommon.Logger logger = (InstallerCommon.Logger)App.runtime.services["logger"];
      logger.log(string.Format("", Array.Empty<object>()));
      logger.log(string.Format("Gathering User Logs:\r\n", Array.Empty<object>()));

      Dictionary<string, List<FolderProcessing.ChildFile>> comboProcessingChildren = new Dictionary<string, List<FolderProcessing.ChildFile>>();
      FolderProcessing folderProcessing = new FolderProcessing(moduleConfig.installerConfig.userInstallPath);
      // Fills comboProcessingChildren with the files found under userInstallPath, grouped by key.
      // The loops below use only each entry's path and name.
      folderProcessing.get_children(true, comboProcessingChildren);

      foreach (string parentKey in comboProcessingChildren.Keys)
      {
        List<FolderProcessing.ChildFile> children = comboProcessingChildren[parentKey];
        foreach (FolderProcessing.ChildFile file in children)
        {
          // Any path containing "\Build" is left out of the bundle.
          if (!file.file_path.Contains("\\Build"))
          {
            // Contains rather than EndsWith for ".log" also picks up names such as app.log.1,
            // while JSON files must end in ".json".
            if (file.file_name.Contains(".log") || file.file_name.EndsWith(".json"))
            {
              // Example: with userInstallPath C:\Data\App and destination D:\out\before_retry,
              // C:\Data\App\Logs\a.log becomes D:\out\before_retry\Logs\a.log. Replace swaps every
              // occurrence of the install path within the string.
              string dest = file.file_path.Replace(moduleConfig.installerConfig.userInstallPath, user_logs_process_path);
              // Target folders are created on demand, because File.Copy does not create them.
              if (!System.IO.Directory.Exists(Path.GetDirectoryName(dest))) System.IO.Directory.CreateDirectory(Path.GetDirectoryName(dest));
              try 
              {
                // File.Copy without overwrite throws if the target exists. That lands in the
                // general catch, and only that file is skipped.
                File.Copy(file.file_path, dest);
                logger.log(string.Format("\t [{0}]", file.file_path));
              }
              catch (System.IO.IOException e) when (e.HResult == -2147024784)
              {
                // there's no disk space, stop this diagnostics and delete the partial diagnostics
                moduleConfig.fatal_disk_full_error = true;
                string msg = string.Format("Disk is full. Stopping file copy operations. Failed to copy [{0} ==> {1}].", file.file_path, dest);
                logger.log(msg);
                // Returning leaves the remaining files uncopied. The caller checks
                // fatal_disk_full_error and aborts the run.
                return;
              }
              catch (Exception e)
              {
                string msg = string.Format("\t Unexpected Exception Copying Log File [{0} ==> {1}] [{2}]", file.file_path, dest, e.Message);
                logger.log(msg);
                Sentry.SendErrorToSentry(e, "support_diagnostics", msg);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Zips processing_path into a new file named &lt;productId&gt;_diagnostics_&lt;epoch&gt;.zip
    /// inside its own random temp folder, and returns that path through the out parameter.
    /// </summary>
    private static void zip_diagnostic_results(string processing_path, out string diagnostic_zip_path)
    {
      InstallerCommon.Logger logger = (InstallerCommon.Logger)App.runtime.services["logger"];

      // The zip goes into a newly created temp folder, separate from processing_path and from the
      // results folder that support_diagnostics deletes.
      diagnostic_zip_path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      Directory.CreateDirectory(diagnostic_zip_path);
      string epoch = Utils.to_epoch(DateTime.Now).ToString();
      // Example: product id P and an epoch value of 12345 give P_diagnostics_12345.zip.
      diagnostic_zip_path = Path.Combine(diagnostic_zip_path, string.Format("{0}_diagnostics_{1}.zip", moduleConfig.installerConfig.productId, epoch));
      // Throws UnauthorizedAccessException when access is denied. The caller uses that to start
      // its second pass.
      ZipFile.CreateFromDirectory(processing_path, diagnostic_zip_path);
      logger.log(string.Format("diagnostics zip file created: {0}", diagnostic_zip_path));
    }

    /// <summary>
    /// Copies the zip to the Desktop folder under the user profile, falling back once to
    /// userInstallPath when that folder does not exist. Returns true only after a successful copy.
    /// </summary>
    private static bool copy_to_desktop(string diagnostic_zip_path, out string diagnostic_desktop_path, out string sentryEventId)
    {
      sentryEventId = null;
      InstallerCommon.Logger logger = (InstallerCommon.Logger)App.runtime.services["logger"];
      diagnostic_desktop_path = System.IO.Path.Combine(moduleConfig.installerConfig.systemPathUserProfile,
                                                       "Desktop",
                                                       System.IO.Path.GetFileName(diagnostic_zip_path));
      bool tryAgain = false;
      bool success = false;
      // Runs at most twice. After the first DirectoryNotFoundException, continue retries with the
      // fallback path; every other outcome reaches the break at the bottom.
      while(true)
      {
        try
        {
          // Deleted first because File.Copy without overwrite throws when the target already
          // exists, for example from an earlier run that produced the same name.
          if (File.Exists(diagnostic_desktop_path)) File.Delete(diagnostic_desktop_path);
          File.Copy(diagnostic_zip_path, diagnostic_desktop_path);
          logger.log(string.Format("diagnostics zip file copied to desktop: {0}", diagnostic_desktop_path));
          success = true;
        }
        catch (DirectoryNotFoundException e)
        {
          // First missing folder: switch the target to the user install folder and try again.
          if (!tryAgain) 
          {
            string msg = string.Format("\t Unable to copy zip file to desktop [{0} ==> {1}] [{2}]",
                                       diagnostic_zip_path,
                                       diagnostic_desktop_path,
                                       e.Message);
            tryAgain = true;
            // diagnostic_desktop_path is updated here, so the caller learns where the zip actually
            // went.
            diagnostic_desktop_path = System.IO.Path.Combine(moduleConfig.installerConfig.userInstallPath, System.IO.Path.GetFileName(diagnostic_zip_path));
          }
          else
          {
            string msg = string.Format("\t Unable to copy zip file to desktop or user appdata [{0} ==> {1}] [{2}]",
                                       diagnostic_zip_path, diagnostic_desktop_path, e.Message);
            logger.log(msg);
            // Both targets failed; the Sentry event id goes back to the caller through
            // sentryEventId.
            sentryEventId = Sentry.SendErrorToSentry(e, "support_diagnostics", msg);
            success = false;
            break;
          }
          // Skips the break below so the copy is attempted with the new path.
          continue;
        }
        catch (System.IO.IOException e)  when (e.HResult == -2147024784)
        {
          // there's no disk space, stop this diagnostics and delete the partial diagnostics
          moduleConfig.fatal_disk_full_error = true;
          string msg = string.Format("Disk is full. Stopping copy_to_desktop.");
          logger.log(msg);
          // The flag makes support_diagnostics return false after this method returns.
          success = false;
        }
        catch (Exception e)
        {
          string msg = string.Format("\t Unexpected Exception Copying Zip File [{0} ==> {1}] [{2}]",
                                     diagnostic_zip_path, diagnostic_desktop_path, e.Message);
          logger.log(msg);
          sentryEventId = Sentry.SendErrorToSentry(e, "support_diagnostics", msg);
          success = false;
        }
        break;
      }

      return success;
    }

    /// <summary>
    /// Appends the current local time as its own line, using DateTime's default string form.
    /// </summary>
    private static void write_timestamp()
    {
      WriteDiagnosticLog(DateTime.Now);
    }

    /// <summary>
    /// Asks the application lifecycle singleton to exit.
    /// </summary>
    public static void quit()
    {
      lifecycle.Instance.request_exit();
    }

    /// <summary>
    /// Builds installerConfig and productPackage for the installed product, and works out whether
    /// autoupdate.json offers a newer build than the one installed.
    /// </summary>
    private static void get_installed_package()
    {
      // A new InstallerConfig is built on every pass, from the build-time program files folder
      // name.
      moduleConfig.installerConfig = new InstallerConfig(Product.Package.BuildConfig.programfiles_install_folder);
      // autoupdate.json in the Launcher folder under the user install path holds the build number
      // offered by the updater.
      string autoupdatePath = Path.Combine(moduleConfig.installerConfig.userInstallPath, "Launcher", "autoupdate.json");
      AutoUpdateData updater = new AutoUpdateData(autoupdatePath);

      // First ProductPackage, built with zero build numbers, so GetInstalledBuild can read
      // programPackagePath and galmeTixFolderName from it.
      moduleConfig.productPackage = new ProductPackage(moduleConfig.installerConfig.productId,
                                                       moduleConfig.installerConfig.installFolderNameGalmeTix, 0, 0, 0, "",
                                                       moduleConfig.installerConfig.systemPathProgram,
                                                       moduleConfig.installerConfig.systemPathUserLocalAppdata, false);

      int build_nbr = 0;
      int build_nbr_major = 0;
      Utils.GetInstalledBuild(moduleConfig.productPackage.programPackagePath, 
                              moduleConfig.productPackage.galmeTixFolderName,
                              (InstallerCommon.Logger)App.runtime.services["logger"], out build_nbr, 
                              out build_nbr_major);
      bool upgrade_available = false;
      int updater_build_nbr = updater.get_build_nbr();
      // Example: installed build 120 and updater build 125 set upgrade_available; an equal or
      // lower updater build leaves it false.
      if (updater_build_nbr > build_nbr) upgrade_available = true;
      // Rebuilt with the real build numbers, replacing the placeholder package.
      moduleConfig.productPackage = new ProductPackage(moduleConfig.installerConfig.productId,
                                                       moduleConfig.installerConfig.installFolderNameGalmeTix, build_nbr,
                                                       updater_build_nbr, build_nbr_major,
                                                       "",
                                                       moduleConfig.installerConfig.systemPathProgram,
                                                       moduleConfig.installerConfig.systemPathUserLocalAppdata, 
                                                       upgrade_available);
      // Component file names are set on the package before ConfigurePackage runs.
      moduleConfig.productPackage.SetDistFileNames(moduleConfig.installerConfig.syncApplicationName,
                                                   moduleConfig.installerConfig.galmeTixServceName,
                                                   moduleConfig.installerConfig.syncDaemonName,
                                                   moduleConfig.installerConfig.syncShellName,
                                                   moduleConfig.installerConfig.gatewayShellName,
                                                   moduleConfig.installerConfig.shellExtName,
                                                   moduleConfig.installerConfig.syncmfInfFileName,
                                                   moduleConfig.installerConfig.syncmfCatFileName,
                                                   moduleConfig.installerConfig.syncmfSysFileName,
                                                   moduleConfig.installerConfig.autoUpgraderName,
                                                   moduleConfig.installerConfig.supportDiagnosticName);
      moduleConfig.productPackage.ConfigurePackage();
    }

    /// <summary>
    /// Creates or truncates the diagnostic log at diagnosticLogPath and wraps it in a writer.
    /// update_config must have set the path first.
    /// </summary>
    private static void OpenDiagnosticLog()
    {
      // FileShare Read, Write and Delete let other processes open or remove the file while it is
      // being written.
      moduleConfig.diagnosticLogFileStream = new FileStream(moduleConfig.diagnosticLogPath, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete);
      moduleConfig.diagnosticLogFileWriter = new StreamWriter(moduleConfig.diagnosticLogFileStream);
    }

    /// <summary>
    /// The null-conditional calls make this do nothing if the log was never opened. Closing the
    /// writer also closes its stream, so the second call only repeats that close.
    /// </summary>
    private static void CloseDiagnosticLog()
    {
      moduleConfig.diagnosticLogFileWriter?.Close();
      moduleConfig.diagnosticLogFileStream?.Close();
    }

    /// <summary>
    /// Writes one line through WriteLine(object), so a DateTime or any other object is written
    /// using its ToString. It throws if the writer is closed or was never opened, so
    /// OpenDiagnosticLog must come first.
    /// </summary>
    private static void WriteDiagnosticLog(object logEntry)
    {
      moduleConfig.diagnosticLogFileWriter.WriteLine(logEntry);
    }

    /// <summary>
    /// Closes the log, then copies the file into archive_folder under the same name, so it ends up
    /// in the zip.
    /// </summary>
    private static void SaveDiagnosticLog(string archive_folder)
    {
      // Closing first flushes the writer's buffer; without it the copied file could miss its last
      // lines.
      CloseDiagnosticLog();
      string dest = Path.Combine(archive_folder, Path.GetFileName(moduleConfig.diagnosticLogPath));
      InstallerCommon.Logger logger = (InstallerCommon.Logger)App.runtime.services["logger"];
      try
      {
        // Copy without overwrite. A disk-full error sets the flag and any other error is reported;
        // neither is rethrown to the caller.
        File.Copy(moduleConfig.diagnosticLogPath, dest);
        logger.log(string.Format("{0} file added to archive", moduleConfig.diagnosticLogPath));
      }
      catch (System.IO.IOException e) when (e.HResult == -2147024784)
      {
        // there's no disk space, stop this diagnostics and delete the partial diagnostics
        moduleConfig.fatal_disk_full_error = true;
        string msg = string.Format("Disk is full. Stopping SaveDiagnosticLog.");
        logger.log(msg);
      }
      catch (Exception e)
      {
        string msg = string.Format("Unexpected Exception Copying Diagnostic Log File [{0} ==> {1}] [{2}]", moduleConfig.diagnosticLogPath, dest, e.Message);
        logger.log(msg);
        Sentry.SendErrorToSentry(e, "support_diagnostics", msg);
      }
    }

    /// <summary>
    /// Must be called before support_diagnostics. It sets the log path that the first pass opens
    /// and clears any disk-full flag left from an earlier run.
    /// </summary>
    public static void update_config(Dictionary<string, object> config)
    {
      // as string yields null when the value is not a string, and a missing key throws
      // KeyNotFoundException.
      moduleConfig.diagnosticLogPath = config["diagnostics.log.path"] as string;
      moduleConfig.fatal_disk_full_error = false;
    }
  }
}
