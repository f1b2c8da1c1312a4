using System;
using System.Web.Script.Serialization;
using System.Net;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;

namespace Infinity.Util {
	/// <summary>
	/// Sync status of one local path with GET /v1/status. The reply is an object with "local" (the
	/// local item or null) and "remotes" (the remote items). A 403 gives null; every other
	/// WebException propagates, as in Download.
	/// </summary>
	class Status {
		public static Dictionary<string, object> GetStatus(string serverUrl, string localPath, bool children, bool progress, bool conflicts, bool local, bool remotes, int timeoutMs) {
			Debug.Assert(serverUrl != null);
			Debug.Assert(localPath != null);

			try {
				string url = serverUrl + "/v1/status?localPath=" + Uri.EscapeDataString(localPath)
					+ "&children=" + children.ToString().ToLower() + "&progress=" + progress.ToString().ToLower()
					+ "&conflicts=" + conflicts.ToString().ToLower() + "&local=" + local.ToString().ToLower()
					+ "&remotes=" + remotes.ToString().ToLower();
				HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
				req.Method = "GET";
				req.Timeout = timeoutMs;
				using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
				using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) {
					JavaScriptSerializer serializer = new JavaScriptSerializer();
					serializer.MaxJsonLength = int.MaxValue;
					return (Dictionary<string, object>)(serializer.Deserialize(sr.ReadToEnd(), typeof(Dictionary<string, object>)));
				}

			} catch (WebException e) {
				if (e.Response == null) throw e;
				if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden) return null;
				throw e;
			}
		}
	}
}
