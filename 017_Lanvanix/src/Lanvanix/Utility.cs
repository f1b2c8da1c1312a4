/*
 * Helpers shared by the REST wrappers. One checks locally whether the server's port is being
 * listened on, one encodes text as UTF-8 Base64 for putting local paths into request URLs, and
 * three typed readers pull a string, a nested object or an array out of a parsed JSON dictionary.
 * The readers share one pattern: a missing key or a null value gives false with a default out
 * value, and a present value is cast to the requested type.
 */
using System.Collections.Generic;
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Collections;
using System.Diagnostics;

namespace Lanvanix
{
  namespace Util
  {
    static class Utility
    {

      /// <summary>
      /// デーモンの生存確認の代わりにサーバーの生存確認を担当する.
      /// </summary>
      /// <param name="serverUrl">サーバのアドレス</param>
      /// <returns>サーバーが生存していればtrue、していなければfalse</returns>
      public static bool CheckServerAvailable(string serverUrl)
      {
        bool serverUp = false;  // servertとの接続確認
        string[] ip=serverUrl.Split(':');
        Debug.Assert(ip.Length == 3, "Invalid serverUrl");
        int port=Convert.ToInt32(ip[2]);
        IPGlobalProperties ip_global_pros = IPGlobalProperties.GetIPGlobalProperties();

        // Only listeners on this machine are examined, and only the port is compared. The host
        // part of serverUrl is ignored, so any local process listening on that port counts as the
        // server being up.
        IPEndPoint[] ipeps = ip_global_pros.GetActiveTcpListeners();// 待ち受け中のTCPポートを取得している

        foreach (IPEndPoint ipep in ipeps)
        {
          if (ipep.Port == port)
          {
            serverUp = true;  // サーバーが存在
            break;
          }
        }
        return serverUp;
      }

      /// <summary>
      /// 文字列をbase64にエンコードする.
      /// </summary>
      /// <param name="plainString">エンコードされる文字列</param>
      /// <returns>エンコードされた文字列</returns>
      public static string ToBase64String(string plainString)
      {
        // Example: "a" becomes "YQ==", and "é" becomes the UTF-8 bytes C3 A9 and then "w6k=". A
        // null plainString makes GetBytes throw ArgumentNullException.
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(plainString);
        string base64Str = Convert.ToBase64String(bytes);
        return base64Str;
      }

      /// <summary>
      /// webServerから送られてきたメタデータの文字列の情報を、取得する用関数.
      /// </summary>
      /// <param name="dict">メタデータの入ったディクショナリ</param>
      /// <param name="value">取得対象の要素の名前</param>
      /// <param name="val">取得した結果の文字列</param>
      /// <returns>取得できたならtrueを、取得できなかったりした場合はfalseを返す</returns>
      public static bool GetStringValue(Dictionary<string, object> dict, string value, out string val)
      {
        bool ret = false;
        val = "";
        object valueObject = null;
        // TryGetValue leaves valueObject null when the key is absent. Missing keys and keys mapped
        // to JSON null therefore both return false, with val as the empty string. A null key
        // throws ArgumentNullException.
        dict.TryGetValue(value, out valueObject);
        if (valueObject != null)
        {
          // A value of another type, such as a JSON number, makes this cast throw
          // InvalidCastException rather than return false.
          val = (string)valueObject;
          ret = true;
        }
        return ret;
      }

      /// <summary>
      /// webServerから送られてきたメタデータの情報を、取得する用関数.
      /// </summary>
      /// <param name="dict">メタデータの入ったディクショナリ</param>
      /// <param name="value">取得対象の要素の名前</param>
      /// <param name="val">取得した結果のDictionary</param>
      /// <returns>取得できたならtrueを、取得できなかったりした場合はfalseを返す</returns>
      public static bool GetDictValuesObject(Dictionary<string, object> dict, string value, out Dictionary<string, object> val)
      {
        bool ret = false;
        val = null;
        object valueObject = null;
        dict.TryGetValue(value, out valueObject);
        if (valueObject != null)
        {
          // The cast succeeds only when the stored value is a JSON object. Any other non-null
          // value throws InvalidCastException instead of returning false.
          val = (Dictionary<string, object>)valueObject;
          ret = true;
        }
        return ret;
      }

      /// <summary>
      /// webServerから送られてきたメタデータの配列の情報を、取得する用関数.
      /// </summary>
      /// <param name="dict">メタデータの入ったディクショナリ</param>
      /// <param name="value">取得対象の要素の名前</param>
      /// <param name="val">取得した結果のArrayList</param>
      /// <returns>取得できたならtrueを、取得できなかったりした場合はfalseを返す</returns>
      public static bool GetArrayObject(Dictionary<string, object> dict, string value, out ArrayList val)
      {
        bool ret = false;
        val = null;
        object valueObject = null;
        dict.TryGetValue(value, out valueObject);
        if (valueObject != null)
        {
          // The cast succeeds only when the stored value is an ArrayList. A missing or null entry
          // leaves val null with a false result.
          val = (ArrayList)valueObject;
          ret = true;
        }
        return ret;
      }
    }
  }
}
