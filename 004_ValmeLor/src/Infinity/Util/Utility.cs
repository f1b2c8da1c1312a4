/*
 * Provides small helpers for reading typed values out of dictionaries produced by
 * JavaScriptSerializer, plus a conversion that re-encodes a string as UTF-8. Each lookup helper
 * returns false when the key is missing or its value is null. If the value has a different type,
 * the cast throws InvalidCastException.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Web.Script.Serialization;

namespace Infinity.Util
{
    static class Utility
    {
        /// <summary>
        /// Encodes the string to UTF-8 and turns each byte into a character with the same code, on
        /// little-endian machines. For example, "é" (U+00E9) becomes the two characters U+00C3 and
        /// U+00A9.
        /// </summary>
        public static string Utf16ToUtf8(string utf16String)
        {
            string result = string.Empty;
            byte[] utf16Bytes = Encoding.Unicode.GetBytes(utf16String);
            byte[] utf8Bytes = Encoding.Convert(Encoding.Unicode, Encoding.UTF8, utf16Bytes);
            for (int i = 0; i < utf8Bytes.Length; i++)
            {
                byte[] sourceBytes = new byte[] { utf8Bytes[i], 0 };
                result += BitConverter.ToChar(sourceBytes, 0).ToString();
            }
            return result;
        }

        public static bool GetStringValue(Dictionary<string, object> dict, string value, out string val)
        {
            bool result = false;
            // The output is an empty string, not null, on a miss, so callers get "" for absent
            // keys.
            val = "";
            object objV = null;
            dict.TryGetValue(value, out objV);
            if (objV != null)
            {
                val = (string)objV;
                result = true;
            }
            return result;
        }

        public static bool GetDictValuesObject(Dictionary<string, object> dict, string value, out Dictionary<string, object> val)
        {
            bool result = false;
            val = null;
            object objV = null;
            dict.TryGetValue(value, out objV);
            if (objV != null)
            {
                // Nested JSON objects from JavaScriptSerializer deserialize as Dictionary<string,
                // object>, which is why this cast is used.
                val = (Dictionary<string, object>)objV;
                result = true;
            }
            return result;
        }

        public static bool GetArrayObject(Dictionary<string, object> dict, string value, out ArrayList val)
        {
            bool result = false;
            val = null;
            object objV = null;
            dict.TryGetValue(value, out objV);
            if (objV != null)
            {
                // JSON arrays from JavaScriptSerializer come back as ArrayList, which is why this
                // cast is used.
                val = (ArrayList)objV;
                result = true;
            }
            return result;
        }
    }
}
