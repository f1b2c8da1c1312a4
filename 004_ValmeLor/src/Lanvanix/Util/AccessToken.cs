/*
 * Keeps a shared in-memory map from daemon URL to a bearer token read from a file, so the sync
 * request classes can attach it to their HTTP calls. update_config reads the sync daemon URL and
 * token-file path from the app configuration and passes them to loadToken, which reads the file
 * and stores the entry. getAccessToken then returns the cached token, and reloadToken re-reads the
 * same file after a daemon answers 401. The map is static, so loadToken must run before
 * getAccessToken returns anything but an empty string.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Lanvanix.Util
{
    public static class AccessToken
    {
        /// <summary>
        /// One cached entry: the URL it belongs to, the file the token came from (kept so
        /// reloadToken can read it again), and the token text itself.
        /// </summary>
        private class DaemonAccess
        {
            public string url;
            public string accessTokenPath;
            public string accessToken;

            public DaemonAccess()  {}

            public DaemonAccess(string url, string accessTokenPath, string accessToken)
            {
                this.url = url;
                this.accessTokenPath = accessTokenPath;
                this.accessToken = accessToken;
            }
        }
        static Dictionary<string, DaemonAccess> daemonTokens;

        static AccessToken()
        {
            daemonTokens = new Dictionary<string, DaemonAccess>();
        }

        /// <summary>
        /// Returns "" for a URL that was never loaded instead of throwing, so a request made before
        /// loadToken still goes out, with an empty value after "Bearer ".
        /// </summary>
        public static string getAccessToken(string daemonUrl)
        {
            if (daemonTokens.ContainsKey(daemonUrl))
            {
                return daemonTokens[daemonUrl].accessToken;
            }
            return "";
        }

        /// <summary>
        /// The token is the file's entire text as read, with no trimming. A missing file or
        /// directory is swallowed and leaves any earlier entry for the URL as it was; other IO
        /// errors propagate to the caller.
        /// </summary>
        public static void loadToken(string daemonUrl, string accessTokenPath)
        {
            try
            {
                string accessToken = "";
                // FileShare.Read lets other processes keep the file open for reading while it is
                // read here.
                using (var fileStream = new FileStream(accessTokenPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (var streamReader = new StreamReader(fileStream))
                    {
                        accessToken = streamReader.ReadToEnd();
                    }
                }
                // Overwrites an existing entry, because Add would throw on a duplicate key.
                if (daemonTokens.ContainsKey(daemonUrl))
                {
                    daemonTokens[daemonUrl] = new DaemonAccess(daemonUrl, accessTokenPath, accessToken);
                }
                else
                {
                    daemonTokens.Add(daemonUrl, new DaemonAccess(daemonUrl, accessTokenPath, accessToken));
                }
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (FileNotFoundException)
            {
            }
        }

        /// <summary>
        /// Re-reads the token from the path stored by loadToken. A URL never loaded has no stored
        /// path, so nothing is read and "" comes back. If the file has vanished, the old token
        /// stays cached and is returned.
        /// </summary>
        public static string reloadToken(string daemonUrl)
        {
            try
            {
                string accessTokenPath = daemonTokens.ContainsKey(daemonUrl) ? daemonTokens[daemonUrl].accessTokenPath : "";
                if(accessTokenPath != "")
                { 
                    string accessToken = "";
                    using (var fileStream = new FileStream(accessTokenPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (var streamReader = new StreamReader(fileStream))
                        {
                            accessToken = streamReader.ReadToEnd();
                        }
                    }
                    // The key surely exists here, because a non-empty path was only found for a
                    // key already in the map.
                    daemonTokens[daemonUrl] = new DaemonAccess(daemonUrl, accessTokenPath, accessToken);
                }
            }
            catch (FileNotFoundException)
            {
            }
            // The result goes through getAccessToken, so it is the cached value after any update,
            // or "" for an unknown URL.
            return getAccessToken(daemonUrl);
        }

        /// <summary>
        /// Reads the keys "daemon.sync.url" and "daemon.sync.access.token.path". In a release build
        /// a missing key only makes the asserts inert, and loadToken is still called with whatever
        /// the out parameter holds.
        /// </summary>
        public static void update_config(Dictionary<string, object> appconfig)
        {
            string syncurl;
            // GetStringValue is called outside Debug.Assert, because Debug.Assert calls are
            // compiled out of release builds and the lookup must run in every build.
            bool foundUrl = Utility.GetStringValue(appconfig, "daemon.sync.url", out syncurl);
            Debug.Assert(foundUrl, "sync daemon not configured");
            string syncpath;
            bool foundPath = Utility.GetStringValue(appconfig, "daemon.sync.access.token.path", out syncpath);
            Debug.Assert(foundPath, "sync daemon not configured");
            loadToken(syncurl, syncpath);
        }
    }
}
