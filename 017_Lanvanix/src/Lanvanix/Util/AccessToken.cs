/*
 * Keeps the bearer token that every sync request in this namespace sends, reading it from a file
 * whose path comes from the app config. update_config has to run first, since it copies in the
 * path that reload reads from. reload then replaces daemonAccessToken with the file's full
 * contents. Request classes read the field, and after a 401 they call reload and read it again to
 * retry with whatever token is now on disk. handle_401 lets a caller learn whether reloading
 * produced a token different from the one it used.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using welderix.Util;

namespace Lanvanix.Util
{
public static class AccessToken
{
    /// <summary>
    /// Empty until update_config copies the configured path in, so reload depends on update_config
    /// having run.
    /// </summary>
    static string accessTokenPath = "";
    /// <summary>
    /// Shared state read by every request class; it stays empty until a file is read, and it keeps
    /// its previous value when the file is missing.
    /// </summary>
    public static string daemonAccessToken = "";

    /// <summary>
    /// Returns true only for a 401 after which the reloaded token differs from usedAccessToken,
    /// meaning a retry can use a new token. Any other status, or an unchanged token, gives false.
    /// </summary>
    public static bool handle_401(string usedAccessToken, WebException e)
    {
        if (((HttpWebResponse) e.Response).StatusCode == HttpStatusCode.Unauthorized)
        {
            reload();
            if (daemonAccessToken == usedAccessToken)
                // There is no new access token, return false to allow caller to signal a stop to the syncing process
                return false;
            else
                return true;
        }
        else
            return false;
    }

    public static void reload()
    {
        try
        {
            using (FileStream fileStream = new FileStream(accessTokenPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (StreamReader reader = new StreamReader(fileStream))
                {
                    // The whole file becomes the token without trimming, so a trailing newline in
                    // the file ends up in the Authorization header value.
                    daemonAccessToken = reader.ReadToEnd();
                }
            }
        }
        catch (DirectoryNotFoundException)
        {
            // A missing directory or file leaves the previous token in place rather than clearing
            // it.
            ; // Ignored
        }
        catch (FileNotFoundException)
        {
            ; // Ignored
        }
        catch (UnauthorizedAccessException e)
        {
            // A permission failure is logged and reported but not rethrown, so the old token stays
            // in use.
            Logger.syncDaemonLogger.log(string.Format("Lanvanix.Util Refresh Access Token: {0}", e.Message));
            Sentry.SendErrorToSentry(e, "Lanvanix.Util.AccessToken", "AccessToken reload() UnauthorizedAccessException", null, SharpRaven.Data.ErrorLevel.Error);
        }
    }

    public static void update_config(System.Collections.Generic.Dictionary<string, object> appconfig)
    {

        // The config lookup runs in every build; only the check of its result is debug-only.
        bool configured = Lanvanix.Util.Utility.GetStringValue(appconfig, "daemon.sync.access.token.path", out accessTokenPath);
        Debug.Assert(configured, "sync daemon not configured");
        try
        {
            // reload's own catches don't cover every exception, such as an IOException when
            // another process holds the file open for writing, so this catch-all keeps
            // configuration from failing.
            reload();
        }
        catch (Exception e)
        {
            Logger.syncDaemonLogger.log(string.Format("Configure Access Token Unexpected Exception: {0}", e.Message));
            Sentry.SendErrorToSentry(e, "Lanvanix.Util.update_config", "Configure Access Token Unexpected Exception", null, SharpRaven.Data.ErrorLevel.Error);
        }
    }

}
}
