/*
 * Reads and writes objects in Google Cloud Storage using a service-account credential loaded from
 * an embedded assembly resource. Every public method first makes sure the shared static credential
 * exists, calling _Authenticate on first use. It then builds a new StorageClient through
 * _CreateClient for that one operation. Uploads send either a local file or an object serialized
 * as indented JSON, and downloads return the content as a deserialized type, as text, as bytes or
 * as bare metadata. Except for the two file-upload methods, failures come back as a (success,
 * status) tuple with the API error code or 500 instead of an exception.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Storage.v1;
using Google.Cloud.Storage.V1;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;

namespace Common.MiviNo.Google
{
    /// <summary>
    /// The class holds no instance state; UploadFile is its only instance member and reads the same
    /// static credential as the static methods.
    /// </summary>
    public class GCSHelper
    {
        /// <summary>
        /// Shared by all callers and kept for the life of the process once set. It stays null when
        /// no credential resource is found, so each later call repeats the resource lookup.
        /// </summary>
        private static GoogleCredential credential = null;
        /// <summary>
        /// Returns true at once when a credential is already cached. Otherwise it loads the first
        /// embedded resource whose name contains ".google.credential", builds a scoped credential
        /// from it and caches it. It returns false only when no such resource exists; errors while
        /// parsing the JSON or building the credential propagate to the caller.
        /// </summary>
        private static bool _Authenticate()
        {
            if (credential != null) return true;

            var resources = Assembly.GetExecutingAssembly().GetManifestResourceNames().Where(r => r.Contains(".google.credential"));
            string json = resources?.FirstOrDefault();
            if (json != null)
            {
                // The full-control scope covers both the uploads and the downloads made through
                // this class.
                var scopes = new[] { StorageService.Scope.DevstorageFullControl };
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(json))
                {
                    // トークンのエンドポイントは設定 (既定は資格情報の token_uri)
                    var data = Newtonsoft.Json.Linq.JObject.Parse(new StreamReader(stream).ReadToEnd());
                    data["token_uri"] = EnvManager.Instance.Get("GoogleTokenEndpoint", (string)data["token_uri"]);
                    // The edited JSON is serialized again and read back from a memory stream so
                    // the service account uses the replaced token_uri. The result is cached in
                    // credential for every later call.
                    credential = GoogleCredential.FromServiceAccountCredential(ServiceAccountCredential.FromServiceAccountData(new MemoryStream(Encoding.UTF8.GetBytes(data.ToString())))).CreateScoped(scopes);
                }
                return true;
            }
            return false;
        }

        /// <summary>ストレージのエンドポイントは設定 (既定は Google)</summary>
        private static StorageClient _CreateClient() =>
            new StorageClientBuilder { Credential = credential, BaseUri = EnvManager.Instance.Get<string?>("GcsEndpoint", null) }.Build();

        public string UploadFile(string bucketName, string localPath, string objectName)
        {
            // Unlike the download methods, a missing credential here throws instead of returning
            // 401. Nothing here catches exceptions from opening the local file or from the upload.
            if (credential == null && !_Authenticate()) throw new Exception("GCS authentication failed.");

            var storageClient = _CreateClient();
            using (var f = File.OpenRead(localPath))
            {
                // As soon as Upload returns, the file has been successfully stored.
                storageClient.UploadObject(bucketName, objectName, null, f);
                // The URL is composed from the bucket and object names as passed in rather than
                // read from the upload response, so it keeps the storage.googleapis.com form even
                // when GcsEndpoint points the client elsewhere.
                return $"https://storage.googleapis.com/{bucketName}/{objectName}";
            }
        }
        /// <summary>
        /// Same steps and same returned URL as UploadFile, callable without an instance.
        /// </summary>
        public static string Upload(string bucketName, string localPath, string objectName)
        {
            if (credential == null && !_Authenticate()) throw new Exception("GCS authentication failed.");

            var storageClient = _CreateClient();
            using (var f = File.OpenRead(localPath))
            {
                // As soon as Upload returns, the file has been successfully stored.
                storageClient.UploadObject(bucketName, objectName, null, f);
                return $"https://storage.googleapis.com/{bucketName}/{objectName}";
            }
        }

        /// <summary>
        /// Serializes ao to indented JSON, encodes it as UTF-8 and stores it under objectName. An
        /// authentication failure is thrown inside the try, so it reaches the generic catch and
        /// comes back as (false, 500), not 401.
        /// </summary>
        public static (bool success, int status) UploadObject(string bucketName, string objectName, object ao)
        {
            try
            {
                if (credential == null && !_Authenticate()) throw new Exception("GCS authentication failed.");

                var storageClient = _CreateClient();
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(ao, Formatting.Indented))))
                {
                    // As soon as Upload returns, the file has been successfully stored.
                    storageClient.UploadObject(bucketName, objectName, null, ms);
                    return (true, 200);
                }
            }
            catch (global::Google.GoogleApiException ex)
            {
                // Prefers the code from the parsed error body and falls back to the HTTP status
                // when there is no error body; for example, a 403 response without an error body
                // gives (false, 403).
                return (false, (ex.Error?.Code ?? (int)ex.HttpStatusCode));
            }
            catch (Exception)
            {
                return (false, 500);
            }
        }
        /// <summary>
        /// The template value is used only for its type, so a caller can pass an anonymous object
        /// to describe the expected JSON shape. As in UploadObject, a failed authentication ends as
        /// status 500.
        /// </summary>
        public static (bool success, int status, T data) DownloadObject<T>(string bucketName, string objectName, T template)
        {
            try
            {
                if (credential == null && !_Authenticate()) throw new Exception("GCS authentication failed.");

                var storageClient = _CreateClient();
                // Metadata is fetched before the content so that a null result can be reported as
                // 404 without starting a download.
                var obj = storageClient.GetObject(bucketName, objectName);
                if (obj == null) return (false, 404, default(T));
                using (var memoryStream = new MemoryStream())
                {
                    storageClient.DownloadObject(bucketName, objectName, memoryStream);
                    // Rewinds to the start, since the download leaves the position at the end and
                    // the reader would otherwise read nothing.
                    memoryStream.Position = 0;
                    using (var sr = new StreamReader(memoryStream, Encoding.UTF8))
                    {
                        var data = JsonConvert.DeserializeAnonymousType(sr.ReadToEnd(), template);
                        return (true, 200, data);
                    }
                }
            }
            catch (global::Google.GoogleApiException ex)
            {
                return (false, (ex.Error?.Code ?? (int)ex.HttpStatusCode), default(T));
            }
            catch (Exception)
            {
                return (false, 500, default(T));
            }
        }
        /// <summary>
        /// Deserializes the downloaded JSON directly into T; unlike the template overload, a failed
        /// authentication returns 401.
        /// </summary>
        public static (bool success, int status, T data) DownloadObject<T>(string bucketName, string objectName)
        {
            try
            {
                if (credential == null && !_Authenticate()) return (false, 401, default(T));

                var storageClient = _CreateClient();
                var obj = storageClient.GetObject(bucketName, objectName);
                if (obj == null) return (false, 404, default(T));
                using (var memoryStream = new MemoryStream())
                {
                    storageClient.DownloadObject(bucketName, objectName, memoryStream);
                    memoryStream.Position = 0;
                    using (var sr = new StreamReader(memoryStream, Encoding.UTF8))
                    {
                        // JSON that does not fit T throws here and is reported as status 500 by
                        // the generic catch.
                        var data = JsonConvert.DeserializeObject<T>(sr.ReadToEnd());
                        return (true, 200, data);
                    }
                }
            }
            catch (global::Google.GoogleApiException ex)
            {
                return (false, (ex.Error?.Code ?? (int)ex.HttpStatusCode), default(T));
            }
            catch (Exception)
            {
                return (false, 500, default(T));
            }
        }
        /// <summary>
        /// Returns the object's bytes decoded as UTF-8 text, under the same 401, 404 and error-code
        /// rules as the typed download.
        /// </summary>
        public static (bool success, int status, string data) DownloadAsString(string bucketName, string objectName)
        {
            try
            {
                if (credential == null && !_Authenticate()) return (false, 401, null);

                var storageClient = _CreateClient();
                var obj = storageClient.GetObject(bucketName, objectName);
                if (obj == null) return (false, 404, null);
                using (var memoryStream = new MemoryStream())
                {
                    storageClient.DownloadObject(bucketName, objectName, memoryStream);
                    memoryStream.Position = 0;
                    using (var sr = new StreamReader(memoryStream, Encoding.UTF8))
                    {
                        var data = sr.ReadToEnd();
                        return (true, 200, data);
                    }
                }
            }
            catch (global::Google.GoogleApiException ex)
            {
                return (false, (ex.Error?.Code ?? (int)ex.HttpStatusCode), null);
            }
            catch (Exception)
            {
                return (false, 500, null);
            }
        }
        /// <summary>
        /// Returns the raw object content with no decoding or deserialization.
        /// </summary>
        public static (bool success, int status, byte[] data) DownloadAsBinary(string bucketName, string objectName)
        {
            try
            {
                if (credential == null && !_Authenticate()) return (false, 401, null);

                var storageClient = _CreateClient();
                var obj = storageClient.GetObject(bucketName, objectName);
                if (obj == null) return (false, 404, null);
                using (var memoryStream = new MemoryStream())
                {
                    storageClient.DownloadObject(bucketName, objectName, memoryStream);
                    memoryStream.Position = 0;
                    var data = memoryStream.ToArray();
                    return (true, 200, data);
                }
            }
            catch (global::Google.GoogleApiException ex)
            {
                return (false, (ex.Error?.Code ?? (int)ex.HttpStatusCode), null);
            }
            catch (Exception)
            {
                return (false, 500, null);
            }
        }

        /// <summary>
        /// Returns only the object's metadata without downloading any content, using the same
        /// status rules as DownloadAsString.
        /// </summary>
        public static (bool success, int status, global::Google.Apis.Storage.v1.Data.Object obj) FetchObject(string bucketName, string objectName)
        {
            try
            {
                if (credential == null && !_Authenticate()) return (false, 401, null);

                var storageClient = _CreateClient();
                var obj = storageClient.GetObject(bucketName, objectName);
                if (obj == null) return (false, 404, null);

                return (true, 200, obj);
            }
            catch (global::Google.GoogleApiException ex)
            {
                return (false, (ex.Error?.Code ?? (int)ex.HttpStatusCode), null);
            }
            catch (Exception)
            {
                return (false, 500, null);
            }
        }
    }
}
