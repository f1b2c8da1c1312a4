/*
 * Fetches the list of pending sync items from the server's sync_pending endpoint as a JSON array,
 * authorized with the shared daemon token. GetSyncPending makes one attempt. It returns null on a
 * 403, and on a 401 it reloads the token file and retries once. Any other error propagates.
 * _GetSyncPending deserializes the body SendGetSyncPending reads.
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
class SyncPending
{
  public static ArrayList GetSyncPending(string serverUrl)
	{
    Debug.Assert(serverUrl != null);
    // Kept separate so the 401 path can replace it with the reloaded token.
    var accessToken = AccessToken.daemonAccessToken;
		try
    {
  	  return _GetSyncPending(serverUrl, accessToken);
    }
    catch (WebException e)
    {
      // No response means no status code to inspect, so the exception is rethrown.
      if (e.Response == null) throw e;
			if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)
			{
        // File Hydration disabled
        e.Response.Close();
        return null;
			}
			else if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)
			{
  	    e.Response.Close();
  	    AccessToken.reload();
        accessToken = AccessToken.daemonAccessToken;
  	    // Second attempt sits outside the try; its errors reach the caller.
  	    return _GetSyncPending(serverUrl, accessToken);
			}
      throw e;
    }
	}

	static ArrayList _GetSyncPending(String serverUrl, String accessToken)
  {
    string json_response = SendGetSyncPending(serverUrl, accessToken);
    JavaScriptSerializer serializer = new JavaScriptSerializer();
    // Removes the default JSON length limit so long pending lists are accepted.
    serializer.MaxJsonLength = int.MaxValue;
    return (ArrayList)serializer.Deserialize(json_response, typeof(ArrayList));
  }

  static String SendGetSyncPending(string serverUrl, string accessToken)
  {
    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/sync/v2/sync_pending");
    request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
    request.Method = "GET";
    // Error statuses throw WebException here rather than returning a response.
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
