/*
 * Asks the server to download an entire local folder by POSTing {"local.path": localPath} to
 * /sync/v2/sync_space_download. SpaceDownload supplies the daemon token and maps errors,
 * _SpaceDownload turns a completed request into true, and SendPostSpaceDownload performs the POST
 * and returns the reply text. A 403 yields false, a 401 reloads the token and retries once, and
 * every other failure is thrown as WebException.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Net;
using System.Diagnostics;
using System.Text;

namespace Lanvanix
{
  namespace Util
  {
    /// <summary>
    /// REST API /sync/v2/sync_space_download を扱うクラス.
    /// </summary>
    class SyncSpaceDownload
    {
      /// <summary>
      /// 指定されたローカルのフォルダを全てダウンロードする.
      /// </summary>
      /// <param name="serverUrl">サーバのアドレス</param>
      /// <param name="localPath">ダウンロードするフォルダ</param>
      /// <returns>成功したかどうか</returns>
      public static bool SpaceDownload(string serverUrl, string localPath)
      {
        Debug.Assert(serverUrl != null);
        Debug.Assert(localPath != null);

        string accessToken = AccessToken.daemonAccessToken;  // config.jsonからトークンを読み込む
        try
        {
          return _SpaceDownload(serverUrl, accessToken, localPath);
        }
        catch (WebException e)
        {
          if (e.Response == null) // サーバーがリクエストを受け付け失敗したとき
          {
            throw e;  // Server not found. など
          }
          if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)  // 403 接続中のアカウントではダウンロードできないときに返される
          {
            // Refusal is reported as false, and this is the only path on which SpaceDownload
            // returns false.
            return false;
          }
          else if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)  // 401 credential が異なるときに返される
          {
            // The token is re-read after the reload because the captured one was rejected. The
            // single retry is outside the try, so a second failure is thrown as is.
            AccessToken.reload();
            accessToken = AccessToken.daemonAccessToken;
            return _SpaceDownload(serverUrl, accessToken, localPath);
          }
          else
          {
            throw e;  // 303 service 停止中とかだったら例外を発生
          }
        }
      }

      /// <summary>
      /// REST POST API PostSyncSpaceDownload の本体部.
      /// </summary>
      /// <param name="serverUrl">サーバのアドレス</param>
      /// <param name="accessToken">アクセストークン</param>
      /// <param name="localPath">ダウンロードするフォルダ</param>
      /// <returns>成功したかどうか</returns>
      /// <exception cref="System.Net.WebException">必要に応じサーバー接続時の通常の例外</exception>
      public static bool _SpaceDownload(string serverUrl, string accessToken, string localPath)
      {
        // The reply text is not inspected. Success means only that SendPostSpaceDownload returned
        // without throwing WebException.
        string ret = SendPostSpaceDownload(serverUrl, accessToken, localPath);

        return true;
      }

      /// <summary>
      /// REST POST API PostSyncSpaceDownload のサーバーとの通信を担当する.
      /// </summary>
      /// <param name="serverUrl">サーバのアドレス</param>
      /// <param name="accessToken">アクセストークン</param>
      /// <param name="localPath">ダウンロードするフォルダ</param>
      /// <returns>サーバーから帰ってきた文字列</returns>
      private static string SendPostSpaceDownload(string serverUrl, string accessToken, string localPath)
      {
        using (var wc = new WebClient())
        {
          wc.Encoding = Encoding.UTF8;
          wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
          wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
          // The key is the literal "local.path", with a dot. The path travels as plain text inside
          // the JSON body, not Base64-encoded in the URL as in the sync_space endpoints.
          var payload = new Dictionary<string, object>
          { { "local.path", localPath } };
          JavaScriptSerializer js = new JavaScriptSerializer();
          js.MaxJsonLength = Int32.MaxValue;
          // UploadString without a method argument sends POST. A non-success status throws
          // WebException, which SpaceDownload sorts by code.
          string resData = wc.UploadString(new Uri(serverUrl + "/sync/v2/sync_space_download"),
              js.Serialize(payload));
          return resData;
        }
      }
    }
  }
}
