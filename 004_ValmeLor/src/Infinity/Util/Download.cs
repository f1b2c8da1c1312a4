/*
 * Sends a JSON POST to the server's /v1/download endpoint and turns the JSON array in the reply
 * into an ArrayList. DownloadPath handles the reply and any HTTP errors, while SendPostDownload
 * builds and sends the request.
 */
using System;
using System.Web.Script.Serialization;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;

namespace Infinity.Util {
	class Download {
		public static ArrayList DownloadPath(string serverUrl, string localPath, string remotePath, bool sparse = false) {
			Debug.Assert(serverUrl != null);
			Debug.Assert(localPath != null);

			try {
				string s = SendPostDownload(serverUrl, localPath, remotePath, sparse);

				JavaScriptSerializer serializer = new JavaScriptSerializer();
				serializer.MaxJsonLength = int.MaxValue;
				ArrayList ret = (ArrayList)(serializer.Deserialize(s, typeof(ArrayList)));
				return ret;

			} catch (WebException e) {
				if (e.Response == null) throw e;
				// A 403 reply gives null rather than an exception. Any other status, or a failure
				// with no response at all such as a refused connection, is rethrown.
				if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden) return null;
				throw e;
			}
		}

		static string SendPostDownload(string serverUrl, string localPath, string remotePath, bool sparse) {
			using (WebClient webClient = new WebClient()) {
				webClient.Encoding = Encoding.UTF8;

				webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json");
				Dictionary<string, object> json = new Dictionary<string, object> {
					{ "localPath", localPath }
				};
				// Optional keys are left out, so with remotePath null and sparse false the body is
				// only {"localPath": ...}.
				if (remotePath != null) json.Add("remotePath", remotePath);
				if (sparse) json.Add("sparse", true);
				JavaScriptSerializer serializer = new JavaScriptSerializer();
				serializer.MaxJsonLength = int.MaxValue;

				return webClient.UploadString(new Uri(serverUrl + "/v1/download"), serializer.Serialize(json));
			}
		}
	}
}
