// Stands in for the HttpServerLite NuGet package, which NuGet does not serve here.
// A small working replacement built on System.Net.HttpListener, with only the members that
// App.Infrastructure.EasyHttpServer calls. Each request is handed to the route on the thread pool;
// every Send/SendAsync writes the status, headers and body and then closes the response.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace HttpServerLite
{
    public class Webserver
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<HttpContext, Task> _route;

        public WebserverSettings Settings { get; } = new WebserverSettings();
        public WebserverEvents Events { get; } = new WebserverEvents();

        public Webserver(string hostname, int port, bool ssl, string certFile, string certPass, Func<HttpContext, Task> defaultRoute)
        {
            // In this stub, SSL throws NotSupportedException and certFile and certPass are never
            // read, unlike HttpServerLite, which serves HTTPS using the given certificate file and
            // password.
            if (ssl) throw new NotSupportedException("HttpServerLite stand-in: SSL is not supported.");
            _route = defaultRoute ?? throw new ArgumentNullException(nameof(defaultRoute));
            _listener.Prefixes.Add($"http://{hostname}:{port}/");
            // On Windows a 127.0.0.1 prefix would need a URL ACL; elsewhere answer it too.
            if (hostname == "localhost" && Environment.OSVersion.Platform != PlatformID.Win32NT)
                _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            _listener.Start();
            Events.Logger?.Invoke("[Webserver] listening on " + string.Join(", ", _listener.Prefixes));
            Task.Run(AcceptLoop);
            Events.OnServerStarted(this);
        }

        private async Task AcceptLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext raw;
                try { raw = await _listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception ex)
                {
                    if (!_listener.IsListening) return;
                    Events.Logger?.Invoke("[Webserver] accept failed: " + ex.Message);
                    continue;
                }
                _ = Task.Run(async () =>
                {
                    try { await _route(new HttpContext(raw)).ConfigureAwait(false); }
                    catch (Exception ex)
                    {
                        Events.Logger?.Invoke("[Webserver] route failed: " + ex);
                        try { raw.Response.StatusCode = 500; raw.Response.Close(); }
                        catch { try { raw.Response.Abort(); } catch { } }
                    }
                });
            }
        }
    }

    public class WebserverSettings
    {
        public HeaderSettings Headers { get; } = new HeaderSettings();

        public class HeaderSettings
        {
            /// <summary>Kept for callers; HttpListener writes the response headers itself.</summary>
            public string Host { get; set; }
        }
    }

    public class WebserverEvents
    {
        public Action<string> Logger { get; set; }
        public event EventHandler ServerStarted;
        internal void OnServerStarted(object sender) => ServerStarted?.Invoke(sender, EventArgs.Empty);
    }

    public class HttpContext
    {
        internal HttpContext(HttpListenerContext ctx)
        {
            Request = new HttpRequest(ctx.Request);
            Response = new HttpResponse(ctx.Response);
        }

        public HttpRequest Request { get; }
        public HttpResponse Response { get; }
    }

    public class HttpRequest
    {
        internal HttpRequest(HttpListenerRequest req)
        {
            Url = new UrlDetails(req.RawUrl);
            ContentLength = Math.Max(0, req.ContentLength64);
            Data = req.InputStream;
        }

        public UrlDetails Url { get; }
        public long ContentLength { get; }
        public Stream Data { get; }
    }

    public class UrlDetails
    {
        internal UrlDetails(string rawUrl)
        {
            Full = rawUrl;
            int q = rawUrl.IndexOf('?');
            WithoutQuery = q < 0 ? rawUrl : rawUrl.Substring(0, q);
        }

        /// <summary>Path and query as the client sent them, e.g. "/dev-tunnel?uid=1".</summary>
        public string Full { get; }
        /// <summary>Path without the query, as sent (not unescaped), e.g. "/scm/a.html".</summary>
        public string WithoutQuery { get; }
    }

    public class HttpResponse
    {
        private readonly HttpListenerResponse _res;
        internal HttpResponse(HttpListenerResponse res) => _res = res;

        public int StatusCode { get; set; } = 200;
        public string ContentType { get; set; }

        public Task SendAsync(string data) => WriteAsync(Encoding.UTF8.GetBytes(data ?? ""));

        /// <summary>Sends the status and headers announcing <paramref name="contentLength"/> bytes, without a body.</summary>
        public Task SendAsync(long contentLength)
        {
            Head(contentLength);
            _res.Close();
            return Task.CompletedTask;
        }

        public void Send(string data)
        {
            byte[] body = Encoding.UTF8.GetBytes(data ?? "");
            Head(body.Length);
            _res.OutputStream.Write(body, 0, body.Length);
            _res.Close();
        }

        /// <summary>Sends the status with an empty body; <paramref name="close"/> also ends the connection.</summary>
        public void Send(bool close)
        {
            Head(0);
            if (close) _res.KeepAlive = false;
            _res.Close();
        }

        public void Send(long contentLength, Stream stream)
        {
            Head(contentLength);
            var buffer = new byte[81920];
            for (long left = contentLength; left > 0;)
            {
                int n = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
                if (n <= 0) break;
                _res.OutputStream.Write(buffer, 0, n);
                left -= n;
            }
            _res.Close();
        }

        private async Task WriteAsync(byte[] body)
        {
            Head(body.Length);
            await _res.OutputStream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
            _res.Close();
        }

        private void Head(long contentLength)
        {
            _res.StatusCode = StatusCode;
            if (ContentType != null) _res.ContentType = ContentType;
            _res.ContentLength64 = contentLength;
        }
    }
}
