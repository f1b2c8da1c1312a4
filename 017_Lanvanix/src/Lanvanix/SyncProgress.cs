/*
 * Fetches the sync progress record from the server's /sync/v2/sync_progress endpoint and returns
 * it as a parsed JSON object. GetSyncProgress reads the shared daemon token and calls
 * _GetSyncProgress. That method gets the raw HTTP body from SendGetSyncProgress and parses it into
 * a Dictionary. HTTP failures reach the wrapper as WebException, which sorts them this way: with
 * no response it rethrows, on 403 it returns null, on 401 it reloads the token and retries once,
 * and on any other status it rethrows.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Net;
using System.IO;
using System.Diagnostics;

namespace Lanvanix
{
  namespace Util
  {
    /// <summary>
    /// REST API /sync/v2/sync_progress を扱うクラス.
    /// </summary>
    class SyncProgress
    {
      /// <summary>
      /// REST GET API GetSyncProgress wrapper.
      /// </summary>
      /// <returns>メタデータ情報をDictionaryに詰めたものを戻す。認証失敗等の場合はnull</returns>
      /// <exception cref="System.Net.WebException">サーバーがリクエストを受け付け失敗したときの処理</exception>
      public static Dictionary<string, object> GetSyncProgress(string serverUrl)
      {

        Debug.Assert(serverUrl != null);

        // The token is read on every call, so a value replaced elsewhere is picked up by the next
        // request without restarting anything.
        string accessToken = AccessToken.daemonAccessToken;  //  config.jsonからトークンを読み込む
        try
        {
          return _GetSyncProgress(serverUrl, accessToken);
        }
        catch (WebException e)
        {
          if (e.Response == null) // サーバーがリクエストを受け付け失敗したとき
          {
            throw e;  // Server not found. など
          }
          if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)  // 403 接続中のアカウントではダウンロードできないときに返される
          {
            return null;
          }
          else if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)  // 401 credential が異なるときに返される
          {
            // The retry sits outside the try block. If the reloaded token is refused again, or the
            // second request fails in any other way, the WebException goes straight to the caller.
            // A 403 on the retry is therefore thrown rather than turned into null.
            AccessToken.reload();
            accessToken = AccessToken.daemonAccessToken;
            return _GetSyncProgress(serverUrl, accessToken);
          }
          else
          {
            throw e;  // 303 service 停止中とかだったら例外を発生
          }
        }
      }

      /// <summary>
      /// REST GET API GetSyncProgress の本体部.
      /// </summary>
      /// <returns>メタデータ情報をDictionaryに詰めたものを戻す</returns>
      /// <exception cref="System.Net.WebException">必要に応じサーバー接続時の通常の例外</exception>
      private static Dictionary<string, object> _GetSyncProgress(string serverUrl, string accessToken)
      {

        // Any non-success status makes SendGetSyncProgress throw WebException before parsing
        // starts, and that is what lets the wrapper inspect the status code.
        string resText = SendGetSyncProgress(serverUrl, accessToken);

        JavaScriptSerializer js = new JavaScriptSerializer();
        js.MaxJsonLength = Int32.MaxValue;  //do not remove this! default: appr. 2MB, https://msdn.microsoft.com/en-us/library/system.web.script.serialization.javascriptserializer.maxjsonlength(v=vs.110).aspx
        // A body that is not valid JSON fails here with an exception that is not a WebException,
        // so it passes through GetSyncProgress uncaught.
        return (Dictionary<string, object>)(js.Deserialize(resText,
            typeof(Dictionary<string, object>)));
      }

      /// <summary>
      /// REST GET API GetSyncProgress のサーバーとの通信を担当する.
      /// </summary>
      /// <exception cref="System.Net.WebException">サーバー側からの返り値が200でない場合</exception>
      /// <remarks>GetStreamを使って、ダウンロードを毎回メモリ上に展開するようにすれば良いのだろうが、こちらの方が調査も実装も楽なので暫定実装</remarks>
      private static string SendGetSyncProgress(string serverUrl, string accessToken)
      {

        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
            serverUrl + "/sync/v2/sync_progress");
        request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
        request.Method = "GET";

        string json;  // サーバーに要求して帰ってきた生の結果（JSON形式）
        // GetResponse throws WebException for error statuses, so this block runs only for a
        // successful reply. The using statement disposes the response even if reading the stream
        // throws.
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
    }
  }
}
