/*
 * Fetches the list of sync conflicts from the server's sync_conflict endpoint as a JSON array,
 * using the shared daemon token. GetSyncConflict makes one attempt. It returns null on a 403, and
 * on a 401 it reloads the token file and retries once with the new value. _GetSyncConflict
 * deserializes what SendGetSyncConflict reads from the response.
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
class SyncConflict
{
  public static ArrayList GetSyncConflict(string serverUrl)
	{
    Debug.Assert(serverUrl != null);
    // Token used for the first attempt; the retry reads the field afresh after reload.
    var accessToken = AccessToken.daemonAccessToken;
		try
    {
      return _GetSyncConflict(serverUrl, accessToken);
    }
    catch (WebException e)
    {
      // A failure without an HTTP response is rethrown as is.
      if (e.Response == null) throw e;
			if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)
			{
        // File Hydration disabled
        return null;
			}
			else if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)
			{
  	    AccessToken.reload();
        // Single retry outside the try, so its exceptions propagate to the caller.
        return _GetSyncConflict(serverUrl, AccessToken.daemonAccessToken);
			}
      throw e;
    }
	}

	static ArrayList _GetSyncConflict(String serverUrl, String accessToken)
  {
    string json_response = SendGetSyncConflict(serverUrl, accessToken);
    JavaScriptSerializer serializer = new JavaScriptSerializer();
    // No length cap on the JSON so long conflict lists deserialize.
    serializer.MaxJsonLength = int.MaxValue;
    return (ArrayList)serializer.Deserialize(json_response, typeof(ArrayList));
  }

  static String SendGetSyncConflict(string serverUrl, string accessToken)
  {
    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/sync/v2/sync_conflict");
    request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
    request.Method = "GET";
    // GetResponse throws WebException on error statuses, feeding GetSyncConflict's checks.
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
