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
  /// REST API /sync/v2/sync_space_name を扱うクラス.
  /// </summary>
  class SyncSpaceName{
    /// <summary>
    /// 指定されたローカルのフォルダの名前を変更する.
    /// </summary>
    /// <param name="serverUrl">サーバのアドレス</param>
    /// <param name="sourcePath">変更対象のフォルダ</param>
    /// <param name="name">変更後のフォルダ名</param>
    /// <returns>メタデータをArrayListに詰めたものを戻す。認証失敗等の場合はnull</returns>
    public static ArrayList SpaceRename(string serverUrl, string sourcePath, string name)
    {
      // name is sent raw in the JSON body, sourcePath Base64 encoded in the URL.
      Debug.Assert(serverUrl != null);
      Debug.Assert(sourcePath != null);
      Debug.Assert(name != null);

      string accessToken = AccessToken.daemonAccessToken;  // config.jsonからトークンを読み込む
      try
      {
        return _SpaceRename(serverUrl, accessToken, sourcePath, name);
      }
      catch (WebException e)
      {
        if (e.Response == null) // サーバーがリクエストを受け付け失敗したとき
        {
          throw e;  // Server not found. など
        }
        // A 403 yields null, which callers must separate from a thrown error.
        if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)  // 403 接続中のアカウントではダウンロードできないときに返される
        {
          return null;
        }
        else if (((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Unauthorized)  // 401 credential が異なるときに返される
        {
          // Reload the token first so the one retry sends the new credential.
          AccessToken.reload();
          accessToken = AccessToken.daemonAccessToken;
          return _SpaceRename(serverUrl, accessToken, sourcePath, name);
        }
        else
        {
          throw e;  // 303 service 停止中とかだったら例外を発生
        }
      }
    }

    /// <summary>
    /// REST PUT API PutSyncSpaceName の本体部.
    /// </summary>
    /// <returns>メタデータ情報をArrayListに詰めたものを戻す</returns>
    /// <exception cref="System.Net.WebException">必要に応じサーバー接続時の通常の例外</exception>
    public static ArrayList _SpaceRename(string serverUrl, string accessToken, string sourcePath, string name)
    {
      string resText = SendPutSpaceName(serverUrl, accessToken, sourcePath, name);

      JavaScriptSerializer js = new JavaScriptSerializer();
      // Keeps large rename responses within the serializer's allowed length.
      js.MaxJsonLength = Int32.MaxValue;  //do not remove this! default: appr. 2MB, https://msdn.microsoft.com/en-us/library/system.web.script.serialization.javascriptserializer.maxjsonlength(v=vs.110).aspx
      // The rename response must be a JSON array for this cast to succeed.
      return (ArrayList)(js.Deserialize(resText,
          typeof(ArrayList)));
    }

    /// <summary>
    /// REST Put API PutSyncSpaceName のサーバーとの通信を担当する.
    /// </summary>
    /// <param name="serverUrl">サーバのアドレス</param>
    /// <param name="accessToken">アクセストークン</param>
    /// <param name="sourcePath">変更対象のフォルダ</param>
    /// <param name="name">変更後のフォルダ名</param>
    /// <returns>サーバーから帰ってきた文字列</returns>
    private static string SendPutSpaceName(string serverUrl, string accessToken, string sourcePath, string name)
    {
      using (var wc = new WebClient())
      {
        wc.Encoding = Encoding.UTF8;
        wc.Headers.Add(HttpRequestHeader.Authorization, "Bearer " + accessToken);
        wc.Headers.Add(HttpRequestHeader.ContentType, "application/json");
        // The body carries only the new name under the key "name"; the area to rename is
        // identified by the URL.
        var payload = new Dictionary<string, object>
        { { "name", name } };
        JavaScriptSerializer js = new JavaScriptSerializer();
        js.MaxJsonLength = Int32.MaxValue;  //do not remove this! default: appr. 2MB, https://msdn.microsoft.com/en-us/library/system.web.script.serialization.javascriptserializer.maxjsonlength(v=vs.110).aspx
        string encSourcePath = Utility.ToBase64String(sourcePath);
        // An explicit PUT; WebException on a non-success status reaches the wrapper's status
        // checks.
        string resData = wc.UploadString(new Uri(serverUrl + "/sync/v2/sync_space_name/" + encSourcePath),
            "PUT", js.Serialize(payload));
        return resData;
      }
    }
  }
}}
