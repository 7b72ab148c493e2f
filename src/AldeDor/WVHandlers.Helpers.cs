/*
 * Helpers on the main form for the currently selected application. Version checks and launches are
 * dispatched by the app name in _CurrentSelectedLaunchAppName, and downloaded patch scripts are
 * run. WebSocket messages are turned into page updates through DynamicDOM, and helpers build
 * HTML-encoded strings and source links. A separate static path fetches a secret string from a
 * server endpoint and decrypts it with AES. Its key is a 32-digit slice of pi chosen by the UTC
 * date, and its IV comes from the user token. A nested context class loads log-query settings from
 * the file share when it is constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Diagnostics.Eventing.Reader;
using SD_LOG = Common.SdLog;
using Microsoft.Web.WebView2.Core;
using Azure.Storage.Files.Shares;
using Azure;
using Common.MiviNo.Az;
using HttpServerLite;
using App;
using App.Infrastructure;
using Common;
using System.Numerics;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.VisualBasic;
using System.Net;

#nullable disable
namespace AldeDor
{
	public partial class CMForm : Form
	{
        private async Task _PatchJob(string uid, string patchId)
        {
            // The script is looked up by the selected app name and the user id, so a patch applies
            // only to one app for one user; the file share call reports failure through ok rather
            // than by throwing.
            var (ok, _, script) = await AzFSHelper.DownloadTextFileFromFileShare($"Patches/patch-{_CurrentSelectedLaunchAppName}-{uid}.csx");
            var dom = new global::App.DynamicDOM(JsInvoker);
            // The try/finally disposes dom on every path, including the early return when no
            // script was found.
            try
            {
                if (!ok || script == null) { dom["window.app"].addMessage("<strong>パッチが見つかりません.　</strong>恐れ入りますがお問い合わせください."); return; }

                // The script receives its arguments as one JSON string with uid and patch_id
                // properties.
                await global::App.Infrastructure.CsScript.RunCsScriptAsync(script, new { uid = uid, patch_id = patchId }.ToJson());
                dom["window.app"].addMessage("<strong>パッチの実行が終わりました. アプリを終了し再起動してください.</strong>");
            }
            finally { dom.Dispose(); }
        }

        private async Task<(bool status, string errMsg)> __CheckLatestVersion(string? ver)
		{
            // Rejects an empty selection or a name missing from _AppConfig before dispatch, so the
            // switch below only sees configured names.
            if(string.IsNullOrEmpty(_CurrentSelectedLaunchAppName) || !_AppConfig.ContainsKey(_CurrentSelectedLaunchAppName))
            {
                SD_LOG.Err("[chk latest ver] Invalid application was selected." + _CurrentSelectedLaunchAppName);
                return (false, "選択したアプリIDが異常です.");
            }
            // The requested version is kept in a field rather than passed on, so the per-app check
            // methods must read it from there.
            this.ver = ver;

            try
            {
                switch (_CurrentSelectedLaunchAppName)
                {
                    case "AI":
                        {
                            return await _CheckLatestVersion_AI();
                        }
                    case "MK2":
                        {
                            return await _CheckLatestVersion_AIMk2();
                        }
                    case "PRO":
                        {
                            return await _CheckLatestVersion_Pro();
                        }
                    case "CONFIG":
                        {
                            return await _CheckLatestVersion_Config();
                        }
                    case "ADMIN":
                        {
                            return await _CheckLatestVersion_Admin();
                        }
                    default:
                        // An unknown but configured name throws here and is caught just below, so
                        // the caller still gets a (false, message) tuple instead of an exception.
                        throw new Exception("[launch app] Invalid application. " + _CurrentSelectedLaunchAppName);
                }
            }
            catch (Exception e)
            {
                SD_LOG.Err("Installer: Exception during installation: " + e.Message);
                return (false, $"例外が発生しています.");
            }
        }

		private async Task testCodeInvoker(string msg)
		{
		}

		private async Task __TestProc()
		{			
		}
		
		private async Task<(bool status, string errMsg)> __LaunchApp()
		{
            // Same guard as in __CheckLatestVersion, so a name must both be non-empty and present
            // in _AppConfig before any launch method runs.
            if (string.IsNullOrEmpty(_CurrentSelectedLaunchAppName) || !_AppConfig.ContainsKey(_CurrentSelectedLaunchAppName))
            {
                SD_LOG.Err("[chk latest ver] Invalid application was selected." + _CurrentSelectedLaunchAppName);
                return (false, "サポート外アプリケーションが選択されました.<br>起動できません.");
            }

            try
            {
                switch (_CurrentSelectedLaunchAppName)
                {
                    case "AI":
                        {
                            return await _LaunchApp_AI();
                        }
                    case "MK2":
                        {
                            return await _LaunchApp_Mk2();
                        }
                    case "PRO":
                        {
                            return await _LaunchApp_Pro();
                        }
                    case "CONFIG":
                        {
                            return await _LaunchApp_Config();
                        }
                    case "ADMIN":
                        {
                            return await _LaunchApp_Admin();
                        }
                    default:
                        throw new Exception("[launch app] Invalid application. " + _CurrentSelectedLaunchAppName);
                }
            }
            catch (Exception e)
            {
                SD_LOG.Err("[form] Error launching application: " + e.Message);
                // Only the exception type name reaches the returned message; the exception message
                // goes to the log.
                return (false, $"例外が発生しました.<br>{e.GetType().Name}<br>例外が発生しています.");
            }
        }

        /// <summary>
		/// ●WebSocket Message Handler
		/// </summary>
		private void _AppWssHandler(object? arg)
		{
            // arg is an untyped payload; its fields are read by name through Val, and only the
            // "[log-url]" command is acted on, so any other cmd is ignored.
            if (arg == null) return;
			try
			{
				string cmd = arg.Val<string>("cmd");
                if(cmd == "[log-url]")
				{
					var url = arg.Val<string>("url");
					var from = arg.Val<string>("from");
					using (var dom = new DynamicDOM(JsInvoker))
					{
						// url and from come from the message, so both are HTML-encoded before
						// being written into innerHTML.
						dom["#link-to-log"].innerHTML = $"<a href=\"{_HtmlEncode(url)}\" download=\"log.zip\">download log zip from user id:{_HtmlEncode(from)}</a>";
                        dom["#log-user-id"].innerHTML = "ready " + _HtmlEncode(from);
						dom["#log-user-id"].className = "blink-fade-20s";
                    }
                }
			}
			catch (Exception e)
			{
				// Errors are logged and swallowed so a bad message cannot break the WebSocket
				// callback.
				SD_LOG.Err("[wss callback] " + e.ToString());
			}
		}

        private async Task appSelectorOpened(string msg)
        {
			// Clearing the className of #admin-tool removes any classes on that element; this
			// happens only for admin users, and other users leave it unchanged.
			if(_EnvManager.IsAdmin) 
			{
				using (var dom = new DynamicDOM(JsInvoker))
				{
                    dom["#admin-tool"].className = "";
                }
            }
        }
        /// <summary>
        /// Key and IV are shared static state that _GetSecretString overwrites on every call.
        /// </summary>
        static byte[]? Key = null;
        static byte[]? IV = null;

        static string _PI = string.Empty;


        /// <summary>
        /// Returns null if the server cannot be reached or if neither today's nor yesterday's key
        /// turns the magic field into the text "magic". The user token must decode to 16 bytes, the
        /// AES block size, or setting the IV fails.
        /// </summary>
        static string? _GetSecretString(string userId, string userToken)
        {
            Key = _GetDailyPiKey();

            IV = Convert.FromBase64String(userToken);
            (var ret, bool ok) = ReST.HttpPost(EnvManager.AzFuncEndpoint + "/user-context", new { userId = userId }, "application/json");
            if (!ok || string.IsNullOrEmpty(ret)) { SD_LOG.Err("[secure string] can not get secret strings : Cannot connect to server."); return null; }
            var obj = ret.ToAnonType(new { magic = "", payload = "" });

            var dx = _Decrypt(Key, IV, obj.magic);
            if (dx != "magic")
            {
                // Retrying with the previous UTC day's key covers the case where the server
                // encrypted with the key for the day before.
                Key = _GetDailyPiKey(-1);
                dx = _Decrypt(Key, IV, obj.magic);
                if (dx != "magic") { return null; }
            }
            return _Decrypt(Key, IV, obj.payload);
        }

        static byte[] _GetDailyPiKey(int day = 0)
        {
            // The digits are computed once and cached in _PI; 1300 digits are enough because the
            // largest index, 1231 for month 12 day 31, plus 32 stays below 1300.
            if (string.IsNullOrEmpty(_PI)) { _PI = _GeneratePiDigits(1300); }
            var today = DateTime.UtcNow.AddDays(day);
            // Month times 100 plus day gives the start offset, e.g. month 3, day 5 gives 305, so
            // the key is digits 305 to 336. The 32 ASCII digits become 32 bytes, an AES-256 key.
            int keyIndex = today.Month * 100 + today.Day;
            string key = _PI.Substring(keyIndex, 32);
            return Encoding.UTF8.GetBytes(key);
        }

        /// <summary>
        /// A streaming spigot that emits one decimal digit of pi per pass of the first branch. The
        /// output starts with the leading 3, so index 0 is that 3 and not a decimal place.
        /// </summary>
        static string _GeneratePiDigits(int count)
        {
            StringBuilder output = new StringBuilder();
            BigInteger q = 1, r = 0, t = 1, k = 1;
            BigInteger n = 3, l = 3;

            while (output.Length < count)
            {
                // When this test holds, the digit n is settled and is appended; otherwise the else
                // branch folds in another term of the series before testing again.
                if ((4 * q) + r - t < n * t)
                {
                    output.Append(n);
                    BigInteger nr = 10 * (r - (n * t));
                    n = ((10 * ((3 * q) + r)) / t) - (10 * n);
                    q *= 10;
                    r = nr;
                }
                else
                {
                    BigInteger nr = (2 * q + r) * l;
                    BigInteger nn = (q * (7 * k) + 2 + (r * l)) / (t * l);
                    q *= k;
                    t *= l;
                    l += 2;
                    k += 1;
                    n = nn;
                    r = nr;
                }
            }

            return output.ToString();
        }
        /// <summary>
        /// AES-CBC with PKCS7 padding; cipherText is Base64, and the plaintext is read back as
        /// UTF-8 text by StreamReader's default encoding.
        /// </summary>
        static string _Decrypt(byte[] key, byte[] iv, string cipherText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = iv;
                aes.Padding = PaddingMode.PKCS7;
                aes.Mode = CipherMode.CBC; // ← 明示

                using (ICryptoTransform dec = aes.CreateDecryptor())
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(cipherText)))
                using (CryptoStream cs = new CryptoStream(ms, dec, CryptoStreamMode.Read))
                using (StreamReader sr = new StreamReader(cs)) { return sr.ReadToEnd(); }
            }
        }

        internal static string _MakeSourceLink(string src)
        {
            var parts = src.Split(" ", StringSplitOptions.None);
            if (parts.Length < 2) { return string.Empty; }
            string file = parts[0];
            if (!int.TryParse(parts[parts.Length - 1], out int line)) { return string.Empty; }
            string org = "ExampleOrg";
            string project = "ExampleProject";
            string repo = "SymerenAppManager";
            string branch = "develop";
            string path = "/AldeDor/" + file;
            // The path is escaped with EscapeDataString so slashes and spaces survive inside the
            // query string.
            return $"https://dev.azure.com/{org}/{project}/_git/{repo}?path={Uri.EscapeDataString(path)}&version=GB{branch}&line={line}&lineEnd={line}&lineStartColumn=1&lineEndColumn=1";
        }

        internal static string _HtmlEncode(string s)
        {
            // A null input encodes as an empty string instead of failing.
            return WebUtility.HtmlEncode(s ?? "");
        }

        internal static string _HtmlEncodeTruncated(string s, int limit = 72)
        {
            // The cut is made before encoding, so the limit counts source characters. With the
            // default 72, a 100-character string becomes its first 72 characters encoded plus
            // "...", and the result can be longer than 75 once entities are expanded.
            if (s.Length <= limit) { return _HtmlEncode(s); }
            return _HtmlEncode(s.Substring(0, limit)) + "...";
        }

        internal static async Task<(bool, string)> _CheckLatestVersion_AIMk2()
        {
            return (true, "OK");
        }

        internal static async Task<(bool, string)> _CheckLatestVersion_Pro()
        {
            return (true, "OK");
        }

        internal static async Task<(bool, string)> _CheckLatestVersion_Config()
        {
            return (true, "OK");
        }

        internal static async Task<(bool, string)> _CheckLatestVersion_Admin()
        {
            return (true, "OK");
        }

        /// <summary>
        /// A recursive delete whose every exception is discarded, so a missing directory or locked
        /// files fail silently and the caller cannot tell whether anything was removed.
        /// </summary>
        internal static void _TryDeleteDirectory(string path)
        {
            try
            {
                Directory.Delete(path, true);
            }
            catch
            {
            }
        }

        internal static async Task<(bool, string)> _LaunchApp_Mk2()
        {
            return (true, "プレースホルダです. Mk2起動は未実装です. ");
        }

        internal static async Task<(bool, string)> _LaunchApp_Pro()
        {
            return (true, "プレースホルダです. PRO起動は未実装です. ");
        }

        /// <summary>
        /// One row of a log query result, held in _AzLogQueryContext_.LogEntries.
        /// </summary>
        public record LogEntry(
            DateTime TimeGenerated,
            string OperationId,
            string OperationName,
            int SeverityLevel,
            string Message
        );

        private partial class _AzLogQueryContext_
        {
            public bool IsDisplayAllLog { get; set; } = false;

            public string SelectedDate
            {
                get { return _SelectedDate; }
                // Any string DateTime.Parse accepts is reduced to its date part and stored as
                // midnight UTC in the form yyyy-MM-ddT00:00:00Z. An unparseable value throws and
                // leaves the previous value in place.
                set
                {
                    DateTime dt = DateTime.Parse(value);
                    _SelectedDate = dt.ToString("yyyy-MM-dd") + "T00:00:00Z";
                }
            }
            public List<LogEntry>? LogEntries { get; set; }
            public string RawResult { get; set; } = string.Empty;
            public string ApiToken { get; set; } = string.Empty;
            public string EndpointName { get; set; } = string.Empty;

            private string _SelectedDate = string.Empty;
            public DateTime TokenObtained = DateTime.MinValue;
            private string _WorkspaceId = string.Empty;
            private string _ClientId = string.Empty;
            private string _ClientSecret = string.Empty;
            private string _TenantId = string.Empty;
            private string _WorkspaceWebAppInsightId = string.Empty;
            /// <summary>
            /// The settings download is awaited synchronously, so constructing this class blocks
            /// the calling thread until the file share responds.
            /// </summary>
            public _AzLogQueryContext_()
            {
                // The anonymous template's property names decide which JSON keys are read from the
                // settings file.
                var (ok1, _, adminSetting) = Common.MiviNo.Az.AzFSHelper.DownloadAnonymousObject("GlobalSettings/admin-tool-setting.json", new
                {
                    logWorkspaceId = "",
                    logCliendId = "",
                    logClientSecret = "",
                    AzTenantId = "",
                    logWorkspace = ""
                }).GetAwaiter().GetResult();

                // If the download fails, every credential and workspace field keeps its
                // empty-string default.
                if (ok1 && adminSetting != null)
                {
                    this._WorkspaceId = adminSetting.logWorkspaceId;
                    this._ClientId = adminSetting.logCliendId;
                    this._ClientSecret = adminSetting.logClientSecret;
                    this._TenantId = adminSetting.AzTenantId;
                    this._WorkspaceWebAppInsightId = adminSetting.logWorkspace;
                }
            }
        }
    }
}
