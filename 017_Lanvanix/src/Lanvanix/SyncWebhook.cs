/*
 * Lists, registers and removes webhooks through the single endpoint /sync/v2/sync_webhook, with
 * the HTTP verb choosing the operation. Listing is a GET with an event query, registering is a
 * POST with {"event", "url"}, and removal is a DELETE carrying the same body. Each public method
 * reads the daemon token and calls its underscore counterpart, which calls a Send method for the
 * exchange. Listing returns a JSON array as ArrayList, registering returns a JSON object as
 * Dictionary, and deletion returns true once the server accepts it. In all three, a 403 gives null
 * or false, a 401 reloads the token and retries once, and any other WebException is rethrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Text;

namespace Lanvanix {
  namespace Util { 
  /// <summary>
  /// REST API /sync/v2/sync_webhook を扱うクラス.
  /// </summary>
  class SyncWebhook{
    /// <summary>
    /// REST GET API GetSyncWebhook wrapper.
    /// </summary>
    /// <returns>ListWebhookの結果をレコードに詰めたものを戻す。認証失敗等の場合はnull</returns>
    /// <exception cref="System.Net.WebException">サーバーがリクエストを受け付け失敗したときの処理</exception>
    public static ArrayList ListWebhooks(string serverUrl, string eventName)
    {
      // eventName is not asserted here. A null value concatenates as an empty string, so the
      // request ends in "?event=" with nothing after it.
      Debug.Assert(serverUrl != null);

      string accessToken = AccessToken.daemonAccessToken;  //  config.jsonからトークンを読み込む
      try
      {
        return _ListWebhooks(serverUrl, accessToken, eventName);
      }
      catch (WebException e)
      {
        if (e.Response == null) // サーバーがリクエストを受け付け失敗したとき
        {
          throw e;  // Server not found. など
        }
        if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)  // 403 接続中のアカウントではダウンロードできないときに返される
        {
          // Null means the server refused the listing. An empty ArrayList is the server's own
          // empty JSON array.
          return null;
        }
        else if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)  // 401 credential が異なるときに返される
        {
          // The token is read again after the reload because the captured value was refused. The
          // one retry runs outside the try, so a second 401 or 403 is thrown rather than mapped.
          AccessToken.reload();
          accessToken = AccessToken.daemonAccessToken;
          return _ListWebhooks(serverUrl, accessToken, eventName);
        }
        else
        {
          throw e;  // 303 service 停止中とかだったら例外を発生
        }
      }
    }

    /// <summary>
    /// REST GET API ListWebhooks の本体部.
    /// </summary>
    /// <returns>メタデータ情報をArrayListに詰めたものを戻す</returns>
    /// <exception cref="System.Net.WebException">必要に応じサーバー接続時の通常の例外</exception>
    public static ArrayList _ListWebhooks(string serverUrl, string accessToken, string eventName)
    {
      string resText = SendGetSyncWebhook(serverUrl, accessToken, eventName);

      JavaScriptSerializer js = new JavaScriptSerializer();
      js.MaxJsonLength = Int32.MaxValue;  //do not remove this! default: appr. 2MB, https://msdn.microsoft.com/en-us/library/system.web.script.serialization.javascriptserializer.maxjsonlength(v=vs.110).aspx
      // The listing reply must be a top-level JSON array. Malformed JSON throws an exception other
      // than WebException, which ListWebhooks lets through.
      return (ArrayList)(js.Deserialize(resText,
          typeof(ArrayList)));
    }

    /// <summary>
    /// REST POST API SyncWebhook wrapper.
    /// </summary>
    /// <returns>RegisterWebhookの結果をレコードに詰めたものを戻す。認証失敗等の場合はnull</returns>
    /// <exception cref="System.Net.WebException">サーバーがリクエストを受け付け失敗したときの処理</exception>
    public static Dictionary<string, object> RegisterWebhook(string serverUrl, string eventName, string url)
    {
      Debug.Assert(serverUrl != null);
      Debug.Assert(eventName != null);
      Debug.Assert(url != null);

      string accessToken = AccessToken.daemonAccessToken;  //  config.jsonからトークンを読み込む
      try
      {
        return _RegisterWebhook(serverUrl, accessToken, eventName, url);
      }
      catch (WebException e)
      {
        if (e.Response == null) // サーバーがリクエストを受け付け失敗したとき
        {
          throw e;  // Server not found. など
        }
        if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)  // 403 接続中のアカウントではダウンロードできないときに返される
        {
          // Refused access gives null. This matches the listing call, so callers check for null in
          // both cases.
          return null;
        }
        else if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)  // 401 credential が異なるときに返される
        {
          AccessToken.reload();
          accessToken = AccessToken.daemonAccessToken;
          // A single retry with the reloaded token. Errors from it are not mapped.
          return _RegisterWebhook(serverUrl, accessToken, eventName, url);
        }
        else
        {
          throw e;  // 303 service 停止中とかだったら例外を発生
        }
      }
    }

    /// <summary>
    /// REST POST API PostSyncWebhook の本体部.
    /// </summary>
    /// <returns>メタデータ情報をDictionaryに詰めたものを戻す</returns>
    /// <exception cref="System.Net.WebException">必要に応じサーバー接続時の通常の例外</exception>
    public static Dictionary<string, object> _RegisterWebhook(string serverUrl, string accessToken, string eventName, string url)
    {
      string resText = SendPostSyncWebhook(serverUrl, accessToken, eventName, url);

      JavaScriptSerializer js = new JavaScriptSerializer();
      js.MaxJsonLength = Int32.MaxValue;  //do not remove this! default: appr. 2MB, https://msdn.microsoft.com/en-us/library/system.web.script.serialization.javascriptserializer.maxjsonlength(v=vs.110).aspx
      // The registration reply must be a JSON object for the Dictionary conversion. An invalid
      // body throws an exception that is not a WebException and passes through RegisterWebhook.
      return (Dictionary<string, object>)(js.Deserialize(resText,
          typeof(Dictionary<string, object>)));
    }

    /// <summary>
    /// REST DELETE API SyncWebhook wrapper.
    /// </summary>
    /// <returns>成功したかどうか. 403の場合はfalse</returns>
    /// <exception cref="System.Net.WebException">サーバーがリクエストを受け付け失敗したときの処理</exception>
    public static bool DeleteWebhook(string serverUrl, string eventName, string url)
    {
      Debug.Assert(serverUrl != null);
      Debug.Assert(url != null);
      Debug.Assert(eventName != null);

      string accessToken = AccessToken.daemonAccessToken;  //  config.jsonからトークンを読み込む
      try
      {
        // The arguments are passed as (url, eventName), the order _DeleteWebhook declares, which
        // is the reverse of DeleteWebhook's own parameter order. Swapping them here would send the
        // URL as the event.
        return _DeleteWebhook(serverUrl, accessToken, url, eventName);
      }
      catch (WebException e)
      {
        if (e.Response == null) // サーバーがリクエストを受け付け失敗したとき
        {
          throw e;  // Server not found. など
        }
        if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)  // 403 接続中のアカウントではダウンロードできないときに返される
        {
          // Refused deletion is reported as false, which is the only way DeleteWebhook returns
          // false.
          return false;
        }
        else if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)  // 401 credential が異なるときに返される
        {
          // Reload and a single retry, with the same (url, eventName) argument order as the first
          // attempt.
          AccessToken.reload();
          accessToken = AccessToken.daemonAccessToken;
          return _DeleteWebhook(serverUrl, accessToken, url, eventName);
        }
        else
        {
          throw e;  // 303 service 停止中とかだったら例外を発生
        }
      }
    }

    /// <summary>
    /// REST DELETE API SyncWebhook の本体部.
    /// </summary>
    /// <returns>成功したかどうか</returns>
    /// <exception cref="System.Net.WebException">必要に応じサーバー接続時の通常の例外</exception>
    public static bool _DeleteWebhook(string serverUrl, string accessToken, string url, string eventName)
    {
      // An error status throws inside this call, so reaching the next line means the server
      // accepted the DELETE. This method never returns false.
      SendDeleteSyncWebhook(serverUrl, accessToken, url, eventName);

      return true;
    }

    /// <summary>
    /// REST GET API SyncWebhook のサーバーとの通信を担当する.
    /// </summary>
    /// <exception cref="System.Net.WebException">サーバー側からの返り値が200でない場合</exception>
    /// <remarks>GetStreamを使って、ダウンロードを毎回メモリ上に展開するようにすれば良いのだろうが、こちらの方が調査も実装も楽なので暫定実装</remarks>
    private static string SendGetSyncWebhook(string serverUrl, string accessToken, string event_name)
    {

      // Example: an event "e1" produces a GET to serverUrl + "/sync/v2/sync_webhook?event=e1". The
      // event is the only filter sent.
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
          serverUrl + "/sync/v2/sync_webhook?event=" + event_name);
      request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
      request.Method = "GET";

      string json;  // サーバーに要求して帰ってきた生の結果（JSON形式）
      // GetResponse throws WebException for error statuses, so only a successful reply body is
      // read.
      using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
      {
        Stream streamResponse = response.GetResponseStream();
        StreamReader streamRead = new StreamReader(streamResponse);
        json = streamRead.ReadToEnd(); // streamに帰ってきたdataを全て読み込む
        streamRead.Close();
        streamResponse.Close();
      }
      return json;  // jsonを戻す
    }

    /// <summary>
    /// REST POST API SyncWebhook のサーバーとの通信を担当する.
    /// </summary>
    /// <exception cref="System.Net.WebException">サーバー側からの返り値が200でない場合</exception>
    private static string SendPostSyncWebhook(string serverUrl, string accessToken, string eventName, string url)
    {
      using (var wc = new WebClient())
      {
        wc.Encoding = Encoding.UTF8;
        wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
        wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
        // SendDeleteSyncWebhook sends the same two keys, so a removal request names a webhook by
        // event and url exactly as registration did.
        var payload = new Dictionary<string, object>
        { { "event", eventName }, { "url", url } };
        JavaScriptSerializer js = new JavaScriptSerializer();
        js.MaxJsonLength = Int32.MaxValue;  //do not remove this! default: appr. 2MB, https://msdn.microsoft.com/en-us/library/system.web.script.serialization.javascriptserializer.maxjsonlength(v=vs.110).aspx
        // UploadString without a method argument sends POST and returns the reply body for
        // _RegisterWebhook to parse.
        string resData = wc.UploadString(new Uri(serverUrl + "/sync/v2/sync_webhook"),
            js.Serialize(payload));
        return resData;
      }
    }

    /// <summary>
    /// Removes a webhook by sending DELETE with a JSON body through UploadString, since the event
    /// and url travel in the body rather than in the URL. A non-success status throws WebException,
    /// so only the status matters.
    /// </summary>
    static private void SendDeleteSyncWebhook(string serverUrl, string accessToken, string url, string eventName)
    {
      using (var wc = new WebClient())
      {
        wc.Encoding = Encoding.UTF8;
        wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
        JavaScriptSerializer js = new JavaScriptSerializer();
        wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
        var payload = new Dictionary<string, object>
        { { "event", eventName }, { "url", url } };
        JavaScriptSerializer payloadjs = new JavaScriptSerializer();
        payloadjs.MaxJsonLength = Int32.MaxValue;  //do not remove this! default: appr. 2MB, https://msdn.microsoft.com/en-us/library/system.web.script.serialization.javascriptserializer.maxjsonlength(v=vs.110).aspx
        // The explicit "DELETE" method distinguishes this request from the POST to the same URL in
        // SendPostSyncWebhook.
        string resData = wc.UploadString(new Uri(serverUrl + "/sync/v2/sync_webhook"),
            "DELETE", payloadjs.Serialize(payload));
      }
    }
  }
}}
