/*
 * Fetches the list of trashed items from the server's sync_trash endpoint as a JSON array, using
 * the shared daemon token. GetSyncTrash returns null on a 403. On a 401 it reloads the token file
 * and retries once. Other errors propagate to the caller. _GetSyncTrash deserializes what
 * SendGetSyncTrash reads.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using Lanvanix.Util;
using System.Web.Script.Serialization;


namespace Lanvanix.Util
{
class SyncTrash
{
  public static ArrayList GetSyncTrash(string serverUrl)
	{
    Debug.Assert(serverUrl != null);
    // Captured so the 401 path can switch to the reloaded token.
    var accessToken = AccessToken.daemonAccessToken;
		try
    {
  	  return _GetSyncTrash(serverUrl, accessToken);
    }
    catch (WebException e)
    {
      // With no HTTP response there is no status to check, so the error is rethrown.
      if (e.Response == null) throw e;
			if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)
			{
        // File Hydration disabled
        return null;
			}
			else if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)
			{
  	    AccessToken.reload();
        accessToken = AccessToken.daemonAccessToken;
  	    // Single retry outside the try; a second failure goes to the caller.
  	    return _GetSyncTrash(serverUrl, accessToken);
			}
      throw e;
    }
	}

	static ArrayList _GetSyncTrash(String serverUrl, String accessToken)
  {
    string json_response = SendGetSyncTrash(serverUrl, accessToken);
    JavaScriptSerializer serializer = new JavaScriptSerializer();
    // Default JSON length limit lifted for large trash lists.
    serializer.MaxJsonLength = int.MaxValue;
    return (ArrayList)serializer.Deserialize(json_response, typeof(ArrayList));
  }

  static String SendGetSyncTrash(string serverUrl, string accessToken)
  {
    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/sync/v2/sync_trash");
    request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
    request.Method = "GET";
    // GetResponse throws WebException on error statuses, caught by GetSyncTrash.
    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
    {
      Stream receiveStream = response.GetResponseStream();
      StreamReader readStream = new StreamReader(receiveStream);
      var result = readStream.ReadToEnd();
      readStream.Close();
      receiveStream.Close();
      return result;
    }
  }
}
}
