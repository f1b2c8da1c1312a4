/*
 * Wraps SharpRaven's RavenClient in one shared static client, built by default_config from
 * "diagnostics.sentry.uri". SendErrorToSentry reads the product name and version, and when
 * "diagnostics.sentry.enabled" is true it builds a JsonPacket with release, level, tags and
 * message and sends it under a lock, returning the event id. When the flag is false, it writes the
 * exception to the logger and returns null. The config lookups come before any try, so a missing
 * key or a wrong value type throws to the caller.
 */
using SharpRaven;
using SharpRaven.Data;
using System;
using System.Collections.Generic;


namespace command_script.services
{
    public class sentry : RavenClient
    {
        public static Dictionary<string, object> _config = new Dictionary<string, object>();
        /// <summary>
        /// Private, so the only instance is the one default_config creates.
        /// </summary>
        private sentry(string dsn)
            : base(dsn)
        {

        }

        /// <summary>
        /// Stays null until default_config runs.
        /// </summary>
        static sentry client;

        private static readonly object _lockobject = new object();
        public static string SendErrorToSentry(
            Exception ex, string reporting_thread, ErrorLevel errorlevel = ErrorLevel.Error,
                                            string server_name = "win.desktop", string environment = "development",
                                            string message = null, object extra = null)
        {
            string _prod = (string)_config["product.name"];
            string _version = (string)_config["product.version"];

            if ((bool)_config["diagnostics.sentry.enabled"])
            {
                lock (_lockobject)
                {
                    string eventid = null;
                    try
                    {
                        var packet = new JsonPacket((string)_config["diagnostics.sentry.project.id"], ex);

                        // A null or empty version is reported as "unknown".
                        packet.Release = string.IsNullOrEmpty(_version) ? "unknown" : _version;
                        packet.Logger = reporting_thread;
                        packet.Level = errorlevel;
                        packet.Tags = new Dictionary<string, string>()
                        {
                            { "project", (string)_config["diagnostics.sentry.project.name"]},
                            { "assembly", _prod }
                        };
                        packet.ServerName = server_name;
                        packet.Environment = environment;

                        // A message is set only when non-empty; otherwise the packet keeps what
                        // its constructor set.
                        if (!(string.IsNullOrEmpty(message)))
                            packet.Message = message;

                        packet.Extra = extra;

                        // A send failure is caught and printed to the console, leaving eventid
                        // null, so callers get null on failure and also when sending is disabled.
                        eventid = client.Send(packet);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Cannot report error to sentry: " + e.Message);
                    }
                    return eventid;
                }
            }
            else
            {
                if (ex != null)
                {
                    logger.log("Sentry UnhandledException caught [" + _prod + " " + _version + "] : " + ex.Message);
                    logger.log("Sentry UnhandledException StackTrace : " + ex.StackTrace);
                }
                return null;
            }

        }

        string CaptureSentryEvent(SentryEvent sentryevent)
        {
            // Hands the event to the base Capture and returns its result.
            return Capture(sentryevent);
        }

        public static void default_config(Dictionary<string, object> config)
        {
            foreach (var key in config.Keys)
            {
                _config.Add(key, config[key]);
            }
            // The client is built after the copy so the uri is read from the filled _config; a
            // second call throws at Add on a repeated key before the client is replaced.
            client = new sentry((string)_config["diagnostics.sentry.uri"]);
        }

    }
}
