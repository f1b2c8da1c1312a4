/*
 * Fetches the list of files currently in transfer from /sync/v2/sync_progress_transfer and returns
 * it as an ArrayList. GetSyncProgressTransfer supplies the daemon token and maps errors,
 * _GetSyncProgressTransfer parses the reply, and SendGetSyncProgressTransfer performs the GET and
 * returns the raw text. A 403 yields null, a 401 reloads the token and repeats the request once,
 * and any other WebException, including one with no response, is rethrown.
 */
using System;
using System.Collections;
using System.Web.Script.Serialization;
using System.Net;
using System.IO;
using System.Diagnostics;

namespace Lanvanix
{
  namespace Util
  {
    /// <summary>
    /// REST API /sync/v2/sync_progress_transfer を扱うクラス.
    /// </summary>
    class SyncProgressTransfer
    {
      /// <summary>
      /// REST GET API GetSyncProgressTransfer wrapper.
      /// </summary>
      /// <returns>転送中のファイルをオブジェクトの配列に詰めたものを戻す. 認証失敗等の場合はnull.</returns>
      /// <exception cref="System.Net.WebException">サーバーがリクエストを受け付け失敗したときの処理</exception>
      public static ArrayList GetSyncProgressTransfer(string serverUrl)
      {
        Debug.Assert(serverUrl != null);

        // Read fresh on each call, so a token updated by an earlier reload is used here too.
        string accessToken = AccessToken.daemonAccessToken;  //  config.jsonからトークンを読み込む
        try
        {
          return _GetSyncProgressTransfer(serverUrl, accessToken);
        }
        catch (WebException e)
        {
          if (e.Response == null) // サーバーがリクエストを受け付け失敗したとき
          {
            throw e;  // Server not found. など
          }
          if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)  // 403 接続中のアカウントではダウンロードできないときに返される
          {
            // Null signals refused access. Callers must tell it apart from an empty ArrayList,
            // which means the server answered with an empty JSON array.
            return null;
          }
          else if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)  // 401 credential が異なるときに返される
          {
            // The reload happens only after a 401, and the value is read again because the one
            // captured above is the token the server rejected. The repeated call is not guarded,
            // so a second failure of any kind reaches the caller as WebException.
            AccessToken.reload();
            accessToken = AccessToken.daemonAccessToken;
            return _GetSyncProgressTransfer(serverUrl, accessToken);
          }
          else
          {
            throw e;  // 303 service 停止中とかだったら例外を発生
          }
        }
      }

      /// <summary>
      /// REST GET API GetSyncProgressTransfer の本体部.
      /// </summary>
      /// <returns>転送中のファイルをオブジェクトの配列に詰めたものを戻す</returns>
      /// <exception cref="System.Net.WebException">必要に応じサーバー接続時の通常の例外</exception>
      private static ArrayList _GetSyncProgressTransfer(string serverUrl, string accessToken)
      {
        // An error status is thrown from inside this call, so parsing below runs only on a
        // successful reply body.
        string resText = SendGetSyncProgressTransfer(serverUrl, accessToken);

        JavaScriptSerializer js = new JavaScriptSerializer();
        js.MaxJsonLength = Int32.MaxValue;  //do not remove this! default: appr. 2MB, https://msdn.microsoft.com/en-us/library/system.web.script.serialization.javascriptserializer.maxjsonlength(v=vs.110).aspx
        // The top level of the reply must be a JSON array for the conversion to ArrayList to
        // succeed. Malformed JSON throws an exception other than WebException, which
        // GetSyncProgressTransfer does not catch.
        return (ArrayList)(js.Deserialize(resText,
            typeof(ArrayList)));  // json文字列をオブジェクトに変換するメソッド -> jsonを扱えるArrayListに変換する
      }

      /// <summary>
      /// REST GET API GetSyncProgressTransfer のサーバーとの通信を担当する.
      /// </summary>
      /// <exception cref="System.Net.WebException">サーバー側からの返り値が200でない場合</exception>
      /// <remarks>GetStreamを使って、ダウンロードを毎回メモリ上に展開するようにすれば良いのだろうが、こちらの方が調査も実装も楽なので暫定実装</remarks>
      private static string SendGetSyncProgressTransfer(string serverUrl, string accessToken)
      {

        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
            serverUrl + "/sync/v2/sync_progress_transfer");
        request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
        request.Method = "GET";

        string json;  // サーバーに要求して帰ってきた生の結果（JSON形式）
        // For 4xx and 5xx replies GetResponse throws instead of returning, which is how error
        // codes travel up to the wrapper.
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
