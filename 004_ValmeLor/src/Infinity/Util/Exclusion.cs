/*
 * Manages path exclusions on the server's /v1/exclusion endpoint, covering listing, adding and
 * removing, with every request carrying a Bearer token. Each public method reads the current token
 * from Session.Instance before its try block and passes it to a worker, which makes the HTTP call
 * through a Send helper. When a WebException occurs, a 403 becomes null or false. If
 * Session.handle_401 accepts the failure, the call is repeated once with whatever token
 * Session.Instance holds afterwards. Other failures are rethrown.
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
	class Exclusion {
		public static ArrayList ListExclusions(string serverUrl) {
			Debug.Assert(serverUrl != null);

			// The token is read once so that handle_401 receives the token the failed request
			// actually used, while the retry reads the session token again.
			string accessToken = Session.Instance.user_authorization.accessToken;
			try {
				return _ListExclusionControls(serverUrl, accessToken);

			} catch (WebException e) {
				if (e.Response == null) throw e;
				if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden) return null;
				if (!Session.handle_401(accessToken, e)) throw e;
				// This retry is not guarded, so a failure here reaches the caller.
				return _ListExclusionControls(serverUrl, Session.Instance.user_authorization.accessToken);
			}
		}

		/// <summary>
		/// This worker catches nothing. A reply that is not a JSON array makes the parse or cast
		/// throw straight to the caller.
		/// </summary>
		public static ArrayList _ListExclusionControls(string serverUrl, string accessToken) {
			string s = SendGetExclusions(serverUrl, accessToken);

			JavaScriptSerializer serializer = new JavaScriptSerializer();
			serializer.MaxJsonLength = int.MaxValue;
			ArrayList ret = (ArrayList)(serializer.Deserialize(s, typeof(ArrayList)));
			return ret;
		}

		public static bool RegisterExclusion(string serverUrl, string path) {
			Debug.Assert(serverUrl != null);
			Debug.Assert(path != null);

			string accessToken = Session.Instance.user_authorization.accessToken;
			try {
				return _RegisterExclusion(serverUrl, accessToken, path);

			} catch (WebException e) {
				if (e.Response == null) throw e;
				if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden) return false;
				if (!Session.handle_401(accessToken, e)) throw e;
				return _RegisterExclusion(serverUrl, Session.Instance.user_authorization.accessToken, path);
			}
		}

		/// <summary>
		/// A true result only means the POST returned a success status, and the response body is
		/// ignored.
		/// </summary>
		public static bool _RegisterExclusion(string serverUrl, string accessToken, string path) {
			SendPostExclusion(serverUrl, accessToken, path);
			return true;
		}

		public static bool ForgetExclusion(string serverUrl, string path) {
			Debug.Assert(serverUrl != null);
			Debug.Assert(path != null);

			string accessToken = Session.Instance.user_authorization.accessToken;
			try {
				return _ForgetExclusion(serverUrl, accessToken, path);

			} catch (WebException e) {
				if (e.Response == null) throw e;
				if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden) return false;
				if (!Session.handle_401(accessToken, e)) throw e;
				return _ForgetExclusion(serverUrl, Session.Instance.user_authorization.accessToken, path);
			}
		}

		public static bool _ForgetExclusion(string serverUrl, string accessToken, string path) {
			SendDeleteExclusion(serverUrl, accessToken, path);
			return true;
		}

		static string SendGetExclusions(string serverUrl, string accessToken) {
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/v1/exclusion");
			// Every request in this class sends the header "Authorization: Bearer " followed by
			// the token.
			request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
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

		static string SendPostExclusion(string serverUrl, string accessToken, string path) {
			using (WebClient webClient = new WebClient()) {
				webClient.Encoding = Encoding.UTF8;

				webClient.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
				webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json");
				// The request body is {"path": path}.
				Dictionary<string, object> json = new Dictionary<string, object> {
					{ "path", path }
				};
				JavaScriptSerializer serializer = new JavaScriptSerializer();
				serializer.MaxJsonLength = int.MaxValue;

				return webClient.UploadString(new Uri(serverUrl + "/v1/exclusion"), serializer.Serialize(json));
			}
		}

		static void SendDeleteExclusion(string serverUrl, string accessToken, string path) {
			using (WebClient webClient = new WebClient()) {
				webClient.Encoding = Encoding.UTF8;

				webClient.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
				JavaScriptSerializer serializer = new JavaScriptSerializer();
				string json = serializer.Serialize(new Dictionary<string, object>());
				webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json");

				// The path is percent-encoded before it goes into the query, so C:\My Files
				// becomes C%3A%5CMy%20Files. This keeps spaces, backslashes and ampersands from
				// splitting the query string.
				webClient.UploadString(new Uri(serverUrl + "/v1/exclusion?path=" + Uri.EscapeDataString(path)), "DELETE", json);
			}
		}
	}
}
