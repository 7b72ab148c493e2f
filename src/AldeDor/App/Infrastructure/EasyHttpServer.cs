/*
 * Serves local files over HTTP on localhost through one lazily created server instance.
 * StartServer fixes the root folder and binds DefaultRoute, which handles every request: the first
 * URL segment selects a registered name-to-folder mapping, one of the dev-tunnel endpoints, or
 * else the root folder. _PathInside confines the resolved path to its folder before the file is
 * sent with a MIME type guessed from its extension. Mappings live in a concurrent dictionary read
 * on each request, so RegisterDirectory and SetDevelopersTunnel take effect from the next request,
 * before or after start.
 */
using Common;
using HttpServerLite;
using Microsoft.AspNetCore.StaticFiles;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace App.Infrastructure
{
    /// <summary>
    /// 輕量級 HTTP Server，用於託管本機目錄中的檔案。
    /// </summary>
    internal class EasyHttpServer
    {
        #region 屬性

        /// <summary>
        /// 僅作為這個單實例類別的使用
        /// </summary>
        private static readonly Lazy<EasyHttpServer> lazy =
            new Lazy<EasyHttpServer>(() => new EasyHttpServer());
        /// <summary>
        /// Lazy&lt;T&gt; with default settings creates the instance once even under concurrent
        /// first access; the private constructor keeps this the only instance.
        /// </summary>
        public static EasyHttpServer Instance { get { return lazy.Value; } }

        /// <summary>
        /// Http server
        /// </summary>
        private Webserver _Server { set; get; } = null;
        /// <summary>
        /// Folder served when the first URL segment names no registered directory; set only by the
        /// first StartServer call.
        /// </summary>
        private string RootDirectory { set; get; }

        /* >> 開發用 <<< */
        /// <summary>
        /// key: 目錄名稱，value: 對應的實體目錄路徑
        /// </summary>
        private ConcurrentDictionary<string, string> _Directories = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Receives the uid query value of a dev-tunnel request and returns the JSON text sent
        /// back; while null, that endpoint replies with an empty body.
        /// </summary>
        private Func<string, Task<string>> _DebugTunnel = null;

        #endregion


        #region 方法
        private EasyHttpServer() { }

        /// <summary>
        /// 啟用 http 伺服器
        /// </summary>
        public void StartServer(int port, EventHandler handlerWhenStarted = null, string path = null)
        {
            // Only the first call builds and starts the server; later calls ignore port and path
            // and just run the handler at once, since the server is already up.
            if (_Server == null)
            {
                if (path == null)
                {
                    RootDirectory = Path.Combine(Directory.GetCurrentDirectory(), "www");
                }
                else
                {
                    RootDirectory = path;
                }

                // 這邊由我們定義那些目錄可以被存取到
                _Server = new Webserver("localhost", port, false, null, null, DefaultRoute);
                _Server.Settings.Headers.Host = "http://localhost:" + port;
                _Server.Events.Logger = Console.WriteLine;
                // Subscribed before Start so the started event cannot be missed.
                if (handlerWhenStarted != null)
                {
                    // 有參考性 http server 啟動後的行為
                    _Server.Events.ServerStarted += handlerWhenStarted;
                }
                _Server.Start();
            }
            else
            {
                if (handlerWhenStarted != null)
                    handlerWhenStarted.Invoke(this, new EventArgs());
            }
        }


        public void SetDevelopersTunnel(Func<string, Task<string>> tunnel)
        {
            _DebugTunnel = tunnel;
        }

        /// <summary>
        /// Maps a first URL segment to a folder; registering an existing name replaces its folder.
        /// Empty arguments are ignored, and a path that does not exist is only logged, leaving the
        /// name unmapped or with its earlier folder.
        /// </summary>
        public void RegisterDirectory(string name, string path)
        {
            if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(path))
            {
                return;
            }

            if (Directory.Exists(path))
            {
                _Directories[name] = path;
            }
            else
            {
                _ = SdLog.Warn($"HttpSrv:> [Warning] Directory '{path}' does not exist. Registering as empty directory.");
            }
        }

        /// <summary>
        /// 路由執行
        /// </summary>
        private async Task DefaultRoute(HttpServerLite.HttpContext ctx)
        {
            try
            {
                // Splits the path part of the URL into segments; "/" becomes a single empty
                // segment, which matches no registered name (empty names are rejected) and falls
                // through to the root-folder branch.
                var paths = ctx.Request.Url.WithoutQuery.TrimStart('/').Split('/');

                string fRequestedFilePath = string.Empty;

                // Example: with "docs" registered to /srv/d, "/docs/a/b.txt" resolves to
                // /srv/d/a/b.txt; the name itself is not part of the file path.
                if (paths.Length>0 && _Directories.ContainsKey(paths[0]))
                {
                    // 這段的用意是讓 wwww 目錄分管多個子目錄時，能透過註冊來完成多個網路名稱對應多個實體目錄
                    // > 本程式內部發生

                    string baseDirectory = _Directories[paths[0]];
                    string relativePath = string.Join(Path.DirectorySeparatorChar, paths.Skip(1));

                    fRequestedFilePath = _PathInside(baseDirectory, relativePath);
                }
                else if (paths.Length > 0 && paths[0] == "dev-tunnel")
                {
                    // 這段的用意是讓 http srv 本身能提供部份資料給 js
                    // 連結的時候，需要提供 uri 和 query，uri 固定 dev-tunnel，query 帶 uid
                    // 由於 ctx.Request.Url 壓根不給 query 資料，只好再借HttpContext解析一次
                    // 連結方式會大概長得像 http://localhost:1985/dev-tunnel?uid={c971eb9e78236603bd13f90884eb73f4}

                    Uri req_uri = new Uri("http://localhost" + ctx.Request.Url.Full);
                    var param = HttpUtility.ParseQueryString(req_uri.Query);
                    var uid = param["uid"];

                    string reply = string.Empty;
                    if (_DebugTunnel != null)
                    {
                        reply = await _DebugTunnel(uid);
                    }

                    ctx.Response.StatusCode = 200;
                    ctx.Response.ContentType = "application/json";
                    await ctx.Response.SendAsync(reply);
                    return;
                }
                else if (paths.Length > 0 && paths[0] == "dev-tunnel-path" && EnvManager.Instance.IsDevMode)
                {
                    // 改變 app 名稱 對應 app 本身的路徑，也就是重新安裝到另一個地方 (僅限開發模式)

                    Uri req_uri = new Uri("http://localhost" + ctx.Request.Url.Full);
                    var param = HttpUtility.ParseQueryString(req_uri.Query);
                    string path = Uri.UnescapeDataString(param["path"]);
                    _Directories["app"] = path;

                    ctx.Response.StatusCode = 200;
                    ctx.Response.ContentType = "application/json";
                    await ctx.Response.SendAsync(new { msg = "ok" }.ToJson());
                    return;
                }
                else
                {
                    if (RootDirectory == null)
                    {
                        ctx.Response.StatusCode = 500;
                        ctx.Response.ContentType = "text/plain";
                        ctx.Response.Send("Root directory is not set.");
                        return;
                    }
                    // Without a registered name the whole URL path, first segment included, is
                    // resolved under the root folder.
                    fRequestedFilePath = _PathInside(RootDirectory, string.Join(Path.DirectorySeparatorChar, paths));
                }




                // 先過濾掉不必讀的路徑
                if (ctx.Request.ContentLength > 0)
                {
                    long bytesRemaining = ctx.Request.ContentLength;
                    int bytesRead = 0;
                    byte[] buffer = null;

                    using (MemoryStream ms = new MemoryStream())
                    {
                        while (bytesRemaining > 0)
                        {
                            if (bytesRemaining > 4096)
                            {
                                buffer = new byte[4096];
                            }
                            else
                            {
                                buffer = new byte[(int)bytesRemaining];
                            }

                            bytesRead = ctx.Request.Data.Read(buffer, 0, buffer.Length);
                            if (bytesRead <= 0) break; // 連線已關閉，收不到宣告的長度

                            if (bytesRead > 0)
                            {
                                ms.Write(buffer, 0, bytesRead);
                                bytesRemaining -= bytesRead;
                            }
                        }

                        ms.Seek(0, System.IO.SeekOrigin.Begin);
                        byte[] data = ms.ToArray();
                    }
                }

                // Checked after path resolution, so "/" and "/favicon.ico" are answered here even
                // when no such file exists on disk.
                if (ctx.Request.Url.WithoutQuery.Equals("/"))
                {
                    string reply = DefaultHtml();
                    ctx.Response.StatusCode = 200;
                    ctx.Response.ContentType = "text/html";
                    await ctx.Response.SendAsync(reply);
                }
                else if(ctx.Request.Url.WithoutQuery.Equals("/favicon.ico"))
                {
                    ctx.Response.StatusCode = 200;
                    ctx.Response.ContentType = "text/html";
                    await ctx.Response.SendAsync(0);
                }
                else if (File.Exists(fRequestedFilePath))
                {
                    // 推測 MIME 類型
                    var provider = new FileExtensionContentTypeProvider();
                    // Lookup is by file extension only; an unknown or missing extension falls back
                    // to a generic binary type.
                    if (!provider.TryGetContentType(fRequestedFilePath, out string contentType))
                    {
                        contentType = "application/octet-stream"; // 如果查不到，就當作二進位
                    }

                    _ = SdLog.Debug($"HttpSrv:> {ctx.Request.Url.WithoutQuery} [mime] {contentType}");
                    // Runs synchronously inside the async handler, streaming the whole file.
                    SendFile(ctx, fRequestedFilePath, contentType, _BufferSize);
                }
               else
                {
                    ctx.Response.StatusCode = 404;
                    ctx.Response.ContentType = "text/plain";
                    ctx.Response.Send(true);
                    _ = SdLog.Debug($"HttpSrv:> [404] {ctx.Request.Url.WithoutQuery}");

                }
            }
            catch (Exception ex)
            {
                // Any exception in routing or sending ends here, and the full exception text,
                // stack trace included, becomes the 500 body.
                ctx.Response.StatusCode = 500;
                ctx.Response.ContentType = "text/plain";
                ctx.Response.Send(ex.ToString());
                _ = SdLog.Debug($"HttpSrv:> [500] {ctx.Request.Url.WithoutQuery} - {ex.Message}");
            }

        }

        /// <summary>
        /// 目錄底下的實體路徑；指到目錄外 (.. 或絕對路徑) 時為空字串
        /// </summary>
        private static string _PathInside(string directory, string relativePath)
        {
            // Trimming, then adding back one separator, makes the prefix test match whole folder
            // names: root /srv/www becomes /srv/www/, so /srv/www2/x is rejected.
            string root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // GetFullPath resolves .. segments, and Path.Combine returns relativePath itself when
            // it is absolute. Example: root /srv/www/ with "../secret.txt" gives /srv/secret.txt.
            string path = Path.GetFullPath(Path.Combine(root, relativePath));
            // Outside the root the result is empty; File.Exists of an empty string is false, so
            // such requests get the 404 reply.
            return path.StartsWith(root, StringComparison.Ordinal) ? path : string.Empty;
        }

        private static string DefaultHtml()
        {
            return "<html> <head><title></title></head> <body><h2>Server</h2><p>Local server is runninng</p></body></html>";
        }

        private const int _BufferSize = 1048576;
        private static void SendFile(HttpServerLite.HttpContext ctx, string file, string contentType, int bufferSize)
        {
            byte[] buffer = new byte[bufferSize]; // 1 MB buffer
            // The length is read before opening and passed to Send with the stream, which is
            // disposed as soon as Send returns.
            long contentLength = new FileInfo(file).Length;
            using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                ctx.Response.ContentType = contentType;
                ctx.Response.StatusCode = 200;
                ctx.Response.Send(contentLength, fs);

            }
        }
        #endregion

    }
}
