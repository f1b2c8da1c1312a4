/*
 * Fetches the list of excluded items from the server's sync_excluded endpoint as a JSON array,
 * using the shared daemon token. GetExcluded returns null on a 403. On a 401 it reloads the token
 * file and retries once. Other errors propagate. _GetExcluded deserializes the body from
 * SendGetSyncExcluded.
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
class SyncExcluded
{
  public static ArrayList GetExcluded(string serverUrl)
	{
		Debug.Assert(serverUrl != null);
    // First attempt uses the token as it stands; the retry reads the field again after reload.
    var accessToken = AccessToken.daemonAccessToken;
		try
    {
  	  return _GetExcluded(serverUrl, accessToken);
    }
    catch (WebException e)
    {
      if (e.Response == null) throw e;
			if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)
			{
        // File Hydration disabled
        return null;
			}
			else if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)
			{
  	    AccessToken.reload();
  	    // One retry with the reloaded token, outside the try, so a second failure propagates.
  	    return _GetExcluded(serverUrl, AccessToken.daemonAccessToken);
			}
      throw e;
    }
	}

	/// <summary>
	/// Public, so callers can reach it directly, bypassing the 403 and 401 handling in GetExcluded.
	/// </summary>
	public static ArrayList _GetExcluded(string serverUrl, string accessToken)
  {
    string json_response = SendGetSyncExcluded(serverUrl, accessToken);
    JavaScriptSerializer serializer = new JavaScriptSerializer();
    // Removes the default JSON size limit.
    serializer.MaxJsonLength = int.MaxValue;
    return (ArrayList)serializer.Deserialize(json_response, typeof(ArrayList));
  }

  static String SendGetSyncExcluded(string serverUrl, string accessToken)
  {
    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/sync/v2/sync_excluded");
    request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
    request.Method = "GET";
    // Error statuses throw WebException from GetResponse.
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
