/*
 * Extension helpers for JSON conversion with Newtonsoft.Json, ExpandoObject lookups, reflection
 * property reads, hashing and passphrase-based AES encryption. The conversion and lookup helpers
 * mostly catch exceptions, log them through SdLog.Err and return default rather than throwing. The
 * encryption pair lets its failures propagate. EncryptAES256 and DecryptAES256 both rely on
 * ToSHA256 to derive the same key from the same passphrase.
 */
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;


namespace Common
{
    public static class CsExtensions
    {
        /// <summary>
        /// Deserializes the JSON file at path into the shape of templ. A missing file returns
        /// default silently, while a read or parse error is logged and also returns default.
        /// </summary>
        public static T? FromFileToAnonType<T>(this string path, T templ)
        {
            try
            {
                if (!File.Exists(path)) { return default; }
                return JsonConvert.DeserializeAnonymousType(File.ReadAllText(path), templ);
            }
            catch (Exception ex)
            {
                SdLog.Err("[from file to annonymous] " + path + " converting\r\n" + ex.ToString());
                return default;
            }
        }

        /// <summary>
        /// Drops blank and whitespace-only lines and trims the rest, so "  a \n\n b " becomes
        /// "a\nb".
        /// </summary>
        public static string TrimInlineCode(this string code)
        {
            code.Replace("\r\n", "\n");
            // Any \r left at the end of a piece is removed by the Trim below.
            string[] lines = code.Split("\n");
            string result = string.Join("\n", 
                lines.Where(r => !string.IsNullOrWhiteSpace(r)).Select(r => r.Trim())
            );
            return result;
        }

        /// <summary>
        /// Converts any object by serializing it to JSON and parsing it back. The result therefore
        /// holds only serialized members, and nested objects also become ExpandoObject.
        /// </summary>
        public static ExpandoObject? ToDynamic(this object obj)
        {
            return JsonConvert.DeserializeObject<ExpandoObject>(JsonConvert.SerializeObject(obj));
        }

        public static string AsJson(this ExpandoObject? dyn)
        {
            return JsonConvert.SerializeObject(dyn);
        }


        public static string ToJson(this object obj, bool indented = false, bool autoResolveCircularReference = false)
        {
            // When autoResolveCircularReference is false, a reference loop throws; when true, the
            // looping reference is left out of the output.
            return JsonConvert.SerializeObject(obj, indented ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None,
                new JsonSerializerSettings { ReferenceLoopHandling = autoResolveCircularReference ? ReferenceLoopHandling.Ignore : ReferenceLoopHandling.Error });
        }

        /// <summary>
        /// return :: the value for the key, or default if dobj does not have the key.
        /// </summary>
        /// <param name="dobj"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static T? HasValue<T>(this ExpandoObject? dobj, string key)
        {
            var dic = (IDictionary<string, object?>?)dobj;
            if (dic != null)
            {
                if (dic.ContainsKey(key))
                {
                    // This is a plain cast, so T must match the stored runtime type, and a
                    // mismatch throws uncaught; GetVal converts instead.
                    return (T?)dic[key];
                }
            }
            return default;
        }

        public static bool Has(this ExpandoObject? dobj, string key)
        {
            var dic = (IDictionary<string, object?>?)dobj;
            if (dic != null)
            {
                if (dic.ContainsKey(key))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// String counterpart of FromFileToAnonType; on failure the whole input text is written to
        /// the log.
        /// </summary>
        public static T? ToAnonType<T>(this string js, T templ)
        {
            try
            {
                return JsonConvert.DeserializeAnonymousType(js, templ);
            }
            catch (Exception ex)
            {
                SdLog.Err("[to annonymous] " + js + " converting\r\n" + ex.ToString());
                return default;
            }
        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lower-case hex characters.
        /// </summary>
        public static string ToSHA256(this string str)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(str));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in bytes)
                {
                    sb.Append(b.ToString("x2")); // 16進数に変換
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Same pattern as ToSHA256, but with MD5, giving 32 lower-case hex characters.
        /// </summary>
        public static string ToMD5(this string str)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(str);
                byte[] hash = md5.ComputeHash(bytes);
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                {
                    sb.Append(b.ToString("x2")); // 16進数に変換
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Reads the public property named pn by reflection. A missing property gives default, and
        /// any failure, such as a null obj or a value that cannot be cast to T, is logged and also
        /// gives default.
        /// </summary>
        public static T? Val<T>(this object obj, string pn)
        {
            try
            {
                Type type = obj.GetType();

                // プロパティ名がキーの場合（reflectionで取得）
                if (type.GetProperties().Any(p => p.Name == pn))
                    return (T?)type.GetProperty(pn).GetValue(obj);
            }
            catch (Exception ex)
            {
                SdLog.Err("[val<>] property name: " + pn + "\r\n" + ex.ToString());
                return default(T);
            }

            return default(T?);
        }

        public static string EncryptAES256(this string plainText, string key)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key must not be empty.", nameof(key));

            // 鍵を 32バイトに変換
            var keyHash = key.ToSHA256();
            // The first 32 hex characters of the 64-character hash are used as UTF-8 bytes, which
            // gives the 32-byte key AES-256 needs; DecryptAES256 derives its key the same way.
            string aesKey = keyHash.Substring(0, 32);

            using (var aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(aesKey);
                // A fresh random IV on each call makes equal inputs encrypt differently. It is
                // stored in the clear ahead of the ciphertext so that decryption can recover it.
                aes.GenerateIV();

                using ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);

                using var ms = new MemoryStream();
                ms.Write(aes.IV, 0, aes.IV.Length); // IVを先頭に保存
                // This block must close before ms.ToArray, because disposing the CryptoStream is
                // what writes the final padded block.
                using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                using (var sw = new StreamWriter(cs))
                {
                    sw.Write(plainText);
                }

                return Convert.ToBase64String(ms.ToArray()); // Base64で出力
            }
        }

        /// <summary>
        /// Reverses EncryptAES256: it decodes the Base64, takes the leading IV-sized bytes as the
        /// IV and decrypts the rest with the key derived from the passphrase. Errors from bad
        /// Base64 or decryption are not caught here.
        /// </summary>
        public static string DecryptAES256(this string cipherText, string key)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Key must not be empty.", nameof(key));

            // 鍵を 32バイトに変換
            var keyHash = key.ToSHA256();
            string aesKey = keyHash.Substring(0, 32);

            using (var aes = Aes.Create())
            {
                var fullCipher = Convert.FromBase64String(cipherText);
                var iv = new byte[aes.IV.Length];
                Array.Copy(fullCipher, 0, iv, 0, iv.Length);

                using ICryptoTransform decryptor = aes.CreateDecryptor(Encoding.UTF8.GetBytes(aesKey), iv);

                using var ms = new MemoryStream(fullCipher, iv.Length, fullCipher.Length - iv.Length);
                using var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read);
                using var sr = new StreamReader(cs);

                return sr.ReadToEnd();
            }
        }

        /// <summary>
        /// Unlike HasValue, this converts with Convert.ChangeType, so a stored long 5 can be read
        /// as int 5. A failed conversion is logged and gives default, as do a null dobj and a
        /// missing key.
        /// </summary>
        public static T? GetVal<T>(this ExpandoObject? dobj, string key)
        {
            if (dobj == null) return default;

            var dic = (IDictionary<string, object?>)dobj;
            if (dic != null && dic.ContainsKey(key))
            {
                try
                {
                    return (T?)Convert.ChangeType(dic[key], typeof(T));
                }
                catch (Exception ex)
                {
                    SdLog.Err("[GetVal<>] key: " + key + "\r\n" + ex.ToString());
                    return default;
                }
            }

            return default(T);
        }

    }
}
