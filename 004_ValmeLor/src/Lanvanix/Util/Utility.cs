/*
 * Helpers shared by the sync clients: a local port check, UTF-8 Base64 encoding for paths placed
 * in URLs, and typed lookups into dictionaries produced by JavaScriptSerializer. Each lookup
 * returns true only when the key exists with a non-null value, and then casts that value to the
 * requested type.
 */
using System;
using System.Net.NetworkInformation;
using System.Collections;
using System.Net;
using System.Diagnostics;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using Serilog;


namespace Lanvanix.Util {
    static class Utility {
        public static bool CheckServerAvailable(string serverUrl) {
            bool available = false;

            string[] arr = serverUrl.Split(':');
            Debug.Assert(arr.Length == 3, "Invalid serverUrl");
            int port = Convert.ToInt32(arr[2]);

            IPGlobalProperties ipProperties = IPGlobalProperties.GetIPGlobalProperties();
            IPEndPoint[] ipEndPoints = ipProperties.GetActiveTcpListeners();
            foreach (IPEndPoint ip in ipEndPoints) {
                if (ip.Port == port) {
                    available = true;
                    break;
                }
            }

            return available;
        }

        /// <summary>
        /// Encodes the UTF-8 bytes of the string. For example, "C:\a" becomes "QzpcYQ==", the form
        /// the sync clients append to URLs.
        /// </summary>
        public static string ToBase64String(string plainString)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(plainString);

            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// A missing key and a key mapped to null both return false, with val set to "". A
        /// non-string value throws InvalidCastException.
        /// </summary>
        public static bool GetStringValue(Dictionary<string, object> dict, string value, out string val)
        {
            bool result = false;

            val = "";
            object obj = null;

            dict.TryGetValue(value, out obj);
            if(obj != null){
                val = (string)obj;
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Follows the same pattern for nested JSON objects, except that val stays null on a miss
        /// and a value that is not a dictionary throws on the cast.
        /// </summary>
        public static bool GetDictValuesObject(Dictionary<string, object> dict, string value, out Dictionary<string, object> val)
        {
            bool result = false;

            val = null;
            object obj = null;

            dict.TryGetValue(value, out obj);
            if(obj != null){
                val = (Dictionary<string,object>)obj;
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Follows the same pattern for arrays: val stays null on a miss, and a value that is not
        /// an ArrayList throws InvalidCastException.
        /// </summary>
        public static bool GetArrayObject(Dictionary<string, object> dict, string value, out ArrayList val)
        {
            bool result = false;

            val = null;
            object obj = null;

            dict.TryGetValue(value, out obj);
            if (obj != null) {
                val = (ArrayList)obj;
                result = true;
            }

            return result;
        }
    }
}
