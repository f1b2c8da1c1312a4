/*
 * Fetches the trash schedule list from the server's schedule_trash endpoint as a JSON array, using
 * the shared daemon token. GetScheduleTrash makes one attempt. A 403 yields null, and a 401
 * triggers a token file reload and a single retry whose errors propagate to the caller.
 * _GetScheduleTrash turns the raw body from SendGetScheduleTrash into an ArrayList.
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
class ScheduleTrash
{
  public static ArrayList GetScheduleTrash(string serverUrl)
	{
    Debug.Assert(serverUrl != null);
    // Read before the call so the 401 branch can replace it with the freshly loaded token.
    var accessToken = AccessToken.daemonAccessToken;
		try
    {
  	  return _GetScheduleTrash(serverUrl, accessToken);
    }
    catch (WebException e)
    {
      // Without a response there is no status to inspect, so the exception is rethrown.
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
  	    // Only one retry is made; if the reloaded token is also rejected, the WebException
  	    // escapes.
  	    return _GetScheduleTrash(serverUrl, accessToken);
			}
      throw e;
    }
	}

	static ArrayList _GetScheduleTrash(String serverUrl, String accessToken)
  {
    string json_response = SendGetScheduleTrash(serverUrl, accessToken);
    JavaScriptSerializer serializer = new JavaScriptSerializer();
    // Default JSON length limit removed so large trash lists deserialize.
    serializer.MaxJsonLength = int.MaxValue;
    return (ArrayList)serializer.Deserialize(json_response, typeof(ArrayList));
  }

  static String SendGetScheduleTrash(string serverUrl, string accessToken)
  {
    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/sync/v2/schedule_trash");
    request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
    request.Method = "GET";
    // Non-success statuses surface as WebException from GetResponse rather than as a response
    // here.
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
