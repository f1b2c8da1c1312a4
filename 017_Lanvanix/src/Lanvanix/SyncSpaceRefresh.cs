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
    /// REST API /sync/v2/sync_space_refresh を扱うクラス.
    /// </summary>
    class SyncSpaceRefresh
    {
      /// <summary>
      /// 指定されたローカルのフォルダを再走査する.
      /// </summary>
      /// <param name="serverUrl">サーバのアドレス</param>
      /// <param name="localPath">再走査するフォルダ</param>
      /// <param name="recursive">再帰的に再走査するかどうか</param>
      /// <returns>成功したかどうか</returns>
      public static bool SpaceRefresh(string serverUrl, string localPath, bool recursive)
      {
        // Both values are used: serverUrl as the base address and localPath in the JSON body.
        Debug.Assert(serverUrl != null);
        Debug.Assert(localPath != null);

        string accessToken = AccessToken.daemonAccessToken;  // config.jsonからトークンを読み込む
        try
        {
          return _SpaceRefresh(serverUrl, accessToken, localPath, recursive);
        }
        catch (WebException e)
        {
          if (e.Response == null) // サーバーがリクエストを受け付け失敗したとき
          {
            throw e;  // Server not found. など
          }
          // A 403 returns false; every other non-401 status is rethrown.
          if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)  // 403 接続中のアカウントではダウンロードできないときに返される
          {
            return false;
          }
          else if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)  // 401 credential が異なるときに返される
          {
            // Single retry with a reloaded token; the retry's own exceptions propagate.
            AccessToken.reload();
            accessToken = AccessToken.daemonAccessToken;
            return _SpaceRefresh(serverUrl, accessToken, localPath, recursive);
          }
          else
          {
            throw e;  // 303 service 停止中とかだったら例外を発生
          }
        }
      }

      /// <summary>
      /// REST POST API PostSyncSpaceRefresh の本体部.
      /// </summary>
      /// <param name="serverUrl">サーバのアドレス</param>
      /// <param name="accessToken">アクセストークン</param>
      /// <param name="localPath">再走査するフォルダ</param>
      /// <param name="recursive">再帰的に再走査するかどうか</param>
      /// <returns>成功したかどうか</returns>
      /// <exception cref="System.Net.WebException">必要に応じサーバー接続時の通常の例外</exception>
      public static bool _SpaceRefresh(string serverUrl, string accessToken, string localPath, bool recursive)
      {
        // The response string is ignored; success means only that no exception was thrown.
        string ret = SendPostSpaceRefresh(serverUrl, accessToken, localPath, recursive);

        return true;
      }

      /// <summary>
      /// REST POST API PostSyncSpaceRefresh のサーバーとの通信を担当する.
      /// </summary>
      /// <param name="serverUrl">サーバのアドレス</param>
      /// <param name="accessToken">アクセストークン</param>
      /// <param name="localPath">再走査するフォルダ</param>
      /// <param name="recursive">再帰的に再走査するかどうか</param>
      /// <returns>サーバーから帰ってきた文字列</returns>
      private static string SendPostSpaceRefresh(string serverUrl, string accessToken, string localPath, bool recursive)
      {
        using (var wc = new WebClient())
        {
          wc.Encoding = Encoding.UTF8;
          wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
          wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
          // recursive is serialized as a JSON boolean next to the raw path under "local.path".
          var payload = new Dictionary<string, object>
          { { "local.path", localPath }, { "recursive", recursive } };
          JavaScriptSerializer js = new JavaScriptSerializer();
          js.MaxJsonLength = Int32.MaxValue;  //do not remove this! default: appr. 2MB, https://msdn.microsoft.com/en-us/library/system.web.script.serialization.javascriptserializer.maxjsonlength(v=vs.110).aspx
          // The two-argument UploadString issues a POST.
          string resData = wc.UploadString(new Uri(serverUrl + "/sync/v2/sync_space_refresh"),
              js.Serialize(payload));
          return resData;
        }
      }
    }
  }
}
