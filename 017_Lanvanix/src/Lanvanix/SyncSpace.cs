/*
 * Reads and deletes sync spaces on the server through /sync/v2/sync_space/ followed by the Base64
 * form of a local path. GetSyncSpace returns the server's JSON array for that path as an
 * ArrayList. DeleteSpace sends a DELETE and reports the result through its bool return and two out
 * flags. Both use the same layering: the public method reads the daemon token and calls the
 * underscore method, which calls a Send method for the HTTP exchange. Errors arrive as
 * WebException and are mapped by status code in the public method, with a 401 causing one token
 * reload and retry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Text;

namespace Lanvanix
{
  namespace Util
  {
    /// <summary>
    /// REST API /sync/v2/sync_space を扱うクラス.
    /// </summary>
    class SyncSpace
    {
      /// <summary>
      /// REST GET API GetSyncSpace wrapper.
      /// </summary>
      /// <returns>メタデータ情報をArrayListに詰めたものを戻す。認証失敗等の場合はnull</returns>
      /// <exception cref="System.Net.WebException">サーバーがリクエストを受け付け失敗したときの処理</exception>
      public static ArrayList GetSyncSpace(string serverUrl, string localPath)
      {
        Debug.Assert(serverUrl != null);

        string accessToken = AccessToken.daemonAccessToken;  //  config.jsonからトークンを読み込む
        try
        {
          // localPath is not asserted in this method. A null value reaches Utility.ToBase64String,
          // where Encoding.UTF8.GetBytes throws ArgumentNullException.
          return _GetSyncSpace(serverUrl, accessToken, localPath);
        }
        catch (WebException e)
        {
          if (e.Response == null) // サーバーがリクエストを受け付け失敗したとき
          {
            throw e;  // Server not found. など
          }
          if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)  // 403 接続中のアカウントではダウンロードできないときに返される
          {
            // A 403 maps to null, so callers must read a null list as refused access rather than
            // as an empty result.
            return null;
          }
          else if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)  // 401 credential が異なるときに返される
          {
            // The token is reloaded and the request repeated once, outside the try block. If it
            // fails again, the WebException goes to the caller unmapped.
            AccessToken.reload();
            accessToken = AccessToken.daemonAccessToken;
            return _GetSyncSpace(serverUrl, accessToken, localPath);
          }
          else
          {
            throw e;  // 303 service 停止中とかだったら例外を発生
          }
        }
      }

      /// <summary>
      /// REST GET API GetSyncSpace の本体部.
      /// </summary>
      /// <returns>メタデータ情報をArrayListに詰めたものを戻す</returns>
      /// <exception cref="System.Net.WebException">必要に応じサーバー接続時の通常の例外</exception>
      private static ArrayList _GetSyncSpace(string serverUrl, string accessToken, string localPath)
      {
        string resText = SendGetSyncSpace(serverUrl, accessToken, localPath);

        JavaScriptSerializer js = new JavaScriptSerializer();
        js.MaxJsonLength = Int32.MaxValue;  //do not remove this! default: appr. 2MB, https://msdn.microsoft.com/en-us/library/system.web.script.serialization.javascriptserializer.maxjsonlength(v=vs.110).aspx
        // The reply must be a top-level JSON array. Invalid JSON raises an exception that is not a
        // WebException and so passes through GetSyncSpace.
        return (ArrayList)(js.Deserialize(resText,
            typeof(ArrayList)));
      }

      /// <summary>
      /// 指定されたローカルのSync範囲を削除する
      /// </summary>
      /// <param name="notAllowed">指定されたフォルダがサーバーのホームフォルダと同じかどうか</param>
      /// <param name="notFound">指定されたフォルダがサーバーになかったかどうか</param>
      /// <returns>成功ならTrueを、それ以外はFalseを返す</returns>
      public static bool DeleteSpace(string serverUrl, string localPath,
          out bool notAllowed, out bool notFound)
      {
        Debug.Assert(serverUrl != null);
        Debug.Assert(localPath != null);

        // Both flags are cleared before the request, so every return path gives them a defined
        // value. After a successful 401 retry they stay false. A 403 or 400 on the retry is thrown
        // as WebException instead of setting them.
        notAllowed = false;
        notFound = false;
        string accessToken = AccessToken.daemonAccessToken;  // config.jsonからトークンを読み込む
        try
        {
          return _DeleteSpace(serverUrl, accessToken, localPath);
        }
        catch (WebException e)
        {
          if (e.Response == null) // サーバーがリクエストを受け付け失敗したとき
          {
            throw e;  // Server not found. など
          }
          // 400 sets notFound and 403 sets notAllowed; both return false.
          if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)  // 403 サーバーのホームフォルダと同じ場合に返される
          {
            notAllowed = true;
            return false;
          }
          // Example: a 400 reply ends with a return of false, notFound true and notAllowed false.
          // A 403 reply gives false with only notAllowed set.
          if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.BadRequest)  // 400 削除対象のSync剤がない場合に返される
          {
            notFound = true;
            return false;
          }
          else if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)  // 401 credential が異なるときに返される
          {
            AccessToken.reload();
            accessToken = AccessToken.daemonAccessToken;
            return _DeleteSpace(serverUrl, accessToken, localPath);
          }
          else
          {
            throw e;  // 303 service 停止中とかだったら例外を発生
          }
        }
      }

      /// <summary>
      /// REST DELETE API DeleteSyncSpace の本体部.
      /// </summary>
      /// <exception cref="System.Net.WebException">必要に応じサーバー接続時の通常の例外</exception>
      public static bool _DeleteSpace(string serverUrl, string accessToken, string localPath)
      {
        // Any non-success status makes SendDeleteSpace throw, so reaching the return means the
        // server accepted the DELETE. This method never returns false itself; false comes only
        // from the 403 and 400 branches of DeleteSpace.
        SendDeleteSpace(serverUrl, accessToken, localPath);

        return true;
      }

      /// <summary>
      /// REST GET API GetSyncSpace のサーバーとの通信を担当する.
      /// </summary>
      /// <exception cref="System.Net.WebException">サーバー側からの返り値が200でない場合</exception>
      /// <remarks>GetStreamを使って、ダウンロードを毎回メモリ上に展開するようにすれば良いのだろうが、こちらの方が調査も実装も楽なので暫定実装</remarks>
      private static string SendGetSyncSpace(string serverUrl, string accessToken, string localPath)
      {
        // Syncデータのパスはバイナリデータなのでbase64encodeして送る
        string localPathBase64 = Utility.ToBase64String(localPath);
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(
            serverUrl + "/sync/v2/sync_space/" + localPathBase64);
        request.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
        request.Method = "GET";

        string json;  // サーバーに要求して帰ってきた生の結果（JSON形式）
        // GetResponse throws WebException for error statuses, so only a successful reply is read
        // here.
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
      /// Sends the DELETE through WebClient.UploadString, which lets a body go with that verb. The
      /// body is an empty dictionary serialized as {} and labeled application/json. Only the status
      /// matters, because a non-success reply throws WebException.
      /// </summary>
      static private void SendDeleteSpace(string serverUrl, string accessToken, string localPath)
      {
        using (var wc = new WebClient())
        {
          wc.Encoding = Encoding.UTF8;
          wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
          JavaScriptSerializer js = new JavaScriptSerializer();
          string payload = js.Serialize(new Dictionary<string, object> { });
          wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");

          // This is the same UTF-8 Base64 encoding that SendGetSyncSpace uses, so the DELETE
          // targets the same URL that GetSyncSpace reads for that path.
          string eLocalPath = Utility.ToBase64String(localPath);
          string resData = wc.UploadString(new Uri(serverUrl + "/sync/v2/sync_space/" + eLocalPath),
              "DELETE", payload);
        }
      }
    }
  }
}
