/*
 * Manages sync exclusions on the server's sync_exclusion endpoint with the shared daemon token.
 * ListExclusions uses GET and gets an array back. RegisterExclusion POSTs {"local.path": ...} and
 * gets back a JSON object. DeleteExclusion sends the same body with the DELETE method. Each public
 * wrapper returns null, or false for deletion, on a 403, and on a 401 reloads the token file and
 * retries once. The underscore methods are also public and skip that handling.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using Lanvanix.Util;
using System.Text;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Lanvanix.Util
{
class SyncExclusion
{
  public static ArrayList ListExclusions(string serverUrl)
	{
    Debug.Assert(serverUrl != null);
    // Read before the call so the 401 branch can retry with the reloaded value.
    var accessToken = AccessToken.daemonAccessToken;
		try
    {
  	  return _ListExclusions(serverUrl, accessToken);
    }
    catch (WebException e)
    {
      // Without an HTTP response there is no status code to check, so the exception is rethrown.
      if (e.Response == null) throw e;
			if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)
			{
        // File Hydration disabled
        return null;
			}
			else if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)
			{
  	    AccessToken.reload();
  	    // Single retry outside the try; its errors reach the caller.
  	    return _ListExclusions(serverUrl, AccessToken.daemonAccessToken);
			}
      throw e;
    }
	}

	/// <summary>
	/// Public entry without 403/401 handling; a WebException from the request passes straight
	/// through.
	/// </summary>
	public static ArrayList _ListExclusions(string serverUrl, string accessToken)
  {
    string json_response = SendGetSyncExclusion(serverUrl, accessToken);
    JavaScriptSerializer serializer = new JavaScriptSerializer();
    serializer.MaxJsonLength = int.MaxValue;
    return (ArrayList)serializer.Deserialize(json_response, typeof(ArrayList));
  }

  /// <summary>
  /// Registers localPath as excluded and returns the server's JSON object reply; returns null when
  /// the server answers 403.
  /// </summary>
  public static Dictionary<string, object> RegisterExclusion(string serverUrl, string localPath)
  {
    Debug.Assert(serverUrl != null);
    Debug.Assert(localPath != null);
    var accessToken = AccessToken.daemonAccessToken;
		try
    {
  	  return _RegisterExclusion(serverUrl, accessToken, localPath);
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
        accessToken = AccessToken.daemonAccessToken;
  	    // One retry with the reloaded token; a second failure propagates.
  	    return _RegisterExclusion(serverUrl, accessToken, localPath);
			}
      throw e;
    }
  }

  public static Dictionary<string, object> _RegisterExclusion(string serverUrl, string accessToken, string localPath)
  {
    string json_response = SendPostSyncExclusion(serverUrl, accessToken, localPath);
    JavaScriptSerializer serializer = new JavaScriptSerializer();
    serializer.MaxJsonLength = int.MaxValue;
    // A JSON object deserializes to Dictionary<string, object>; nested objects become dictionaries
    // and arrays become ArrayList.
    return (Dictionary<string, object>)serializer.Deserialize(json_response, typeof(Dictionary<string, object>));
  }

  /// <summary>
  /// Returns true once the DELETE succeeds, and false on a 403.
  /// </summary>
  public static bool DeleteExclusion(string serverUrl, string localPath)
  {
    Debug.Assert(serverUrl != null);
    Debug.Assert(localPath != null);
    var accessToken = AccessToken.daemonAccessToken;
		try
    {
  	  return _DeleteExclusion(serverUrl, accessToken, localPath);
    }
    catch (WebException e)
    {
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
  	    // Retry with the reloaded token, made only once.
  	    return _DeleteExclusion(serverUrl, accessToken, localPath);
			}
      throw e;
    }
  }

  /// <summary>
  /// Returns true whenever SendDeleteSyncExclusion doesn't throw; the response body is discarded.
  /// </summary>
  public static bool _DeleteExclusion(string serverUrl, string accessToken, string localPath)
  {
    SendDeleteSyncExclusion(serverUrl, accessToken, localPath);
    return true;
  }

  static String SendGetSyncExclusion(string serverUrl, string accessToken)
  {
    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + "/sync/v2/sync_exclusion");
    request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
    request.Method = "GET";
    // Error statuses surface as WebException from GetResponse.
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

  static String SendPostSyncExclusion(
    string serverUrl,
    string accessToken,
    string localPath
  )
  {
    // UploadString without a method argument posts the body.
    using (WebClient client = new WebClient())
    {
      client.Encoding = Encoding.UTF8;
      client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
      client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
      var payload = new Dictionary<string, Object>() {
        { "local.path", localPath },
      };
      JavaScriptSerializer serializer = new JavaScriptSerializer();
      serializer.MaxJsonLength = int.MaxValue;
      var json_upload_data = serializer.Serialize(payload);
      // The same path serves GET, POST and DELETE; only the method differs.
      var json_response = client.UploadString(new Uri(serverUrl + "/sync/v2/sync_exclusion"), json_upload_data);
      return json_response;
    }
  }

  static void SendDeleteSyncExclusion(
    string serverUrl,
    string accessToken,
    string localPath
  )
  {
    using (WebClient client = new WebClient())
    {
      client.Encoding = Encoding.UTF8;
      client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
      JavaScriptSerializer serializer = new JavaScriptSerializer();
      client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
      var payload = new Dictionary<string, Object>() {
        { "local.path", localPath },
      };
      JavaScriptSerializer jsSerializer = new JavaScriptSerializer();
      jsSerializer.MaxJsonLength = int.MaxValue;
      var json_upload_data = jsSerializer.Serialize(payload);
      // Passing "DELETE" makes WebClient send a DELETE that carries the JSON body identifying
      // which path to remove.
      client.UploadString(new Uri(serverUrl+"/sync/v2/sync_exclusion"), "DELETE", json_upload_data);
    }
  }
}
}
