/*
 * Static helpers for scripts (the script engine imports this namespace): console printing and log
 * toggling forwarded to a main form, a recursive directory copy, credential storage, blocking
 * wrappers around the async Azure file-share and Google Cloud Storage helpers, and a fingerprint
 * of a folder's binaries. Init must run first; until then the form-backed methods do nothing or
 * return null. The storage wrappers wait synchronously on their tasks, so the calling thread is
 * held for the whole transfer.
 */
using Common;
using Common.MiviNo.Az;
using Google.Apis.Storage.v1.Data;
using AldeDor;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace App.Infrastructure
{
    public static class CsHelper
    {
        /// <summary>
        /// 提取方法：讓 CsScript 享用
        /// </summary>
        private static CMForm? _MainForm = null;

        /// <summary>
        /// Stores the form in the shared static field; a later call replaces it, so every helper
        /// then talks to the newest form.
        /// </summary>
        public static void Init(CMForm mainForm) => _MainForm = mainForm;
        /// <summary>
        /// Forwarded to the form's Print; dropped without error before Init.
        /// </summary>
        public static void Print(string msg, ConsoleColor color = ConsoleColor.Black)
        {
            if (_MainForm == null) return;
            _MainForm.Print(msg, color);
        }
        public static void ShowLog(bool isShow)
        {
            if (_MainForm == null) return;
            _MainForm.ShowLog(isShow);
        }
        /// <summary>
        /// Each call wraps the form's current JsInvoker in a new DynamicDOM.
        /// </summary>
        public static DynamicDOM? GetDynamicDOM()
        {
            if (_MainForm == null) return null;
            return new DynamicDOM(_MainForm.JsInvoker);
        }
        public static string UploadToGCS(string bucket, string objectName, string filePath)
        {
            // The callee takes the file path second and the object name third, the reverse of this
            // method's parameters, so keep them swapped when editing.
            return Common.MiviNo.Google.GCSHelper.Upload(bucket, filePath, objectName);
        }


        /// <summary>
        /// Copies depth-first: files of the current level first, then each subdirectory through a
        /// recursive call with the same overwrite flag. With overwrite false, File.Copy throws on
        /// the first existing destination file and the copy stops partway.
        /// </summary>
        public static void CopyDirectory(string sourceDir, string destinationDir, bool overwrite = true)
        {
            // Ensure the source directory exists
            if (!Directory.Exists(sourceDir))
            {
                throw new DirectoryNotFoundException($"Source directory not found: {sourceDir}");
            }

            // Create the destination directory if it does not exist
            Directory.CreateDirectory(destinationDir);

            // Copy all files from the source directory to the destination directory
            foreach (string file in Directory.GetFiles(sourceDir))
            {
                string fileName = Path.GetFileName(file);
                string destinationFile = Path.Combine(destinationDir, fileName);
                File.Copy(file, destinationFile, overwrite);
            }

            // Recursively copy all subdirectories
            foreach (string subDir in Directory.GetDirectories(sourceDir))
            {
                string subDirName = Path.GetFileName(subDir);
                string destinationSubDir = Path.Combine(destinationDir, subDirName);
                CopyDirectory(subDir, destinationSubDir, overwrite);
            }
        }

        public static void SetCredentialManager(string app, string kind, string value)
        {
            CredentialManager._SetToCredential(app, kind, value);
        }

        public static string GetFromCredentialManager(string app, string kind)
        {
            return CredentialManager._GetFromCredential(app, kind);
        }

        public static (bool, string) DownloadFromAzFS(string path)
        {
            var task = AzFSHelper.DownloadTextFileFromFileShare(path);
            // Blocks until the download finishes; the status code is dropped and only the success
            // flag and error text are returned.
            var (success, code, error) = task.GetAwaiter().GetResult();
            return (success, error);
        }

        public static bool UploadToAzFS(string path, string value)
        {
            var task = AzFSHelper.UploadTextFileToFileShare(path, value);
            var (success, code, error) = task.GetAwaiter().GetResult();
            return success;
        }

        public static (bool, int, string) GetAzFSObjectInfo(string path)
        {
            // Blocks on the helper and passes its tuple through unchanged.
            return AzFSHelper.GetObjectInfo(path).GetAwaiter().GetResult();
        }
        /// <summary>
        /// Fingerprints a folder from the names and sizes of the .dll and .exe files directly in
        /// it; subfolders are not searched. For a.dll of 100 bytes and b.exe of 200 bytes the
        /// joined text is "a.dll,100|b.exe,200", then hashed by ToMD5. A content change that keeps
        /// the size keeps the same fingerprint.
        /// </summary>
        public static string GetDirectoryFingerprint(string path)
        {
            string[] dlls = Directory.GetFiles(path, "*.dll");
            string[] exes = Directory.GetFiles(path, "*.exe");

            // Both kinds must be present; a folder with only dlls yields an empty string just like
            // an empty folder.
            if(dlls.Length == 0 || exes.Length == 0)
            {
                return string.Empty; // 沒有 dll 或 exe 時回傳空字串
            }

            // Sorting makes the result independent of the order the file system lists entries.
            string linesHash = string.Join("|",
              dlls.Concat(exes)
                  .Select(f => $"{Path.GetFileName(f)},{new FileInfo(f).Length}")
                  .OrderBy(x => x)
            );

            return linesHash.ToMD5();
        }
    } 
}
