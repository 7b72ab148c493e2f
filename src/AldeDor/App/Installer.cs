using System.IO.Compression;
using Common;
using Common.MiviNo.Az;

namespace App
{
    /// <summary>アプリの zip を Azure Files から取得して展開する</summary>
    public static class Installer
    {
        /// <param name="lapAction">1 ファイル展開ごと (番号, 総数, 名前)</param>
        /// <param name="progAction">全ファイル展開後 (総数)</param>
        public static async Task<bool> Install(string zipName, string zipContainedDir, string toDir, string targetAppName,
            Action<int> progAction, Action<int, int, string> lapAction)
        {
            try
            {
                // Any download failure returns false before anything is written.
                var (ok, _, bytes) = await AzFSHelper.DownloadBinaryFileFromFileShare($"Releases/{targetAppName}/{zipName}");
                if (!ok || bytes == null) return false;
                string zipPath = Path.Combine(Directory.CreateDirectory(zipContainedDir).FullName, zipName);
                File.WriteAllBytes(zipPath, bytes);
                using var zip = ZipFile.OpenRead(zipPath);
                // Entries with an empty Name are directory entries; folders come from the file
                // paths instead.
                var files = zip.Entries.Where(e => e.Name.Length > 0).ToList();
                for (int i = 0; i < files.Count; i++)
                {
                    string dest = Path.Combine(toDir, files[i].FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    files[i].ExtractToFile(dest, true);
                    // Counts from 1, e.g. the third of 10 files reports 3, 10.
                    lapAction(i + 1, files.Count, files[i].FullName);
                }
                progAction(files.Count);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure returns false; files already extracted stay in place.
                _ = SdLog.Err($"[installer] {zipName} could not be installed", ex);
                return false;
            }
        }
    }
}
