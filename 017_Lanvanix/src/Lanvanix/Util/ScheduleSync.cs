/*
 * Fetches the sync schedule list from the server's schedule_sync endpoint as a JSON array,
 * authorized with the shared daemon token. GetScheduleSync tries once with the current token. On a
 * 403 it returns null; on a 401 it reloads the token file and tries exactly once more.
 * _GetScheduleSync deserializes the body that SendGetScheduleSync reads.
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
class ScheduleSync
{
  public static ArrayList GetScheduleSync(string serverUrl)
	{
    Debug.Assert(serverUrl != null);
    // Captured before the first call so the retry below can switch to the reloaded value.
    var accessToken = AccessToken.daemonAccessToken;
		try
    {
  	  return _GetScheduleSync(serverUrl, accessToken);
    }
    catch (WebException e)
    {
      // Failures with no HTTP response, such as a refused connection, go straight back to the
      // caller.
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
  	    // The second attempt sits outside the try, so a repeated 401 or any other error on it
  	    // reaches the caller.
  	    return _GetScheduleSync(serverUrl, accessToken);
			}
      throw e;
    }
	}

	static ArrayList _GetScheduleSync(String serverUrl, String accessToken)
  {
    string json_response = SendGetScheduleSync(serverUrl, accessToken);
    JavaScriptSerializer serializer = new JavaScriptSerializer();
    // Lifts the serializer's default length limit so large lists aren't rejected.
    serializer.MaxJsonLength = int.MaxValue;
    // JSON objects inside the array come back as Dictionary<string, object> elements.
    return (ArrayList)serializer.Deserialize(json_response, typeof(ArrayList));
  }

  static String SendGetScheduleSync(string serverUrl, string accessToken)
  {
    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/sync/v2/schedule_sync");
    request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
    request.Method = "GET";
    // GetResponse throws WebException for non-success statuses, which is what GetScheduleSync's
    // status checks catch.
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
