using System.Net.Http;
using Common;

namespace App.Infrastructure
{
    /// <summary>JSON を POST して本文と成否を返す</summary>
    public static class ReST
    {
        /// <summary>
        /// One shared client serves every post so connections are reused.
        /// </summary>
        private static readonly HttpClient _Client = new HttpClient();

        /// <summary>
        /// This blocks the caller until the POST finishes; ConfigureAwait(false) in the async path
        /// keeps that from deadlocking a thread with a synchronization context.
        /// </summary>
        public static (string content, bool ok) HttpPost(string url, object body, string contentType) =>
            HttpPostAsync(url, body, contentType).GetAwaiter().GetResult();

        public static async Task<(string content, bool ok)> HttpPostAsync(string url, object body, string contentType)
        {
            try
            {
                using var res = await _Client.PostAsync(url, new StringContent(body.ToJson(), System.Text.Encoding.UTF8, contentType)).ConfigureAwait(false);
                // A non-success status still returns the body, with ok false; an exception is
                // logged and gives an empty body.
                return (await res.Content.ReadAsStringAsync().ConfigureAwait(false), res.IsSuccessStatusCode);
            }
            catch (Exception ex)
            {
                _ = SdLog.Err($"[ReST] POST {url} failed: {ex.Message}");
                return (string.Empty, false);
            }
        }
    }

    /// <summary>ログイン中のユーザーとしてプロセスを起動する (ここでは通常の Process.Start)</summary>
    public static class UnelevatedStarter
    {
        public static System.Diagnostics.Process StartUnelevatedProcess(string path, string args, string workDir, int showWindow = 1) =>
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path, args) { WorkingDirectory = workDir, UseShellExecute = false })!;
    }
}
