/*
 * Moves a local sync folder on the server with a PUT to /sync/v2/sync_space_folder/ followed by
 * the Base64 form of sourcePath. The destination is sent in the body as {"folder.local.path":
 * targetFolderPath}, and the server's JSON array reply is returned as an ArrayList. SpaceMove
 * supplies the token and maps errors, _SpaceMove parses the reply, and SendPutSpaceFolder performs
 * the HTTP exchange. A 403 gives null, a 401 triggers a single token reload and retry, and other
 * failures are thrown as WebException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Net;
using System.Diagnostics;
using System.Text;

namespace Lanvanix {
  namespace Util { 
  /// <summary>
  /// REST API /sync/v2/sync_space_folder を扱うクラス.
  /// </summary>
  class SyncSpaceFolder{
    /// <summary>
    /// 指定されたローカルのフォルダを移動する.
    /// </summary>
    /// <param name="serverUrl">サーバのアドレス</param>
    /// <param name="sourcePath">変更対象のフォルダ</param>
    /// <param name="targetFolderPath">変更後のフォルダ</param>
    /// <returns>メタデータをArrayListに詰めたものを戻す。認証失敗等の場合はnull</returns>
    public static ArrayList SpaceMove(string serverUrl, string sourcePath, string targetFolderPath)
    {
      Debug.Assert(serverUrl != null);
      Debug.Assert(sourcePath != null);
      Debug.Assert(targetFolderPath != null);

      string accessToken = AccessToken.daemonAccessToken;  // config.jsonからトークンを読み込む
      try
      {
        return _SpaceMove(serverUrl, accessToken, sourcePath, targetFolderPath);
      }
      catch (WebException e)
      {
        if (e.Response == null) // サーバーがリクエストを受け付け失敗したとき
        {
          throw e;  // Server not found. など
        }
        if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)  // 403 接続中のアカウントではダウンロードできないときに返される
        {
          // Null means the server refused the move for this account. A completed move always
          // yields a parsed ArrayList or an exception.
          return null;
        }
        else if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)  // 401 credential が異なるときに返される
        {
          // The token is read again after the reload, and the move is repeated exactly once. A
          // failure on that attempt is not mapped and goes to the caller.
          AccessToken.reload();
          accessToken = AccessToken.daemonAccessToken;
          return _SpaceMove(serverUrl, accessToken, sourcePath, targetFolderPath);
        }
        else
        {
          throw e;  // 303 service 停止中とかだったら例外を発生
        }
      }
    }

    /// <summary>
    /// REST PUT API PutSyncSpaceFolder の本体部.
    /// </summary>
    /// <returns>メタデータ情報をArrayListに詰めたものを戻す</returns>
    /// <exception cref="System.Net.WebException">必要に応じサーバー接続時の通常の例外</exception>
    public static ArrayList _SpaceMove(string serverUrl, string accessToken, string sourcePath, string targetFolderPath)
    {
      // _SpaceMove is public and takes an explicit token. When it is called directly, the 403 and
      // 401 handling of SpaceMove is skipped, so every error status arrives as WebException.
      string resText = SendPutSpaceFolder(serverUrl, accessToken, sourcePath, targetFolderPath);

      JavaScriptSerializer js = new JavaScriptSerializer();
      js.MaxJsonLength = Int32.MaxValue;  //do not remove this! default: appr. 2MB, https://msdn.microsoft.com/en-us/library/system.web.script.serialization.javascriptserializer.maxjsonlength(v=vs.110).aspx
      return (ArrayList)(js.Deserialize(resText,
          typeof(ArrayList)));
    }

    /// <summary>
    /// REST PUT API PutSyncSpaceFolder のサーバーとの通信を担当する.
    /// </summary>
    /// <param name="serverUrl">サーバのアドレス</param>
    /// <param name="accessToken">アクセストークン</param>
    /// <param name="sourcePath">変更対象のフォルダ</param>
    /// <param name="targetFolderPath">変更後のフォルダ</param>
    /// <returns>サーバーから帰ってきた文字列</returns>
    private static string SendPutSpaceFolder(string serverUrl, string accessToken,
        string sourcePath, string targetFolderPath)
    {
      using (var wc = new WebClient())
      {
        wc.Encoding = Encoding.UTF8;
        wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
        wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
        // The source folder goes Base64-encoded in the URL and the target goes as plain text in
        // the JSON body. Example: moving "a" to "b" sends a PUT to .../sync_space_folder/YQ== with
        // the body {"folder.local.path":"b"}.
        var payload = new Dictionary<string, object>
        { { "folder.local.path", targetFolderPath } };
        JavaScriptSerializer js = new JavaScriptSerializer();
        js.MaxJsonLength = Int32.MaxValue;  //do not remove this! default: appr. 2MB, https://msdn.microsoft.com/en-us/library/system.web.script.serialization.javascriptserializer.maxjsonlength(v=vs.110).aspx
        string encSourcePath = Utility.ToBase64String(sourcePath);
        // UploadString with "PUT" sends the body under that verb and returns the reply body, which
        // _SpaceMove parses. An error status throws WebException instead.
        string resData = wc.UploadString(new Uri(serverUrl + "/sync/v2/sync_space_folder/" + encSourcePath),
            "PUT", js.Serialize(payload));
        return resData;
      }
    }
  }
}}
