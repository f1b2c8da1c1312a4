/*
 * Asks the server to save a conflicted file by POSTing its local path as JSON to
 * sync_conflict_save, with the shared daemon token. Save returns true once the server answers with
 * a success status, and false on a 403. On a 401 it reloads the token file and retries once. Other
 * errors propagate to the caller.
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
class SyncConflictSave
{
  public static bool Save(string serverUrl, string localPath)
	{
    Debug.Assert(serverUrl != null);
    Debug.Assert(localPath != null);
    // Kept so the 401 branch can retry with the reloaded token.
    var accessToken = AccessToken.daemonAccessToken;
		try
    {
  	  return _Save(serverUrl, accessToken, localPath);
    }
    catch (WebException e)
    {
      // With no HTTP response there is nothing to classify, so the error is rethrown.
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
  	    // Only one retry; a second 401 or other error reaches the caller.
  	    return _Save(serverUrl, accessToken, localPath);
			}
      throw e;
    }
  }

  private static bool _Save(string serverUrl, string accessToken, string localPath)
  {
    string json_response = SendPostSyncConflictSave(serverUrl, accessToken, localPath);
    // The response body is not inspected; reaching this line means UploadString did not throw, so
    // the server returned a success status.
    return true;
  }

  static String SendPostSyncConflictSave(
    string serverUrl,
    string accessToken,
    string localPath
  )
  {
    // UploadString defaults to POST here.
    using (WebClient client = new WebClient())
    {
      client.Encoding = Encoding.UTF8;
      client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
      client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
      // The body becomes {"local.path": localPath} once serialized.
      var payload = new Dictionary<string, Object>() {
        { "local.path", localPath },
      };
      JavaScriptSerializer serializer = new JavaScriptSerializer();
      serializer.MaxJsonLength = int.MaxValue;
      var json_upload_data = serializer.Serialize(payload);
      var json_response = client.UploadString(new Uri(serverUrl + "/sync/v2/sync_conflict_save"), json_upload_data);
      return json_response;
    }
  }
}
}
