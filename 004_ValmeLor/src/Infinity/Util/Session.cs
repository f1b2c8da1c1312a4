/*
 * Keeps the signed-in user's tokens and profile in one shared Session instance, mirrored to a JSON
 * file at sessionJsonPath. update_config must run first to set that path and the auth server URL,
 * and then loads the file. When a request gets a 401, handle_401 reloads the file. If the stored
 * token is still the one that failed, it refreshes it through Auth.RefreshAgent. refresh_user and
 * save_session then write the new tokens back, so other code reading the file sees the change.
 * FormatOutput indents the JSON before it is written.
 */
using System;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Text;
using System.Diagnostics;

namespace Infinity.Util
{
    public class Session
    {
        /// <summary>
        /// Created when the class is first used. With the private constructor, it is the only
        /// Session object.
        /// </summary>
        private static readonly Session instance = new Session();
        public UserAuthorization user_authorization = null;
        public OxygenSessionUser oxygen_session_user = null;

        /// <summary>
        /// Both static paths start empty and are filled by update_config. Reading or writing the
        /// session file before then uses an empty path.
        /// </summary>
        public static string sessionJsonPath = "";
        public static string authUrl = "";

        #region class
        public class UserAuthorization
        {
            public string refreshToken;
            public string accessToken;
        }
        public class OxygenSessionUser
        {
            public string gridUserId;
            public string signInId;
            public string name;
            public string email;
            public string driveMount;
        }

        public class UserAuthException : Exception
        {
            public UserAuthException()
            {
            }
        }
        #endregion

        private Session()
        {
        }

        ~Session()
        {
        }

        #region singleton
        public static Session Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Expects e.Response to be non-null, since it casts it straight away; the callers check
        /// this first. A return of true means the caller may retry with
        /// Instance.user_authorization.accessToken. Reload runs first so that a refresh already
        /// saved by another request is picked up instead of being repeated.
        /// </summary>
        public static bool handle_401(string usedAccessToken, WebException e)
        {
            if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)
            {
                Instance.reload();
                // If the file still holds the failed token, nobody else has refreshed it, so it is
                // refreshed here. Otherwise the newer token from the file is already in memory.
                if (Instance.user_authorization.accessToken == usedAccessToken)
                {
                    // session not changed by other request
                    Instance.refresh_user();
                    return true; // refreshed
                }
                // session refreshed by other handler
                return true;
            }
            return false;
        }

        /// <summary>
        /// Exchanges the stored refresh token for new tokens and saves them. If the auth server
        /// returns null, the session is wiped, both in memory and on disk, and UserAuthException
        /// tells the caller to sign in again.
        /// </summary>
        public void refresh_user()
        {
            Dictionary<string, object> d = Auth.RefreshAgent(authUrl, user_authorization.refreshToken);
            if (d == null)
            {
                clear_session();
                throw new UserAuthException();
            }
            // Both tokens are replaced together, and the file is rewritten so that later reloads,
            // including those in handle_401, see the new access token.
            Instance.set_user_authorization(d["refreshToken"].ToString(), d["accessToken"].ToString());
            Instance.save_session();
        }

        /// <summary>
        /// Writes both sections even when they are null. FileMode.Create truncates any older file,
        /// and the share flags let other readers and writers keep it open.
        /// </summary>
        public void save_session()
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("userAuthorization", user_authorization);
            dict.Add("oxygenUser", oxygen_session_user);

            JavaScriptSerializer js = new JavaScriptSerializer();
            js.MaxJsonLength = Int32.MaxValue;
            var json = js.Serialize(dict);
            string json_ = FormatOutput(json);

            using (var file = new FileStream(sessionJsonPath, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var sw = new StreamWriter(file))
            {
                sw.WriteLine(json_);
            }
        }

        public void set_user_authorization(string refreshToken, string accessToken)
        {
            user_authorization = new UserAuthorization();
            user_authorization.refreshToken = refreshToken;
            user_authorization.accessToken = accessToken;
        }

        public void set_oxygen_session_user(string gridUserId, string signInId, string name, string email, string driveMount = null)
        {
            oxygen_session_user = new OxygenSessionUser();
            oxygen_session_user.gridUserId = gridUserId;
            oxygen_session_user.signInId = signInId;
            oxygen_session_user.name = name;
            oxygen_session_user.email = email;
            oxygen_session_user.driveMount = driveMount;
        }

        /// <summary>
        /// Clears memory first. A failure to delete the file is ignored, so this method does not
        /// throw.
        /// </summary>
        public void clear_session()
        {
            user_authorization = null;
            oxygen_session_user = null;
            try
            {
                File.Delete(sessionJsonPath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Any exception from the existence check is treated as the file being present.
        /// </summary>
        public bool is_session_exists()
        {
            try
            {
                return File.Exists(sessionJsonPath);
            } catch {
                return true;
            }
        }

        /// <summary>
        /// A missing file only creates its folder and returns, leaving the in-memory values as they
        /// were. A section that is absent from the file also leaves its in-memory value unchanged.
        /// </summary>
        public void reload()
        {
            if (!File.Exists(sessionJsonPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(sessionJsonPath));
                return;
            }
            using (var file = new FileStream(sessionJsonPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sr = new StreamReader(file))
            {
                string json = sr.ReadToEnd();
                JavaScriptSerializer js = new JavaScriptSerializer();
                js.MaxJsonLength = Int32.MaxValue;
                Dictionary<string, object> dict = (Dictionary<string, object>)js.Deserialize(json, typeof(Dictionary<string, object>));
                Dictionary<string, object> dictV = null;
                if (Utility.GetDictValuesObject(dict, "userAuthorization", out dictV))
                {
                    string refreshToken = null;
                    // GetStringValue outputs an empty string, not null, when a key is missing, so
                    // absent fields load as "".
                    Utility.GetStringValue(dictV, "refreshToken", out refreshToken);
                    string accessToken = null;
                    Utility.GetStringValue(dictV, "accessToken", out accessToken);
                    user_authorization = new UserAuthorization();
                    user_authorization.refreshToken = refreshToken;
                    user_authorization.accessToken = accessToken;
                }
                dictV = null;
                if (Utility.GetDictValuesObject(dict, "oxygenUser", out dictV))
                {
                    string gridUserId = null;
                    Utility.GetStringValue(dictV, "gridUserId", out gridUserId);
                    string signInId = null;
                    Utility.GetStringValue(dictV, "signInId", out signInId);
                    string name = null;
                    Utility.GetStringValue(dictV, "name", out name);
                    string email = null;
                    Utility.GetStringValue(dictV, "email", out email);
                    string driveMount = null;
                    Utility.GetStringValue(dictV, "driveMount", out driveMount);
                    oxygen_session_user = new OxygenSessionUser();
                    oxygen_session_user.gridUserId = gridUserId;
                    oxygen_session_user.signInId = signInId;
                    oxygen_session_user.name = name;
                    oxygen_session_user.email = email;
                    oxygen_session_user.driveMount = driveMount;
                }
            }
        }

        /// <summary>
        /// Pretty-prints a JSON string by tracking whether the current character is inside a string
        /// literal. Outside string literals it inserts line breaks and tabs. For example, {"a":1}
        /// becomes "{" CRLF TAB "\"a\":" TAB "1" CRLF "}". The input must have balanced brackets,
        /// since a close with no matching open gives a negative tab count, which Append rejects.
        /// </summary>
        public static string FormatOutput(string jsonString)
        {
            var stringBuilder = new StringBuilder();

            bool escaping = false;
            bool inQuotes = false;
            int indentation = 0;

            foreach (char character in jsonString)
            {
                // The character after a backslash is copied as is, so an escaped quote such as \"
                // does not end the string.
                if (escaping)
                {
                    escaping = false;
                    stringBuilder.Append(character);
                }
                else
                {
                    if (character == '\\')
                    {
                        escaping = true;
                        stringBuilder.Append(character);
                    }
                    else if (character == '\"')
                    {
                        inQuotes = !inQuotes;
                        stringBuilder.Append(character);
                    }
                    else if (!inQuotes)
                    {
                        // A comma starts a new line at the current depth, so each member sits on
                        // its own line.
                        if (character == ',')
                        {
                            stringBuilder.Append(character);
                            stringBuilder.Append("\r\n");
                            stringBuilder.Append('\t', indentation);
                        }
                        else if (character == '[' || character == '{')
                        {
                            stringBuilder.Append(character);
                            stringBuilder.Append("\r\n");
                            stringBuilder.Append('\t', ++indentation);
                        }
                        else if (character == ']' || character == '}')
                        {
                            // The line break and the smaller indent come before the bracket, so
                            // the bracket lines up with its parent.
                            stringBuilder.Append("\r\n");
                            stringBuilder.Append('\t', --indentation);
                            stringBuilder.Append(character);
                        }
                        else if (character == ':')
                        {
                            stringBuilder.Append(character);
                            stringBuilder.Append('\t');
                        }
                        else
                        {
                            stringBuilder.Append(character);
                        }
                    }
                    else
                    {
                        stringBuilder.Append(character);
                    }
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Reads the auth server URL and the session file path from the app settings, then loads
        /// the session. Debug.Assert only checks in debug builds. In release builds, a missing key
        /// leaves the field as an empty string.
        /// </summary>
        public static void update_config(Dictionary<string, object> appconfig)
        {
            bool hasAuthUrl = Utility.GetStringValue(appconfig, "oxygen.auth.serverUrl", out authUrl);
            Debug.Assert(hasAuthUrl, "auth server url not configured");
            bool hasSessionPath = Utility.GetStringValue(appconfig, "session.json.path", out sessionJsonPath);
            Debug.Assert(hasSessionPath, "session path not configured");
            Instance.reload();
        }
        #endregion
    }
}
