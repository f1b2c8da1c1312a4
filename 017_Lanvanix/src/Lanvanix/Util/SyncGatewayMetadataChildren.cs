/*
 * Fetches the child entries under a path from the server's gateway_metadata_children endpoint as a
 * JSON array, using the shared daemon token. The path is run through Utility.ToBase64String and
 * placed in the URL itself rather than in a query or body. GatewayMetadataChildren returns null on
 * a 403, and on a 401 reloads the token file and retries once. _GatewayMetadataChildren
 * deserializes the response that SendGetGatewayMetadataChildren returns.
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
class SyncGatewayMetadataChildren
{
  public static ArrayList GatewayMetadataChildren(string serverUrl, string localPath)
	{
    Debug.Assert(serverUrl != null);
    Debug.Assert(localPath != null);
    // Read before the call so the 401 branch can retry with the reloaded value.
    var accessToken = AccessToken.daemonAccessToken;
		try
    {
  	  return _GatewayMetadataChildren(serverUrl, accessToken, localPath);
    }
    catch (WebException e)
    {
      // Failures without an HTTP response are rethrown unchanged.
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
  	    // Single retry outside the try, so a repeated failure goes to the caller.
  	    return _GatewayMetadataChildren(serverUrl, accessToken, localPath);
			}
      throw e;
    }
  }

	/// <summary>
	/// Public and without retry handling; callers reaching it directly get any WebException raw.
	/// </summary>
	public static ArrayList _GatewayMetadataChildren(string serverUrl, string accessToken, string localPath)
  {
    string json_response = SendGetGatewayMetadataChildren(serverUrl, accessToken, localPath);
    JavaScriptSerializer serializer = new JavaScriptSerializer();
    // Default JSON length cap lifted for large directory listings.
    serializer.MaxJsonLength = int.MaxValue;
    return (ArrayList)serializer.Deserialize(json_response, typeof(ArrayList));
  }

  static String SendGetGatewayMetadataChildren(string serverUrl, string accessToken, string remotePath)
  {
    // localPath arrives here as remotePath; its Utility.ToBase64String form is placed directly as
    // the last URL path segment.
    string encodedRemotePath = Utility.ToBase64String(remotePath);
    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(serverUrl + $"/sync/v2/gateway_metadata_children/{encodedRemotePath}");
    request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
    request.Method = "GET";
    // GetResponse throws WebException for error statuses, handled by GatewayMetadataChildren.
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
