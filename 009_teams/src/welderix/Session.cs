/*
 * Keeps one process-wide session record for the welderix server, obtains or renews it through
 * Util.Session calls, and stores it as JSON in the file at Config.welderixSessionJsonPath. On
 * success, CreateSession, GetSession and GetOauthSession each take the server's reply dictionary,
 * build a fresh welderixSession record through SetodriveSession or SetodriveOauthSession, and then
 * call SaveSession. SaveSession wraps the record under the key "welderixSession", serializes it
 * and indents it with FormatOutput. Reload reads that same key back from the file, so GetSession
 * and GetOauthSession need Reload or CreateSession to have run first. ClearSession drops both the
 * in-memory record and the file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using welderix.Util;
using System.IO;
using Serilog;
using System.Web.Script.Serialization;
using System.Net;

namespace welderix
{
    namespace Controller
    {
        public class Session
        {
            #region Singleton implementation
            // The Singleton's constructor is private to prevent direct instantiation.
            private Session() { }

            // The single instance is exposed through a static property.
            public static Session Instance
            {
                // The instance is built once by the static constructor before any static member is
                // first touched, so this getter never returns null.
                get
                {
                    return instance;
                }
            }

            // Lastly, there is the instance object itself.
            private static readonly Session instance;

            // Static constructor to specify the deterministic creation sequence.
            static Session() { Session.instance = new Session(); }

            // Finalizer
            ~Session() { }

            // Instance fields
            public welderixSession welderix_session = null;
            #endregion // Singleton implementation



            public static bool handle_401(string usedAccessToken, WebException e)
            {
                // The as cast yields null when the exception carries no HTTP response, as on a
                // connection failure, so the null check must come before StatusCode is read; the
                // method returns false on every path.
                HttpWebResponse response = e.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                { 
                }
                return false;
            }

            public void CreateSession()
            {
                string userAgent = "win-welderix/1.0.0.0";

                // A null reply means the server did not give a session; otherwise the reply must
                // hold the key "session.id", or the indexer below throws KeyNotFoundException.
                Dictionary<string,object> result = Util.Session.CreateSession(Config.welderixServerUrl, userAgent);

                if (result == null)
                {
                    // Clearing first means a failed create leaves neither a stale in-memory record
                    // nor a stale file behind the thrown exception.
                    ClearSession();
                    throw new welderixSessionException();
                }

                // These calls write to Instance rather than this; they are the same object only
                // when the method is itself called through Instance.
                Instance.SetodriveSession(result["session.id"].ToString(), userAgent);
                Instance.SaveSession();
            }

            public void GetSession()
            {
                // Needs welderix_session to be set by CreateSession or Reload first, or this
                // throws NullReferenceException.
                Dictionary<string,object> result = Util.Session.GetSession(Config.welderixServerUrl, Instance.welderix_session.userAgent, Instance.welderix_session.id);

                if (result == null)
                {
                    throw new welderixSessionException();
                }

                // The stored user agent is reused, so the agent chosen at creation stays with the
                // session across renewals.
                Instance.SetodriveSession(result["session.id"].ToString(), Instance.welderix_session.userAgent);
                Instance.SaveSession();
            }

            public bool GetOauthSession()
            {
                Dictionary<string, object> result = Util.Session.GetOauthSession(Config.welderixServerUrl, Instance.welderix_session.userAgent, Instance.welderix_session.id);

                // Unlike CreateSession, a failed OAuth request neither throws nor clears anything,
                // so the previous record and file stay as they were.
                if (result == null)
                {
                    return false;
                }

                // The reply must hold "session.id", "oauth.token.access" and
                // "oauth.token.refresh", or the indexers throw KeyNotFoundException.
                Instance.SetodriveOauthSession(result["session.id"].ToString(), Instance.welderix_session.userAgent, result["oauth.token.access"].ToString(), result["oauth.token.refresh"].ToString());
                Instance.SaveSession();

                return true;
            }

            public void RefreshSession()
            {
            }

            public void SaveSession()
            {
                Dictionary<string, object> root = new Dictionary<string, object>();
                // The wrapper key must match the one Reload looks up, or a saved file would load
                // as no session.
                root.Add("welderixSession", welderix_session);

                var javaScriptSerializer = new JavaScriptSerializer();
                // Lifts the serializer's default length limit so a long record cannot make
                // Serialize throw.
                javaScriptSerializer.MaxJsonLength = Int32.MaxValue;
                string outputString = javaScriptSerializer.Serialize(root);
                outputString = FormatOutput(outputString);


                // FileMode.Create truncates an existing file, so each save fully replaces the
                // earlier contents.
                using (FileStream fileStream = new FileStream(Config.welderixSessionJsonPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Write | FileShare.Delete))
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                {
                    streamWriter.WriteLine(outputString);
                }
            }


            /// <summary>
            /// JavaScriptSerializer writes these public fields under their own names, and Reload
            /// reads back exactly these four names.
            /// </summary>
            public class welderixSession
            {
                public string id = null;
                public string userAgent = null;
                public string oauthAccessToken = null;
                public string oauthRefreshToken = null;
            }

            // Set Session
            public void SetodriveSession(string id, string userAgent)
            {
                welderix_session = new welderixSession();
                welderix_session.id = id;
                welderix_session.userAgent = userAgent;
                // Tokens are set to empty strings rather than left null, so a saved non-OAuth
                // session writes empty values for both token keys.
                welderix_session.oauthAccessToken = "";
                welderix_session.oauthRefreshToken = "";
            }
            public void SetodriveOauthSession(string id, string userAgent, string accessToken, string refreshToken)
            {
                welderix_session = new welderixSession();
                welderix_session.id = id;
                welderix_session.userAgent = userAgent;
                welderix_session.oauthAccessToken = accessToken;
                welderix_session.oauthRefreshToken = refreshToken;
            }


            public void ClearSession()
            {
                welderix_session = null;

                try
                {
                    // If the delete fails, the file stays and IsSessionExists will still report a
                    // session even though the in-memory record is gone.
                    File.Delete(Config.welderixSessionJsonPath);
                }
                catch
                {
                    // Unable to delete this file... skip it for now
                }
            }

            public bool IsSessionExists()
            {
                try
                {
                    // Only the file is checked, not whether welderix_session is loaded.
                    return File.Exists(Config.welderixSessionJsonPath);
                }
                catch
                {
                    // Any error while checking is treated as the file being present.
                    return true;
                }
            }

            public void Reload()
            {
                if (File.Exists(Config.welderixSessionJsonPath) == false)
                {
                    // With no file, the parent directory is created so a later SaveSession can
                    // open the file, and welderix_session keeps whatever value it had.
                    Directory.CreateDirectory(Path.GetDirectoryName(Config.welderixSessionJsonPath));
                    return;
                }

                using (FileStream fileStream = new FileStream(Config.welderixSessionJsonPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (StreamReader streamReader = new StreamReader(fileStream))
                {
                    string inputString = streamReader.ReadToEnd();

                    var javaScriptSerializer = new JavaScriptSerializer();
                    javaScriptSerializer.MaxJsonLength = Int32.MaxValue;
                    Dictionary<string, object> root = (Dictionary<string, object>)javaScriptSerializer.Deserialize(inputString, typeof(Dictionary<string, object>));

                    Dictionary<string, object> welderixSession = null;
                    // If the wrapper key is absent, the branch below is skipped and
                    // welderix_session is left unchanged rather than reset.
                    bool success1 = Utility.GetDictValuesObject(root, "welderixSession", out welderixSession);

                    if (success1 == true)
                    {
                        string id;
                        Utility.GetStringValue(welderixSession, "id", out id);

                        string userAgent;
                        Utility.GetStringValue(welderixSession, "userAgent", out userAgent);

                        string oauthAccessToken;
                        Utility.GetStringValue(welderixSession, "oauthAccessToken", out oauthAccessToken);

                        string oauthRefreshToken;
                        Utility.GetStringValue(welderixSession, "oauthRefreshToken", out oauthRefreshToken);

                        // A new record replaces the current one, so fields from an earlier session
                        // never mix with the loaded values.
                        this.welderix_session = new Controller.Session.welderixSession();
                        this.welderix_session.id = id;
                        this.welderix_session.userAgent = userAgent;
                        this.welderix_session.oauthAccessToken = oauthAccessToken;
                        this.welderix_session.oauthRefreshToken = oauthRefreshToken;
                    }
                }
            }

            /// <summary>
            /// Indents compact JSON by walking it one character at a time: outside quoted strings,
            /// a comma or opening bracket starts a new line, a closing bracket goes on its own line
            /// one tab level lower, and a colon gets a tab after it. For example {"a":1,"b":"x,y"}
            /// becomes {, then a line with a tab and "a": and a tab and 1 and a comma, then a tab
            /// and "b": and a tab and "x,y", then } on its own line; the comma inside "x,y" is left
            /// alone.
            /// </summary>
            public static string FormatOutput(string jsonString)
            {
                var stringBuilder = new StringBuilder();

                bool escaping = false;
                bool inQuotes = false;
                int indentation = 0;

                foreach (char ch in jsonString)
                {
                    // The character after a backslash is copied as is, so an escaped quote inside
                    // a string does not flip inQuotes.
                    if (escaping)
                    {
                        escaping = false;
                        stringBuilder.Append(ch);
                    }
                    else
                    {
                        if (ch == '\\')
                        {
                            escaping = true;
                            stringBuilder.Append(ch);
                        }
                        else if (ch == '\"')
                        {
                            inQuotes = !inQuotes;
                            stringBuilder.Append(ch);
                        }
                        else if (!inQuotes)
                        {
                            if (ch == ',')
                            {
                                stringBuilder.Append(ch);
                                stringBuilder.Append("\r\n");
                                stringBuilder.Append('\t', indentation);
                            }
                            else if (ch == '[' || ch == '{')
                            {
                                stringBuilder.Append(ch);
                                stringBuilder.Append("\r\n");
                                stringBuilder.Append('\t', ++indentation);
                            }
                            else if (ch == ']' || ch == '}')
                            {
                                stringBuilder.Append("\r\n");
                                // The level is lowered before the tabs are written, so the closing
                                // bracket lines up with the line that opened it.
                                stringBuilder.Append('\t', --indentation);
                                stringBuilder.Append(ch);
                            }
                            else if (ch == ':')
                            {
                                stringBuilder.Append(ch);
                                stringBuilder.Append('\t');
                            }
                            else
                                stringBuilder.Append(ch);
                        }
                        else
                            stringBuilder.Append(ch);
                    }
                }

                return stringBuilder.ToString();
            }
            public class welderixSessionException : Exception
            {
                public welderixSessionException()
                {

                }
            }
        }
    }
}
