using System;
using System.Collections.Generic;
using System.Linq;
using SharpRaven;
using SharpRaven.Data;

namespace welderix
{
namespace Util
{

/// <summary>
/// The error reporter every program shares. update_config takes the diagnostics.sentry.* keys;
/// until then, or while diagnostics.sentry.enabled is false, nothing is sent and the event id is
/// null. At most diagnostics.sentry.message.max reports go out per process.
/// </summary>
public class Sentry
{
    private static readonly object _lockobject = new object();
    private static Dictionary<string, object> _config = new Dictionary<string, object>();
    private static RavenClient client;
    private static int sent;

    protected Sentry()
    {
    }

    public static void update_config(Dictionary<string, object> config)
    {
        lock (_lockobject)
        {
            foreach (var key in config.Keys)
                _config[key] = config[key];

            client = null;
            if (enabled() && _config.ContainsKey("diagnostics.sentry.uri"))
                client = new RavenClient((string)_config["diagnostics.sentry.uri"]);
        }
    }

    public static string SendErrorToSentry(Exception ex, string method_name, string message_prefix = null, string message_postfix = null, ErrorLevel reason = ErrorLevel.Error)
    {
        return send(ex, method_name, reason, message_prefix, null, message_postfix);
    }

    public static string SendErrorToSentry(Exception ex, string method_name, ErrorLevel reason)
    {
        return send(ex, method_name, reason, null, null, null);
    }

    public static string SendErrorToSentry(Exception ex, string method_name, ErrorLevel reason, string message_prefix, string message_postfix, string message)
    {
        return send(ex, method_name, reason, message_prefix, message, message_postfix);
    }

    private static bool enabled()
    {
        return _config.TryGetValue("diagnostics.sentry.enabled", out object value) && Convert.ToBoolean(value);
    }

    private static string get(string key)
    {
        return _config.TryGetValue(key, out object value) && value != null ? value.ToString() : null;
    }

    private static string send(Exception ex, string method_name, ErrorLevel reason, string prefix, string message, string postfix)
    {
        lock (_lockobject)
        {
            if (client == null || !enabled())
                return null;
            if (_config.TryGetValue("diagnostics.sentry.message.max", out object max) && sent >= Convert.ToInt32(max))
                return null;

            try
            {
                var packet = new JsonPacket(get("diagnostics.sentry.project.id"), ex);
                packet.Logger = method_name;
                packet.Level = reason;
                packet.Release = string.IsNullOrEmpty(get("diagnostics.sentry.product_version")) ? "unknown" : get("diagnostics.sentry.product_version");
                packet.ServerName = get("diagnostics.sentry.server.name");
                packet.Environment = get("diagnostics.sentry.build.environment");
                packet.Tags = new Dictionary<string, string>()
                {
                    { "project", get("diagnostics.sentry.project.name") },
                    { "assembly", get("diagnostics.sentry.product_id") }
                };

                string text = string.Join(" ", new string[] { prefix, message, postfix, ex == null ? null : ex.Message }.Where(part => !string.IsNullOrEmpty(part)));
                if (text.Length > 0)
                    packet.Message = text;

                sent++;
                return client.Send(packet);
            }
            catch (Exception e)
            {
                Console.WriteLine("Cannot report error to sentry: " + e.Message);
                return null;
            }
        }
    }
}

}
}
