/*
 * Reports exceptions to Sentry through a single SharpRaven client that default_config creates from
 * the configured DSN. SendErrorToSentry builds an event with release, logger name, level, tags,
 * server name and environment from its arguments and _config. It sends the event under a lock, so
 * only one send runs at a time, and writes the exception to the local log instead when reporting
 * is disabled. default_config must run first, since every lookup in _config throws
 * KeyNotFoundException until then.
 */
using System;
using SharpRaven;
using SharpRaven.Data;
using System.Collections.Generic;

namespace command_script.services
{
    public class sentry : RavenClient
    {
        #region properties and fields

        /// <summary>
        /// Created in default_config; SendErrorToSentry sends every event through it.
        /// </summary>
        static sentry client;

        private sentry(string dsn)
            : base(dsn)
        {

        }


        private static readonly object _lockobject = new object();

        public static Dictionary<string, object> _config = new Dictionary<string, object>();

        #endregion

        #region helper method


        /// <summary>
        /// Returns the value from client.Send, or null when reporting is disabled or the send
        /// throws. The required keys are read before the try block, so a missing key propagates to
        /// the caller.
        /// </summary>
        public static string SendErrorToSentry(Exception ex, string reporting_thread, ErrorLevel errorlevel = ErrorLevel.Error, string server_name = "win.desktop", String environment = "development", string message = null, object extra = null)
        {
            string product_name = (string)_config["product.name"];
            string product_version = (string)_config["product.version"];

            // The flag is a string compared case-sensitively with "True"; any other value, such as
            // "true", sends the exception to the local log instead.
            if ((string)_config["diagnostics.sentry.enabled"] == "True")
            {
                lock (_lockobject)
                {
                    string response = null;
                    try
                    {
                        JsonPacket jsonPacket = new JsonPacket((string)_config["diagnostics.sentry.project.id"], ex);

                        // A null or empty version becomes "unknown" as the event's release.
                        jsonPacket.Release = string.IsNullOrEmpty(product_version) ? "unknown" : product_version;
                        jsonPacket.Logger = reporting_thread;
                        jsonPacket.Level = errorlevel;

                        Dictionary<string, string> tags = new Dictionary<string, string>();
                        tags["project"] = (string)_config["diagnostics.sentry.project.name"];
                        tags["assembly"] = product_name;
                        jsonPacket.Tags = tags;

                        jsonPacket.ServerName = server_name;
                        jsonPacket.Environment = environment;

                        // An empty message leaves the packet's message as set by its constructor.
                        if (!string.IsNullOrEmpty(message))
                            jsonPacket.Message = message;

                        jsonPacket.Extra = extra;

                        response = client.Send(jsonPacket);
                    }
                    catch (Exception sentryex)
                    {
                        Console.WriteLine("Cannot report error to sentry: " + sentryex.Message);
                    }
                    return response;
                }
            }
            else
            {
                // With a null exception nothing is logged and null is returned.
                if (ex != null)
                {
                    logger.log("Sentry UnhandledException caught [" + product_name + " " + product_version + "] : " + ex.Message);
                    logger.log("Sentry UnhandledException StackTrace : " + ex.StackTrace);
                }
                return null;
            }
        }

        private string CaptureSentryEvent(SentryEvent sentryevent)
        {
            return base.Capture(sentryevent);
        }

        #endregion

        public static void default_config(Dictionary<string, object> config)
        {
            foreach (string default_config_key in config.Keys)
            {
                _config.Add(default_config_key, config[default_config_key]);
            }

            // A second call throws ArgumentException on the duplicate keys before reaching this
            // line, so the client is not replaced.
            client = new sentry((string)_config["diagnostics.sentry.uri"]);
        }
    }
}
