/*
 * Talks to the server's sync_badge endpoint in two ways, both with the shared daemon token and
 * both returning a JSON array as an ArrayList. GetSyncBadge sends a GET with the sync directory as
 * a URL-encoded query parameter. GetSyncBadgeChanges POSTs an empty JSON object to the same path.
 * Each public method returns null on a 403, and on a 401 reloads the token file and retries once.
 * The underscore methods deserialize the strings that the Send methods return.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using Lanvanix.Util;
using System.Text;
using System.Collections.Generic;
using System.Web;
using System.Web.Script.Serialization;

namespace Lanvanix.Util
{
  class SyncBadge
  {
    /// <summary>
    /// Returns the badge list for syncDirectory. syncDirectory isn't asserted, and it is passed to
    /// HttpUtility.UrlEncode as given.
    /// </summary>
    public static ArrayList GetSyncBadge(string serverUrl, string syncDirectory)
    {
      Debug.Assert(serverUrl != null);
      // Held so the 401 path can swap in the reloaded token for its single retry.
      var accessToken = AccessToken.daemonAccessToken;
      try
      {
        return _GetSyncBadge(serverUrl, accessToken, syncDirectory);
      }
      catch (WebException e)
      {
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
          // Retry is outside the try block, so any failure on it goes to the caller.
          return _GetSyncBadge(serverUrl, accessToken, syncDirectory);
        }
        throw e;
      }
    }

    static ArrayList _GetSyncBadge(String serverUrl, String accessToken, String syncDirectory)
    {
      string json_response = SendGetSyncBadge(serverUrl, accessToken, syncDirectory);
      JavaScriptSerializer serializer = new JavaScriptSerializer();
      // Removes the default JSON length cap for large badge lists.
      serializer.MaxJsonLength = int.MaxValue;
      return (ArrayList)serializer.Deserialize(json_response, typeof(ArrayList));
    }

    /// <summary>
    /// Gets badge changes through the POST variant and handles 403 and 401 the same way
    /// GetSyncBadge does.
    /// </summary>
    public static ArrayList GetSyncBadgeChanges(string serverUrl)
    {
      Debug.Assert(serverUrl != null);
      var accessToken = AccessToken.daemonAccessToken;
      try
      {
        return _GetSyncBadgeChanges(serverUrl, accessToken);
      }
      catch (WebException e)
      {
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
          // One retry with the reloaded token; a second failure propagates.
          return _GetSyncBadgeChanges(serverUrl, accessToken);
        }
        throw e;
      }
    }

    static ArrayList _GetSyncBadgeChanges(String serverUrl, String accessToken)
    {
      string json_response = SendPostSyncBadge(serverUrl, accessToken);
      JavaScriptSerializer serializer = new JavaScriptSerializer();
      serializer.MaxJsonLength = int.MaxValue;
      return (ArrayList)serializer.Deserialize(json_response, typeof(ArrayList));
    }

    static String SendGetSyncBadge(string serverUrl, string accessToken, string syncDirectory)
    {
      // UrlEncode turns spaces into '+' and reserved characters into lowercase %xx, so "C:\Sync
      // Dir" becomes "C%3a%5cSync+Dir".
      var encodedSyncDirectory = HttpUtility.UrlEncode(syncDirectory);
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + $"/sync/v2/sync_badge?dir={encodedSyncDirectory}");
      request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
      request.Method = "GET";
      // A non-success status throws WebException from GetResponse, which the public caller
      // inspects.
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

    static String SendPostSyncBadge(
      string serverUrl,
      string accessToken
    )
    {
      // UploadString without a method argument sends a POST, and it returns the response body as a
      // string decoded with client.Encoding.
      using (WebClient client = new WebClient())
      {
        client.Encoding = Encoding.UTF8;
        client.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
        client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
        // The empty dictionary serializes to "{}", so the request body carries no fields.
        var payload = new Dictionary<string, Object>() {
        };
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        serializer.MaxJsonLength = int.MaxValue;
        var json_upload_data = serializer.Serialize(payload);
        // Error statuses throw WebException here, which reaches GetSyncBadgeChanges' handler.
        var json_response = client.UploadString(new Uri(serverUrl + "/sync/v2/sync_badge"), json_upload_data);
        return json_response;
      }
    }
  }
}
