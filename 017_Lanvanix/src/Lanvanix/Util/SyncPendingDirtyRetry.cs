/*
 * Asks the server to retry syncing a dirty pending item by POSTing its local path as JSON to
 * sync_pending_dirty_retry, with the shared daemon token. Retry returns true once the server
 * answers with a success status, and false on a 403. On a 401 it reloads the token file and tries
 * once more. Other errors propagate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Lanvanix.Util;
using System.Text;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Lanvanix.Util
{
class SyncPendingDirtyRetry
{
  public static bool Retry(string serverUrl, string localPath)
	{
    Debug.Assert(serverUrl != null);
    Debug.Assert(localPath != null);
    // Kept so the 401 branch can retry with the reloaded token.
    var accessToken = AccessToken.daemonAccessToken;
		try
    {
  	  return _Retry(serverUrl, accessToken, localPath);
    }
    catch (WebException e)
    {
      // Without an HTTP response the error is rethrown unchanged.
      if (e.Response == null) throw e;
			if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)
			{
        // File Hydration disabled
        return false;
			}
			else if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)
			{
  	    AccessToken.reload();
        accessToken = AccessToken.daemonAccessToken;
  	    // Only one retry; a repeated 401 or any other failure escapes to the caller.
  	    return _Retry(serverUrl, accessToken, localPath);
			}
      throw e;
    }
  }

  private static bool _Retry(string serverUrl, string accessToken, string localPath)
  {
    string json_response = SendPostSyncPendingDirtyRetry(serverUrl, accessToken, localPath);
    // The reply body goes unused; returning true only signals that UploadString didn't throw.
    return true;
  }

  static String SendPostSyncPendingDirtyRetry(
    string serverUrl,
    string accessToken,
    string localPath
  )
  {
    // UploadString without a method argument sends a POST.
    using (WebClient client = new WebClient())
    {
      client.Encoding = Encoding.UTF8;
      client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
      client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
      // Serializes to {"local.path": localPath}, the only field sent.
      var payload = new Dictionary<string, Object>() {
        { "local.path", localPath },
      };
      JavaScriptSerializer serializer = new JavaScriptSerializer();
      serializer.MaxJsonLength = int.MaxValue;
      var json_upload_data = serializer.Serialize(payload);
      var json_response = client.UploadString(new Uri(serverUrl + "/sync/v2/sync_pending_dirty_retry"), json_upload_data);
      return json_response;
    }
  }
}
}
