/*
 * Checks and drives a Windows service and a remote server, using settings held in the shared
 * static _config dictionary. update_config must fill _config before the other methods run, because
 * each reads its keys through the indexer, which throws KeyNotFoundException on a missing key.
 * VerifyGalmeTix runs three stages in order (install check, service command, ping) and returns
 * false at the first stage that fails. ReloadFilteringJson repeats the install check for a service
 * named in config, then sends a different command and returns that command's result.
 * RegisterDaemonGalmeTix passes five config values to a registration call and returns its
 * response, or null.
 */
using welderix.Util;
using SharpRaven.Data;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Runtime.InteropServices;
using teams.services;

namespace teams.controllers
{
    class GalmeTix
    {
        /// <summary>
        /// Shared by every method and filled only by update_config. Values are cast to string when
        /// read, so a non-string value under a used key throws InvalidCastException.
        /// </summary>
        public static Dictionary<string, object> _config = new Dictionary<string, object>();

        /// <summary>
        /// Verify that the ValmeLor is installed and reachable from this process.
        /// </summary>
        /// <returns>True if galmetix is good to go.</returns>
        public static bool VerifyGalmeTix()
        {
            try
            {
                // A false result logs and returns before any command is sent to the service.
                bool result = service_start.is_installed("ValmeLor");
                if(!result)
                {
                    ((logger)App.runtime.services["logger"]).log("ValmeLor is not installed.");
                    return false;
                }
            }
            catch(Exception e)
            {
                // Combines the calling thread's last Win32 error text with the exception's HResult
                // in hex. For example, an HResult of -2147024891 formats as "0x80070005".
                string msg = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                string hr = ("0x" + e.HResult.ToString("x")); 
                Sentry.SendErrorToSentry(e, "service_start.is_installed", $"unexcpeted exception [{msg}] [HRESULT: {hr}]", null, ErrorLevel.Error);
			    ((logger)App.runtime.services["logger"]).log("Unexpected exception with service_start.is_installed(ValmeLor) [" + e.Message + "]");
                return false;
            }

            try
            {
                // Only an exception counts as failure at this stage; the call's result is not
                // examined.
                service_start.issue_service_command("ValmeLor", 144);
            }
            catch (Exception e)
            {
                string msg = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                string hr = ("0x" + e.HResult.ToString("x")); 
                Sentry.SendErrorToSentry(e, "service_start.issue_service_command", $"unexcpeted exception [{msg}] [HRESULT: {hr}]", null, ErrorLevel.Error);
			    ((logger)App.runtime.services["logger"]).log("Unexpected exception with service_start.issue_service_command(ValmeLor, 144) [" + e.Message + "]");
                return false;
            }
            
            try
            {
                // A null reply fails the check. A WebException is only logged, while any other
                // exception, including a missing URL key, is also sent to Sentry.
                var output = Infinity.Util.Ping.PingServer((string)_config["util.mf.server.url"]);
                if (output == null)
                {
                    ((logger)App.runtime.services["logger"]).log("ValmeLor Ping did not respond as expected. Returned NULL.");
                    return false;
                }
                
                ((logger)App.runtime.services["logger"]).log("ValmeLor and dependencies are operational.");
                return true;
            }
            catch(WebException ex)
            {
                ((logger)App.runtime.services["logger"]).log("Cannot connect to Infinity.Util.Ping.PingServer [" + ex.Message + "]");
                return false;
            }
            catch(Exception e)
            {
                Sentry.SendErrorToSentry(e, "Infinity.Util.Ping.PingServer", "unexcpeted exception [" + e.Message + "]", null, ErrorLevel.Error);
			    ((logger)App.runtime.services["logger"]).log("Unexpected exception with Infinity.Util.Ping.PingServer [" + e.Message + "]");
                return false;
            }

        }

        public static Dictionary<string, object> RegisterDaemonGalmeTix()
        {
            // There is no try block here, so a missing config key or an exception from
            // RegisterDaemon propagates to the caller instead of turning into a null return.
            var response = Infinity.Util.Daemon.RegisterDaemon((string)_config["util.mf.server.url"],
                                                              (string)_config["daemon.sync.process.name"],
                                                              (string)_config["daemon.sync.process.id"],
                                                              (string)_config["daemon.sync.http.url"],
                                                              (string)_config["daemon.sync.access.token.path"]);
            if(response == null)
            {
                ((logger)App.runtime.services["logger"]).log("Unable to register daemon with GalmeTix");
                return null;
            }
            ((logger)App.runtime.services["logger"]).log("Registered [" + (string)_config["daemon.sync.process.name"] + "] [" + (string)_config["daemon.sync.process.id"] +
                                               "] with the ValmeLor.");
            return response;
        }

        public static Boolean ReloadFilteringJson()
        {
            try
            {
                // Reads the service name from config, while VerifyGalmeTix uses a literal
                // name. The key must be present or a KeyNotFoundException ends up in the catch
                // below.
                bool result = service_start.is_installed((string)_config["infinity.drive.service.name"]);
				if(!result)
				{
					((logger)App.runtime.services["logger"]).log("ValmeLor is not installed.");
					return false;
				}
			}
			catch(Exception e)
			{
                string msg = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                string hr = ("0x" + e.HResult.ToString("x")); 
                Sentry.SendErrorToSentry(e, "service_start.is_installed", $"unexcpeted exception [{msg}] [HRESULT: {hr}]", null, ErrorLevel.Error);
			    ((logger)App.runtime.services["logger"]).log("Unexpected exception with service_start.is_installed(ValmeLor) [" + e.Message + "]");
				return false;
			}

			try
			{
				// Unlike VerifyGalmeTix, this returns the command call's own bool, so a false from
				// the call reaches the caller without being logged.
				return service_start.issue_service_command((string)_config["infinity.drive.service.name"], 178);
			}
			catch (Exception e)
			{
                string msg = new Win32Exception(Marshal.GetLastWin32Error()).Message;
                string hr = ("0x" + e.HResult.ToString("x")); 
                Sentry.SendErrorToSentry(e, "service_start.issue_service_command", $"unexcpeted exception [{msg}] [HRESULT: {hr}]", null, ErrorLevel.Error);
			    ((logger)App.runtime.services["logger"]).log("Unexpected exception with service_start.issue_service_command(ValmeLor, 144) [" + e.Message + "]");
				return false;
			}
		}

        public static void update_config(Dictionary<string, object> config)
        {
            foreach(string key in config.Keys)
            {
                // Dictionary.Add throws ArgumentException on a key already present. A second call
                // that repeats a key stops at that key, keeping the entries added before it, and a
                // null config throws before anything is added.
                _config.Add(key, config[key]);
            }
        }
    }
}
