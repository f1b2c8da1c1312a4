using System;
using System.Web.Script.Serialization;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.Collections.Generic;

namespace Infinity.Util {
	/// <summary>
	/// Asks for a rescan of one local folder with POST /v1/refresh {localPath, recursive}. A 403
	/// gives false; every other WebException propagates, as in Download.
	/// </summary>
	class Refresh {
		public static bool RefreshDirectory(string serverUrl, string localPath, bool recursive) {
			Debug.Assert(serverUrl != null);
			Debug.Assert(localPath != null);

			try {
				using (WebClient webClient = new WebClient()) {
					webClient.Encoding = Encoding.UTF8;
					webClient.Headers.Add(HttpRequestHeader.ContentType, "application/json");
					JavaScriptSerializer serializer = new JavaScriptSerializer();
					webClient.UploadString(new Uri(serverUrl + "/v1/refresh"), serializer.Serialize(new Dictionary<string, object> {
						{ "localPath", localPath }, { "recursive", recursive } }));
					return true;
				}

			} catch (WebException e) {
				if (e.Response == null) throw e;
				if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden) return false;
				throw e;
			}
		}
	}
}
