// Stands in for an Azure Web PubSub service (its hubs): the client websocket endpoint and the REST send API
// that stubs/WebPubSub (the WebPubSubServiceClient stand-in) calls.
//   GET  /client/hubs/{hub}?access_token=<jwt>       websocket; the connection's user is the JWT's "sub" claim
//                                                    (the payload is decoded, the signature is not checked)
//   POST /api/hubs/{hub}/:send                       body = message -> every connection of the hub, 202
//   POST /api/hubs/{hub}/users/{user}/:send          body = message -> that user's connections, 202
//   POST /api/hubs/{hub}/:closeConnections           closes every connection of the hub, 204
// Messages reach clients unchanged, as text frames (binary frames for application/octet-stream bodies).
// Text messages that clients send (there is no upstream to hand them to) are appended, one JSON line each,
// {"user":"<sub of the connection, null when none>","text":"<message>"}, to <data>/webpubsub/<hub, lower-cased>.jsonl;
// binary ones are read and dropped. Hub names are case-insensitive.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

static class WebPubSubHub
{
    sealed record Conn(string? User, WebSocket Socket, SemaphoreSlim Lock);
    static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, Conn>> Hubs = new(StringComparer.OrdinalIgnoreCase);
    static ConcurrentDictionary<string, Conn> Hub(string hub) => Hubs.GetOrAdd(hub, _ => new());
    static readonly object AppendLock = new();
    static readonly JsonSerializerOptions Plain = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static void Map(WebApplication app, string data)
    {
        app.Map("/client/hubs/{hub}", async (HttpContext ctx, string hub) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            string token = ctx.Request.Query["access_token"].ToString();
            if (token.Length == 0 && ctx.Request.Headers.Authorization.ToString() is var a && a.StartsWith("Bearer ")) token = a[7..];
            if (!TryGetSub(token, out var user)) { ctx.Response.StatusCode = 401; return; }
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            var id = Guid.NewGuid().ToString("N");
            Hub(hub)[id] = new Conn(user, ws, new SemaphoreSlim(1, 1));
            Console.WriteLine($"[pubsub] {hub}: connected {user ?? "(anonymous)"} ({id})");
            try
            {
                var buffer = new byte[16 * 1024];
                using var message = new MemoryStream();
                while (ws.State == WebSocketState.Open)
                {
                    var r = await ws.ReceiveAsync(buffer, ctx.RequestAborted);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        if (ws.State == WebSocketState.CloseReceived) await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                        break;
                    }
                    if (r.MessageType != WebSocketMessageType.Text) continue;
                    message.Write(buffer, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    Received(data, hub, user, Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    message.SetLength(0);
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            finally
            {
                Hub(hub).TryRemove(id, out _);
                Console.WriteLine($"[pubsub] {hub}: disconnected {user ?? "(anonymous)"} ({id})");
            }
        });

        app.MapPost("/api/hubs/{hub}/:send", (HttpRequest req, string hub) => Send(req, hub, null));
        app.MapPost("/api/hubs/{hub}/users/{user}/:send", (HttpRequest req, string hub, string user) => Send(req, hub, user));
        app.MapPost("/api/hubs/{hub}/:closeConnections", async (string hub) =>
        {
            await Task.WhenAll(Hub(hub).Values.Select(c => Locked(c, () =>
                c.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "closed by the service", CancellationToken.None))));
            return Results.NoContent();
        });
    }

    static async Task<IResult> Send(HttpRequest req, string hub, string? user)
    {
        using var body = new MemoryStream();
        await req.Body.CopyToAsync(body);
        var type = req.ContentType?.StartsWith("application/octet-stream") == true ? WebSocketMessageType.Binary : WebSocketMessageType.Text;
        var message = body.ToArray();
        var targets = Hub(hub).Values.Where(c => user == null || c.User == user);
        await Task.WhenAll(targets.Select(c => Locked(c, () => c.Socket.SendAsync(message, type, true, CancellationToken.None))));
        return Results.StatusCode(202);
    }

    // a text message a client sent, as one JSON line of <data>/webpubsub/<hub>.jsonl
    static void Received(string data, string hub, string? user, string text)
    {
        var folder = Directory.CreateDirectory(Path.Combine(data, "webpubsub")).FullName;
        var line = JsonSerializer.Serialize(new { user, text }, Plain) + "\n";
        lock (AppendLock) File.AppendAllText(Path.Combine(folder, hub.ToLowerInvariant() + ".jsonl"), line);
    }

    // one send/close at a time per socket; a dead socket is skipped (its receive loop removes it)
    static async Task Locked(Conn c, Func<Task> action)
    {
        await c.Lock.WaitAsync();
        try { if (c.Socket.State == WebSocketState.Open) await action(); }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException or InvalidOperationException) { }
        finally { c.Lock.Release(); }
    }

    // the "sub" claim of a JWT (user id; null when absent); false when the token is not a JWT at all
    static bool TryGetSub(string token, out string? sub)
    {
        sub = null;
        var parts = token.Split('.');
        if (parts.Length != 3) return false;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Convert.FromBase64String(payload));
            if (doc.RootElement.TryGetProperty("sub", out var s) && s.ValueKind == JsonValueKind.String) sub = s.GetString();
            return true;
        }
        catch (Exception e) when (e is FormatException or JsonException) { return false; }
    }
}
