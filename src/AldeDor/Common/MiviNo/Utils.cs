/*
 * Static utilities for checking ExpandoObject payloads parsed from JSON, parsing nullable ints,
 * and compact Base62 encodings. GUIDs and trace ids become 22-character Base62 strings: their 16
 * bytes are treated as one big-endian integer and divided by 62 repeatedly, and FromBase62
 * reverses the ToBase62(Guid) form. Dates become 3-character codes counting whole hours from a
 * fixed start. Every encoding uses the Alphabet digit order, so changing it would break all stored
 * codes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Net.Http;
using System.Numerics;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using static Common.SdLog;
using JsonSerializer = System.Text.Json.JsonSerializer;

#nullable disable



namespace Common
{
    public static class UTL
    {
        /// <summary>
        /// Digit table in which the index is the digit value: 0-9 are 0 to 9, A-Z are 10 to 35 and
        /// a-z are 36 to 61.
        /// </summary>
        const string Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        /// <summary>
        /// Serializes obj to JSON and passes it as a one-item list to
        /// BigQueryHelper.InsertAdminLog.
        /// </summary>
        public static void LogAdmin(object obj)
        {
            List<string> lst = new List<string>();
            lst.Add(obj.ToJson());
            App.Infrastructure.BigQueryHelper.InsertAdminLog(lst);
        }

        /// <summary>
        /// True only when body is non-null and contains every listed key. An empty or null key list
        /// also yields false, and the first missing key is logged at debug level.
        /// </summary>
        public static bool ValidateExpando(ExpandoObject? body, params string[] keys)
        {
            if (body == null) { return false; }
            if (keys == null || keys.Length == 0) { return false; }
            var dictionary = (IDictionary<string, object>)body;
            foreach (var key in keys)
            {
                if (!dictionary.ContainsKey(key))
                {
                    SdLog.Debug($"[ValidateExpando] Missing key: {key}");
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Treats keepaTime as minutes after the fixed UTC epoch in the code, so 90 gives that
        /// epoch plus one hour and thirty minutes.
        /// </summary>
        public static DateTime FromKeepaTime(int keepaTime)
        {
            return new DateTime(2011, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMinutes(keepaTime);
        }




        public static int? ParseNullableInt(string str)
        {
            int val;
            if (int.TryParse(str, out val))
            {
                return val;
            }
            return null;
        }


        /// <summary>
        /// try to convert from json to ExpandoObject.
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static ExpandoObject? ToExpando(string? json)
        {
            // Null or empty input returns null without logging; only parse errors are logged.
            if (string.IsNullOrEmpty(json)) return null;
            try
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<ExpandoObject>(json!);
            }
            catch (Exception ex)
            {
                SdLog.Err($"[TryParseToExpando] json parse error {ex.ToString()}");
                return null;
            }
        }

        /// <summary>
        /// try to convert from json to ExpandoObject.
        /// </summary>
        /// <param name="json"></param>
        /// <param name="requiredKeys"></param>
        /// <returns></returns>
        public static ExpandoObject? ToExpandoAndValidate(string? json, params string[] requiredKeys)
        {
            // Returns null on bad JSON or on any missing required key. With no required keys the
            // result is always null, because ValidateExpando rejects an empty key list.
            var expando = ToExpando(json);
            if (expando == null) { return null; }
            if (!ValidateExpando(expando!, requiredKeys)) { return null; }
            return expando;
        }

        /// <summary>
        /// Returns the value for propName, or null when expando is null or lacks the key, so a
        /// stored null cannot be told apart from a missing key.
        /// </summary>
        public static object? GetExpandoProp(ExpandoObject? expando, string propName)
        {
            var dict = (IDictionary<string, object>?)expando;
            if (dict == null)
            {
                return null;
            }
            if (dict.ContainsKey(propName))
            {
                return dict[propName];
            }

            return null;
        }


        /// <summary>
        /// generate base62guid
        /// </summary>
        /// <returns></returns>
        public static string NewB62Guid()
        {
            return ToBase62(Guid.NewGuid());
        }
        /// <summary>
        /// Reads the first 32 hex characters of hex as 16 bytes in string order; a shorter string
        /// or a non-hex pair throws. A null or empty hex gets a new random GUID instead. The byte
        /// order differs from ToBase62(Guid), so the same hex gives different codes through the two
        /// paths.
        /// </summary>
        public static string GetBase62TraceId(string hex)
        {
            byte[] bytes;
            if (!string.IsNullOrEmpty(hex))
            {
                bytes = new byte[16];
                for (int i = 0; i < 16; i++)
                    bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            else
            {
                bytes = Guid.NewGuid().ToByteArray();
            }
            return ToBase62(bytes);
        }

        /// <summary>
        /// BigInteger reads bytes as little-endian two's complement, so the bytes are reversed to
        /// make the first one most significant, and a zero is appended to keep the value positive.
        /// Sixteen bytes need at most 22 digits, since 62^22 exceeds 2^128, so the left zero
        /// padding makes every 16-byte code the same length.
        /// </summary>
        static string ToBase62(byte[] bytes)
        {
            // big-endian 明示
            BigInteger bi = new BigInteger(bytes.Reverse().Append((byte)0).ToArray());

            var sb = new StringBuilder();
            while (bi > 0)
            {
                bi = BigInteger.DivRem(bi, 62, out BigInteger rem);
                sb.Insert(0, Alphabet[(int)rem]);
            }
            while (sb.Length < 22) sb.Insert(0, '0');
            return sb.ToString();
        }

        /// <summary>
        /// try to convert a normal guid string to base62guid string.
        /// (the length of base62Guid is 22)
        /// </summary>
        /// <param name="guidString"></param>
        /// <param name="b62guid"></param>
        /// <returns></returns>
        public static bool TryConvertBase62Guid(string guidString, out string b62guid)
        {
            if (!Guid.TryParse(guidString, out var guid))
            {
                b62guid = string.Empty;
                return false;
            }

            b62guid = ToBase62(guid);
            return true;
        }

        public static string ToBase62(Guid guid)
        {
            // Guid.ToByteArray stores the first three fields little-endian, so this byte order is
            // not the order of the hex text; FromBase62 relies on the same layout.
            byte[] bytes = guid.ToByteArray();

            // big-endian として解釈させる
            BigInteger bi = new BigInteger(bytes.Reverse().Append((byte)0).ToArray());

            var sb = new StringBuilder();
            while (bi > 0)
            {
                bi = BigInteger.DivRem(bi, 62, out BigInteger rem);
                sb.Insert(0, Alphabet[(int)rem]);
            }

            while (sb.Length < 22) sb.Insert(0, '0');
            return sb.ToString();
        }


        /// <summary>
        /// Inverse of ToBase62(Guid). Digits accumulate into a BigInteger, which is turned back
        /// into big-endian bytes with leading zero bytes, including the sign byte, dropped. The
        /// bytes are then left-padded to 16, or cut to the last 16 if longer. new Guid(byte[]) uses
        /// the same layout as Guid.ToByteArray, so the round trip is exact.
        /// </summary>
        public static Guid FromBase62(string base62)
        {
            BigInteger value = BigInteger.Zero;
            foreach (char c in base62)
            {
                int index = Alphabet.IndexOf(c);
                if (index < 0) throw new ArgumentException($"Invalid Base62 character: {c}");
                value = (value * 62) + index;
            }

            // ✅ big-endian で取り出す
            byte[] bytes = value.ToByteArray().Reverse().SkipWhile(b => b == 0).ToArray();

            // ✅ 長さを補って 16 バイトに整える
            if (bytes.Length < 16)
            {
                byte[] padded = new byte[16];
                Buffer.BlockCopy(bytes, 0, padded, 16 - bytes.Length, bytes.Length);
                bytes = padded;
            }
            else if (bytes.Length > 16)
            {
                byte[] trimmed = new byte[16];
                Buffer.BlockCopy(bytes, bytes.Length - 16, trimmed, 0, 16);
                bytes = trimmed;
            }

            return new Guid(bytes);
        }

        public static string FromGuidStringToBase62(string guid)
        {
            if (Guid.TryParse(guid, out var gID))
            {
                return ToBase62(gID);
            }
            return string.Empty;
        }


        /// <summary>
        /// Counts whole hours from the fixed start, dropping any fractional hour, and writes them
        /// as three Base62 digits. Dates before the start, or 62^3 hours or more after it, return
        /// empty. For 100 hours, 100 = 1*62 + 38 gives the digits 0, 1 and 38, which is "01c".
        /// </summary>
        public static string GetDateCode(DateTime date)
        {
            var startdt = DateTime.Parse("2025/01/01 00:00:00");
            if (date < startdt) { return string.Empty; }  // 2025年以前の日付はサポート外

            BigInteger diffHours = (BigInteger)(date - startdt).TotalHours;
            if (diffHours >= 238328) { return string.Empty; }  // 上限 (62^3 時間) を超える日付はサポート外

            var sb = new StringBuilder();
            while (diffHours > 0)
            {
                diffHours = BigInteger.DivRem(diffHours, 62, out BigInteger rem);
                sb.Insert(0, Alphabet[(int)rem]);
            }
            while (sb.Length < 3) sb.Insert(0, '0');
            return sb.ToString();
        }

        /// <summary>
        /// Inverse of GetDateCode, returning the start of the encoded hour; any character outside
        /// Alphabet throws ArgumentException.
        /// </summary>
        public static DateTime FromDateCode(string date)
        {
            BigInteger value = BigInteger.Zero;
            foreach (char c in date)
            {
                int index = Alphabet.IndexOf(c);
                if (index < 0) throw new ArgumentException($"Invalid Base62 character: {c}");
                value = (value * 62) + index;
            }
            var startdt = DateTime.Parse("2025/01/01 00:00:00");
            return startdt.AddHours((int)value);
        }
    }
}
