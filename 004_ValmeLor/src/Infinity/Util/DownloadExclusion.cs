/*
 * Lists, adds and removes entries in the server's per-process download-exclusion list at
 * /v2/process_download_excluded. Each public operation calls its underscore-named worker inside a
 * try block, and the worker sends the HTTP request through a Send helper. When a WebException
 * occurs, a 403 becomes a null or false result. If Session.handle_401 accepts the exception, the
 * call is repeated once with the token then held by Session.Instance. Any other exception is
 * rethrown.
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
	class DownloadExclusion {
		public static ArrayList ListDownloadExclusions(string serverUrl) {
			Debug.Assert(serverUrl != null);

			string accessToken = "";
			try {
				return _ListDownloadExclusions(serverUrl, accessToken);

			} catch (WebException e) {
				if (e.Response == null) throw e;
				if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden) return null;
				if (!Session.handle_401(accessToken, e)) throw e;
				// The retry runs inside the catch block, so a second WebException from it goes to
				// the caller instead of being turned into null.
				return _ListDownloadExclusions(serverUrl, Session.Instance.user_authorization.accessToken);
			}
		}

		/// <summary>
		/// This public worker has no error handling of its own. Any WebException, JSON parse error
		/// or cast failure reaches its caller directly.
		/// </summary>
		public static ArrayList _ListDownloadExclusions(string serverUrl, string accessToken) {
			string s = SendGetDownloadExclusions(serverUrl, accessToken);

			JavaScriptSerializer serializer = new JavaScriptSerializer();
			serializer.MaxJsonLength = int.MaxValue;
			ArrayList ret = (ArrayList)(serializer.Deserialize(s, typeof(ArrayList)));
			return ret;
		}

		public static bool RegisterDownloadExclusion(string serverUrl, string process, string description) {
			Debug.Assert(serverUrl != null);
			Debug.Assert(process != null);
			string accessToken = "";
			try {
				return _RegisterDownloadExclusion(serverUrl, accessToken, process, description);

			} catch (WebException e) {
				if (e.Response == null) throw e;
				if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden) return false;
				if (!Session.handle_401(accessToken, e)) throw e;
				return _RegisterDownloadExclusion(serverUrl, Session.Instance.user_authorization.accessToken, process, description);
			}
		}

		/// <summary>
		/// Returns true whenever the POST completes and ignores the reply body. Failures show up
		/// only as exceptions, so a false result comes only from the 403 branch of
		/// RegisterDownloadExclusion.
		/// </summary>
		public static bool _RegisterDownloadExclusion(string serverUrl, string accessToken, string process, string description) {
			SendPostDownloadExclusion(serverUrl, accessToken, process, description);
			return true;
		}

		public static bool ForgetDownloadExclusion(string serverUrl, string process) {
			Debug.Assert(serverUrl != null);
			Debug.Assert(process != null);
			string accessToken = "";
			try {
				return _ForgetDownloadExclusion(serverUrl, accessToken, process);

			} catch (WebException e) {
				if (e.Response == null) throw e;
				if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden) return false;
				if (!Session.handle_401(accessToken, e)) throw e;
				return _ForgetDownloadExclusion(serverUrl, Session.Instance.user_authorization.accessToken, process);
			}
		}

		public static bool _ForgetDownloadExclusion(string serverUrl, string accessToken, string process) {
			SendDeleteDownloadExclusion(serverUrl, accessToken, process);
			return true;
		}

		static string SendGetDownloadExclusions(string serverUrl, string accessToken) {
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/v2/process_download_excluded");
			request.Method = "GET";

			// Disposing the response releases the connection. The reader and stream are also
			// closed before the text is returned.
			using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
				Stream responseStream = response.GetResponseStream();
				StreamReader responseReader = new StreamReader(responseStream);
				string responseString = responseReader.ReadToEnd();
				responseReader.Close();
				responseStream.Close();

				return responseString;
			}
		}

		static string SendPostDownloadExclusion(string serverUrl, string accessToken, string process, string description) {
			using (WebClient webClient = new WebClient()) {
				webClient.Encoding = Encoding.UTF8;

				webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json");
				// The body is {"name": process, "description": description}, and a null
				// description is written as JSON null.
				Dictionary<string, object> json = new Dictionary<string, object> {
					{ "name", process },
					{ "description", description }
				};
				JavaScriptSerializer serializer = new JavaScriptSerializer();
				serializer.MaxJsonLength = int.MaxValue;

				return webClient.UploadString(new Uri(serverUrl + "/v2/process_download_excluded"), serializer.Serialize(json));
			}
		}

		static void SendDeleteDownloadExclusion(string serverUrl, string accessToken, string process) {
			using (WebClient webClient = new WebClient()) {
				webClient.Encoding = Encoding.UTF8;

				JavaScriptSerializer serializer = new JavaScriptSerializer();
				// The DELETE still sends an empty JSON object "{}" with a JSON content type. The
				// process to remove goes in the query string instead.
				string json = serializer.Serialize(new Dictionary<string, object>());
				webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json");

				webClient.UploadString(new Uri(serverUrl + "/v2/process_download_excluded?process=" + process), "DELETE", json);
			}
		}
	}
}
