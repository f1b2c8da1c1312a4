/*
 * Lists, registers and unregisters shell extensions through the server's /v2/shellextension
 * endpoint. Listing sends a GET with no Authorization header and parses a JSON array. Registering
 * POSTs name, path and url and returns the JSON object the server sends back. Unregistering sends
 * a DELETE with name and path in the query. The public methods share one error policy: a 403
 * becomes null or false, a WebException accepted by Session.handle_401 leads to one repeat of the
 * call, and any other error is rethrown.
 */
using System;
using System.Web.Script.Serialization;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Collections;
using System.Collections.Generic;

namespace Infinity.Util {
	class Shellext {
		public static ArrayList ListShellext(string serverUrl) {
			Debug.Assert(serverUrl != null);
			string accessToken = "";
			try {
				return _ListShellext(serverUrl);

			} catch (WebException e) {
				if (e.Response == null) throw e;
				if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden) return null;
				if (!Session.handle_401(accessToken, e)) throw e;
				// The retry sends the same GET again, and a second failure reaches the caller
				// uncaught.
				return _ListShellext(serverUrl);
			}
		}

		public static ArrayList _ListShellext(string serverUrl) {
			string s = SendGetShellext(serverUrl);

			JavaScriptSerializer serializer = new JavaScriptSerializer();
			serializer.MaxJsonLength = int.MaxValue;
			ArrayList ret = (ArrayList)(serializer.Deserialize(s, typeof(ArrayList)));
			return ret;
		}

		/// <summary>
		/// Unlike the other operations here, this one returns the server's reply as a dictionary,
		/// or null on a 403.
		/// </summary>
		public static Dictionary<string, object> RegisterShellext(string serverUrl, string name, string path, string url) {
			Debug.Assert(serverUrl != null);
			Debug.Assert(name != null);
			Debug.Assert(path != null);
			Debug.Assert(url != null);
			string accessToken = "";
			try {
				return _RegisterShellext(serverUrl, accessToken, name, path, url);

			} catch (WebException e) {
				if (e.Response == null) throw e;
				if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden) return null;
				if (!Session.handle_401(accessToken, e)) throw e;
				return _RegisterShellext(serverUrl, Session.Instance.user_authorization.accessToken, name, path, url);
			}
		}

		public static Dictionary<string, object> _RegisterShellext(string serverUrl, string accessToken, string name, string path, string url) {
			string s = SendPostRegisterShellext(serverUrl, accessToken, name, path, url);

			JavaScriptSerializer serializer = new JavaScriptSerializer();
			serializer.MaxJsonLength = int.MaxValue;
			// A reply that is not a JSON object cannot become this dictionary, so it raises an
			// exception rather than returning null.
			Dictionary<string, object> ret = (Dictionary<string, object>)(serializer.Deserialize(s, typeof(Dictionary<string, object>)));
			return ret;
		}

		public static bool UnregisterShellext(string serverUrl, string name, string path) {
			Debug.Assert(serverUrl != null);
			Debug.Assert(name != null);
			Debug.Assert(path != null);
			string accessToken = "";
			try {
				return _UnregisterShellext(serverUrl, accessToken, name, path);

			} catch (WebException e) {
				if (e.Response == null) throw e;
				if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden) return false;
				if (!Session.handle_401(accessToken, e)) throw e;
				return _UnregisterShellext(serverUrl, Session.Instance.user_authorization.accessToken, name, path);
			}
		}

		/// <summary>
		/// Returns true once the DELETE completes, and any error arrives as an exception.
		/// </summary>
		public static bool _UnregisterShellext(string serverUrl, string accessToken, string name, string path) {
			SendDeleteRegisterShellext(serverUrl, accessToken, name, path);
			return true;
		}

		static string SendGetShellext(string serverUrl) {
			string URL = serverUrl + "/v2/shellextension";
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
			request.Method = "GET";

			using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
				Stream responseStream = response.GetResponseStream();
				StreamReader responseReader = new StreamReader(responseStream);
				string responseString = responseReader.ReadToEnd();
				responseReader.Close();
				responseStream.Close();

				return responseString;
			}
		}

		static string SendPostRegisterShellext(string serverUrl, string accessToken, string name, string path, string url) {
			using (WebClient webClient = new WebClient()) {
				webClient.Encoding = Encoding.UTF8;

				webClient.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
				webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json");
				// The body is {"name": ..., "path": ..., "url": ...}. The non-null checks in
				// RegisterShellext are Debug.Assert calls, so they run only in debug builds.
				Dictionary<string, object> json = new Dictionary<string, object> {
					{ "name", name },
					{ "path", path },
					{ "url", url }
				};
				JavaScriptSerializer serializer = new JavaScriptSerializer();
				serializer.MaxJsonLength = int.MaxValue;
				var ret = webClient.UploadString(new Uri(serverUrl + "/v2/shellextension"), serializer.Serialize(json));
				return ret;
			}
		}

		static void SendDeleteRegisterShellext(string serverUrl, string accessToken, string name, string path) {
			using (WebClient webClient = new WebClient()) {
				webClient.Encoding = Encoding.UTF8;

				webClient.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
				JavaScriptSerializer serializer = new JavaScriptSerializer();
				string json = serializer.Serialize(new Dictionary<string, object>());
				webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json");
				// name is added to the query as it is, while path goes through Utility.Utf16ToUtf8
				// first. The request body is an empty JSON object.
				webClient.UploadString(new Uri(serverUrl + "/v2/shellextension?name=" + name + "&path=" + Utility.Utf16ToUtf8(path)), "DELETE", json);
			}
		}
	}
}
