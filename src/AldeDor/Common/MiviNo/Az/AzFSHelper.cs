/*
 * Reads and writes UTF-8 text, raw bytes and JSON-serialized objects in one Azure file share, and
 * reads a file's properties. Every call decrypts a connection string taken from EnvManager with an
 * AES key, builds a fresh ShareClient, and splits the slash-separated path into directory segments
 * and a final file name. Results come back as a tuple of success flag, HTTP-style status and
 * payload: 400 for an empty or slash-only path, the service status for a RequestFailedException,
 * and 500 for other exceptions. The object methods layer Newtonsoft.Json over the text upload and
 * download.
 */
using Azure;
using Azure.Storage.Files.Shares;
using Azure.Storage.Files.Shares.Models;
using Google;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System.Text;

namespace Common.MiviNo.Az
{
    public class AzFSHelper
    {
        /// <summary>
        /// Read through EnvManager on every access with no caching, passing a default as the second
        /// argument; the value is only usable after DecryptAES256 with _AesKey.
        /// </summary>
        public static string _MetaData => EnvManager.Instance.Get("AzFSMetaData", "<ENCRYPTED_CONNECTION_STRING>");
        private static string _AesKey => EnvManager.Instance.Get("AzFSAesKey", "<AES_KEY>");
        /// <summary>
        /// Share addressed by every method; the download and upload methods create it when absent,
        /// GetObjectInfo does not.
        /// </summary>
        private const string _ShareName = "lorlaria-fs00";


        /// <summary>
        /// Az File Storage からファイルを取得し文字列として返す
        /// </summary>
        /// <returns>取得成否、HTTPコード、文字列</returns>
        public static async Task<(bool status, int code, string content)> DownloadTextFileFromFileShare(string path)
        {
            try
            {
                // Decryption runs before the path checks, so a decryption exception ends in the
                // generic 500 result even when the path is empty.
                string? connectionString = _MetaData.DecryptAES256(_AesKey);

                if (string.IsNullOrEmpty(path))
                {
                    return (false, 400, "path is null or empty");
                }

                // Empty segments are dropped, so "/a//b/c.txt" gives ["a","b","c.txt"]; a path
                // made only of slashes gives no parts and the 400 result below.
                var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 1)
                {
                    return (false, 400, "invalid path format");
                }

                var fileName = parts[parts.Length - 1];

                var shareClient = new ShareClient(connectionString, _ShareName);
                // Creating a missing share here means a download from an absent share gets as far
                // as the file lookup and fails there instead.
                await shareClient.CreateIfNotExistsAsync().ConfigureAwait(false);

                ShareDirectoryClient directoryClient = shareClient.GetRootDirectoryClient();
                // Walks every segment but the last as a nested subdirectory: for ["a","b","c.txt"]
                // it moves root, a, b; these clients are only references, and nothing is created
                // or checked here.
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    directoryClient = directoryClient.GetSubdirectoryClient(parts[i]);
                }

                var fileClient = directoryClient.GetFileClient(fileName);
                // A missing directory or file throws RequestFailedException, which the catch turns
                // into the service status, such as 404.
                var response = await fileClient.DownloadAsync().ConfigureAwait(false);
                var fileStream = response.Value.Content;
                // The whole file is buffered in memory before decoding, so file size bounds memory
                // use.
                using var memoryStream = new MemoryStream();
                await fileStream.CopyToAsync(memoryStream).ConfigureAwait(false);
                byte[] bytes = memoryStream.ToArray();
                // Bytes are always decoded as UTF-8, whatever encoding the file was written in.
                var text = Encoding.UTF8.GetString(bytes);

                return (true, 200, text);
            }
            catch (RequestFailedException ex)
            {
                SdLog.Err($"[AzFSHelper] DownloadTextFileFromFileShare exception\r\n", ex, ConsoleColor.Red);
                return (false, ex.Status, ex.Message);
            }
            catch (Exception ex)
            {
                SdLog.Err($"[AzFSHelper] DownloadTextFileFromFileShare unexpected exception\r\n", ex, ConsoleColor.Red);
                return (false, 500, null);
            }
        }

        /// <summary>
        /// Az File Storage からファイルを取得しバイト配列として返す
        /// </summary>
        /// <returns>取得成否、HTTPコード、バイト配列</returns>
        public static async Task<(bool, int, byte[])> DownloadBinaryFileFromFileShare(string path)
        {
            // Same path handling and share creation as the text download, but returns the raw
            // bytes; every failure returns a null array, so callers must go by the flag and code.
            try
            {
                string? connectionString = _MetaData.DecryptAES256(_AesKey);

                if (string.IsNullOrEmpty(path))
                {
                    return (false, 400, null);
                }

                var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 1)
                {
                    return (false, 400, null);
                }

                var fileName = parts[parts.Length - 1];

                var shareClient = new ShareClient(connectionString, _ShareName);
                await shareClient.CreateIfNotExistsAsync().ConfigureAwait(false);

                ShareDirectoryClient directoryClient = shareClient.GetRootDirectoryClient();
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    directoryClient = directoryClient.GetSubdirectoryClient(parts[i]);
                }

                var fileClient = directoryClient.GetFileClient(fileName);
                var response = await fileClient.DownloadAsync().ConfigureAwait(false);
                var fileStream = response.Value.Content;
                using var memoryStream = new MemoryStream();
                await fileStream.CopyToAsync(memoryStream).ConfigureAwait(false);
                byte[] bytes = memoryStream.ToArray();

                return (true, 200, bytes);
            }
            catch (RequestFailedException ex)
            {
                SdLog.Err($"[AzFSHelper] DownloadTextFileFromFileShare exception\r\n", ex, ConsoleColor.Red);
                return (false, ex.Status, null);
            }
            catch (Exception ex)
            {
                SdLog.Err($"[AzFSHelper] DownloadTextFileFromFileShare unexpected exception\r\n", ex, ConsoleColor.Red);
                return (false, 500, null);
            }
        }

        /// <summary>
        /// Writes content as UTF-8 to the file at path and, on success, returns only the final file
        /// name, not the full path.
        /// </summary>
        public static async Task<(bool, int, string)> UploadTextFileToFileShare(string path, string content)
        {
            try
            {
                string? connectionString = _MetaData.DecryptAES256(_AesKey);

                if (string.IsNullOrEmpty(path))
                {
                    return (false, 400, "path is null or empty");
                }

                var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 1)
                {
                    return (false, 400, "invalid path format");
                }

                var fileName = parts[parts.Length - 1];

                var shareClient = new ShareClient(connectionString, _ShareName);
                await shareClient.CreateIfNotExistsAsync().ConfigureAwait(false);

                ShareDirectoryClient directoryClient = shareClient.GetRootDirectoryClient();
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    directoryClient = directoryClient.GetSubdirectoryClient(parts[i]);
                    // Unlike the downloads, each directory is created as it is reached, parent
                    // before child, so the loop order matters.
                    await directoryClient.CreateIfNotExistsAsync().ConfigureAwait(false);
                }

                var fileClient = directoryClient.GetFileClient(fileName);

                byte[] bytes = Encoding.UTF8.GetBytes(content);
                // The file is first created at exactly the encoded byte length, then UploadAsync
                // writes the content; that length is the UTF-8 byte count, so "あ" counts as 3
                // bytes, not 1 character.
                await fileClient.CreateAsync(bytes.Length).ConfigureAwait(false);

                using var stream = new MemoryStream(bytes);
                await fileClient.UploadAsync(stream).ConfigureAwait(false);

                return (true, 200, fileName);
            }
            catch (RequestFailedException ex)
            {
                SdLog.Err($"[AzFSHelper] UploadFileToFileShare exception\r\n", ex, ConsoleColor.Red);
                return (false, ex.Status, ex.Message);
            }
            catch (Exception ex)
            {
                SdLog.Err($"[AzFSHelper] UploadFileToFileShare unexpected exception\r\n", ex, ConsoleColor.Red);
                return (false, 500, ex.Message);
            }
        }

        public static async Task<(bool, int, string)> UploadObject(string objectName, object? o)
        {
            try
            {
                // Stores indented Newtonsoft.Json text via UploadTextFileToFileShare, so
                // objectName follows the same path rules; a null object is written as the JSON
                // literal null, and serialization exceptions return 500 without logging.
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(o, Formatting.Indented);
                return await UploadTextFileToFileShare(objectName, json).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                return (false, 500, ex.Message);
            }
        }

        /// <summary>
        /// Deserializes into the type of template, which is used only for its type so anonymous
        /// types can be read back; the template's values are not copied into the result.
        /// </summary>
        public static async Task<(bool, int, T?)> DownloadAnonymousObject<T>(string objectName, T template)
        {
            try
            {
                // ファイルをダウンロード
                var (b, c, s) = await DownloadTextFileFromFileShare(objectName).ConfigureAwait(false);
                // A failed download keeps its status, e.g. 404 for a missing file; an empty file
                // passes the download with 200 and is rejected here with that 200 code and a
                // default result.
                if (b == false || string.IsNullOrEmpty(s))
                {
                    return (false, c, default);
                }

                // テンプレートに基づきデシリアライズ
                var t = JsonConvert.DeserializeAnonymousType(s, template);
                return (true, 200, t);
            }
            catch (GoogleApiException ex)
            {
                return (false, ex.Error.Code, default);
            }
            catch (Exception ex)
            {
                SdLog.Err($"[AzFSHelper] DownloadAnonymousObject exception\r\n", ex, ConsoleColor.Red);
                return (false, 500, default);
            }
        }

        /// <summary>
        /// Same flow as DownloadAnonymousObject but with the target type given as T; JSON that does
        /// not fit T throws and becomes a logged 500.
        /// </summary>
        public static async Task<(bool status, int code, T? result)> DownloadObject<T>(string objectName)
        {
            try
            {
                var (b, c, s) = await DownloadTextFileFromFileShare(objectName).ConfigureAwait(false);
                if (b == false || string.IsNullOrEmpty(s))
                {
                    return (false, c, default);
                }

                var t = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(s);
                return (true, 200, t);
            }
            catch (GoogleApiException ex)
            {
                return (false, ex.Error.Code, default);
            }
            catch (Exception ex)
            {
                SdLog.Err($"[AzFSHelper] DownloadObject exception\r\n", ex, ConsoleColor.Red);
                return (false, 500, default);
            }
        }

        /// <summary>
        /// Az File Storageのオブジェクト情報を取得する
        /// </summary>
        /// <returns>取得成否、HTTPコード、オブジェクトのプロパティ</returns>
        public static async Task<(bool, int, string)> GetObjectInfo(string objectName)
        {
            try
            {
                string? connectionString = _MetaData.DecryptAES256(_AesKey);

                if (string.IsNullOrEmpty(objectName))
                {
                    return (false, 400, "path is null or empty");
                }

                var parts = objectName.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 1)
                {
                    return (false, 400, "invalid path format");
                }

                var fileName = parts[parts.Length - 1];
                // Unlike the other methods, the directory is addressed by its joined path:
                // "a/b/c.txt" gives "a/b" and "c.txt", and a bare "c.txt" gives an empty directory
                // path.
                var directoryPath = string.Join('/', parts.Take(parts.Length - 1));

                // No share or directory is created here, so asking for info leaves the share
                // unchanged.
                var shareClient = new ShareClient(connectionString, _ShareName);
                var directoryClient = shareClient.GetDirectoryClient(directoryPath);
                var fileClient = directoryClient.GetFileClient(fileName);

                // Checking existence first turns a missing file into a 404 result instead of an
                // exception from GetPropertiesAsync.
                var exists = await fileClient.ExistsAsync().ConfigureAwait(false);
                if (!exists.Value)
                {
                    return (false, 404, "object not found");
                }

                var properties = await fileClient.GetPropertiesAsync().ConfigureAwait(false);

                // The payload is the file properties serialized by the ToJson extension.
                return (true, 200, properties.Value.ToJson(false));
            }
            catch (RequestFailedException ex)
            {
                SdLog.Err($"[AzFSHelper] GetObjectInfo exception\r\n", ex, ConsoleColor.Red);
                return (false, ex.Status, ex.Message);
            }
            catch (Exception ex)
            {
                SdLog.Err($"[AzFSHelper] GetObjectInfo unexpected exception\r\n", ex, ConsoleColor.Red);
                return (false, 500, ex.Message);
            }
        }
    }
}
