// Stands in for Google Cloud Storage (storage.googleapis.com, JSON API) and the OAuth token endpoint of its
// service-account credential (oauth2.googleapis.com/token): the subset that Google.Cloud.Storage.V1 5.0's StorageClient
// sends for UploadObject, GetObject and DownloadObject (MiviNo GCSHelper). Client side:
//   new StorageClientBuilder { Credential = <service account whose token_uri is http://127.0.0.1:PORT/token>,
//                              BaseUri = "http://127.0.0.1:PORT/storage/v1/" }.Build()
//   (uploads go to /upload/storage/v1/..., taken from BaseUri's root; downloads to BaseUri + b/../o/..?alt=media)
//   POST /token  form grant_type=urn:ietf:params:oauth:grant-type:jwt-bearer, assertion=<JWT; its signature is not checked>
//        -> {"access_token":...,"expires_in":3599,"token_type":"Bearer"}  (tokens live in this process, 1 hour) | 400
// The rest wants Authorization: Bearer <token from /token> (401 otherwise); errors are Google JSON errors.
//   POST /upload/storage/v1/b/{bucket}/o?uploadType=resumable[&name=]  body: object resource JSON (name, contentType)
//        -> 200, Location: session URI (the same path with &upload_id=)
//   PUT  <session URI>  bytes, Content-Range "bytes A-B/T", "bytes A-B/*" or "bytes */T" (none: the whole object)
//        -> 308 + Range: bytes=0-N while incomplete | 200 object resource once T bytes are in
//   GET  /storage/v1/b/{bucket}/o/{object}                          object resource | 404
//   GET  /storage/v1/b/{bucket}/o/{object}?alt=media                -> the bytes, x-goog-hash: crc32c=..,md5=.. | 404
// Object {name} (URL-encoded, '/' as %2F) is the file <data>/gcs/<bucket>/<name>, its '/' making folders; a bucket is a folder
// there, and one that is missing answers 404 like a bucket that does not exist. An upload's content type is kept in
// <data>/gcs/.meta/<bucket>/<name>; generation = last write time in microseconds; md5Hash and crc32c come from the bytes.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;

static class Gcs
{
    sealed record Session(string Bucket, string Name, string ContentType, string Staged) { public bool Done; }
    static readonly ConcurrentDictionary<string, DateTime> Tokens = new();
    static readonly ConcurrentDictionary<string, Session> Sessions = new();

    static IResult Error(int code, string message, string reason) =>
        Results.Json(new { error = new { code, message, errors = new[] { new { message, domain = "global", reason } } } }, statusCode: code);

    public static void Map(WebApplication app, string root)
    {
        var meta = Path.Combine(root, ".meta");
        var uploads = Path.Combine(root, ".uploads");

        app.MapPost("/token", async (HttpRequest req) =>
        {
            var form = req.HasFormContentType ? await req.ReadFormAsync() : null;
            if (form?["grant_type"].ToString() != "urn:ietf:params:oauth:grant-type:jwt-bearer")
                return Results.Json(new { error = "unsupported_grant_type", error_description = "Invalid grant_type: " + form?["grant_type"] }, statusCode: 400);
            if (!IsJwt(form["assertion"].ToString()))
                return Results.Json(new { error = "invalid_grant", error_description = "Invalid JWT: the assertion is not a JWT with an iss claim." }, statusCode: 400);
            var token = "ya29.cloudstandin." + Guid.NewGuid().ToString("N");
            Tokens[token] = DateTime.UtcNow.AddSeconds(3599);
            return Results.Json(new { access_token = token, expires_in = 3599, token_type = "Bearer" });
        });

        app.MapPost("/upload/storage/v1/b/{bucket}/o", async (HttpContext ctx, string bucket) =>
        {
            var req = ctx.Request;
            if (Denied(ctx) is { } denied) return denied;
            string uploadType = req.Query["uploadType"].ToString(), name = req.Query["name"].ToString();
            if (uploadType != "resumable") return Error(400, $"Upload type '{uploadType}' is not supported here (resumable).", "invalid");
            JsonNode? resource = null;
            try { resource = await JsonNode.ParseAsync(Body(req)); } catch (Exception e) when (e is JsonException or InvalidDataException) { }
            if (name.Length == 0) name = resource?["name"]?.GetValue<string>() ?? "";
            if (ObjectFile(root, bucket, name) is null) return Error(400, name.Length == 0 ? "Required parameter: name" : "Invalid object name.", "required");
            if (!Directory.Exists(Path.Combine(root, bucket))) return Error(404, "The specified bucket does not exist.", "notFound");
            var contentType = resource?["contentType"]?.GetValue<string>() ?? req.Headers["X-Upload-Content-Type"].FirstOrDefault() ?? "application/octet-stream";
            var id = Guid.NewGuid().ToString("N");
            File.Create(Path.Combine(Directory.CreateDirectory(uploads).FullName, id)).Dispose();
            Sessions[id] = new Session(bucket, name, contentType, Path.Combine(uploads, id));
            ctx.Response.Headers.Location = $"{req.Scheme}://{req.Host}/upload/storage/v1/b/{bucket}/o?uploadType=resumable&name={Uri.EscapeDataString(name)}&upload_id={id}";
            return Results.Ok();
        });

        app.MapPut("/upload/storage/v1/b/{bucket}/o", async (HttpContext ctx) =>
        {
            var req = ctx.Request;
            if (Denied(ctx) is { } denied) return denied;
            if (!Sessions.TryGetValue(req.Query["upload_id"].ToString(), out var s)) return Error(404, "No such upload session.", "notFound");
            if (s.Done) return await Complete(ctx, root, meta, s);
            // Content-Range: "bytes A-B/T", "bytes A-B/*", "bytes */T" (a status query); none: the body is the whole object
            var range = req.Headers.ContentRange.ToString();
            long start = 0, end = -1, total = -1;
            if (range.Length > 0)
            {
                var m = System.Text.RegularExpressions.Regex.Match(range, @"^bytes (?:(\d+)-(\d+)|\*)/(\d+|\*)$");
                if (!m.Success) return Error(400, "Invalid Content-Range: " + range, "invalid");
                if (m.Groups[1].Success) (start, end) = (long.Parse(m.Groups[1].Value), long.Parse(m.Groups[2].Value));
                if (m.Groups[3].Value != "*") total = long.Parse(m.Groups[3].Value);
            }
            long length;
            await using (var fs = new FileStream(s.Staged, FileMode.Open, FileAccess.ReadWrite))
            {
                if (start > fs.Length) return Error(400, $"Content-Range starts at {start} but {fs.Length} bytes were received so far.", "invalid");
                if (end >= 0 || range.Length == 0)
                {
                    fs.Position = start;
                    await Body(req).CopyToAsync(fs);
                    fs.SetLength(fs.Position);
                    if (end >= 0 && fs.Position != end + 1) return Error(400, "The body length does not match Content-Range.", "invalid");
                }
                length = fs.Length;
            }
            if (range.Length == 0) total = length;
            if (total >= 0 && length > total) return Error(400, "More bytes than the declared total were received.", "invalid");
            if (length == total) return await Complete(ctx, root, meta, s);
            if (length > 0) ctx.Response.Headers["Range"] = $"bytes=0-{length - 1}";
            return Results.StatusCode(308);
        });

        app.MapGet("/storage/v1/b/{bucket}/o/{**name}", (HttpContext ctx, string bucket) => Get(ctx, root, meta, bucket));
    }

    // GET the object resource, or its bytes (alt=media); the object name is read undecoded from the request target
    // (what follows its first 6 slashes) so that %2F and %25 come through exactly
    static async Task<IResult> Get(HttpContext ctx, string root, string meta, string bucket)
    {
        const int skip = 6;
        if (Denied(ctx) is { } denied) return denied;
        var raw = ctx.Features.Get<IHttpRequestFeature>()!.RawTarget.Split('?')[0].Split('/', skip + 1);
        var name = raw.Length > skip ? Uri.UnescapeDataString(raw[skip]) : "";
        if (ObjectFile(root, bucket, name) is not { } file) return Error(400, "Invalid object name.", "invalid");
        if (!Directory.Exists(Path.Combine(root, bucket))) return Error(404, "The specified bucket does not exist.", "notFound");
        if (!File.Exists(file)) return Error(404, $"No such object: {bucket}/{name}", "notFound");
        if (ctx.Request.Query["alt"] != "media") return Results.Json(await Resource(ctx.Request, root, meta, bucket, name));
        var info = new FileInfo(file);
        var (md5, crc) = await Hashes(file);
        ctx.Response.Headers["x-goog-hash"] = $"crc32c={crc},md5={md5}";
        return Results.File(info.FullName, ContentType(meta, bucket, name));
    }

    // the staged bytes of an upload become the object (replacing any previous one); answers its resource
    static async Task<IResult> Complete(HttpContext ctx, string root, string meta, Session s)
    {
        if (!s.Done)
        {
            var file = ObjectFile(root, s.Bucket, s.Name)!;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.Move(s.Staged, file, overwrite: true);
            var metaFile = ObjectFile(meta, s.Bucket, s.Name)!;
            Directory.CreateDirectory(Path.GetDirectoryName(metaFile)!);
            await File.WriteAllTextAsync(metaFile, JsonSerializer.Serialize(new { contentType = s.ContentType }));
            s.Done = true;
        }
        return Results.Json(await Resource(ctx.Request, root, meta, s.Bucket, s.Name));
    }

    static async Task<JsonObject> Resource(HttpRequest req, string root, string meta, string bucket, string name)
    {
        var info = new FileInfo(ObjectFile(root, bucket, name)!);
        var (md5, crc) = await Hashes(info.FullName);
        string gen = Generation(info), time = info.LastWriteTimeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
        string host = $"{req.Scheme}://{req.Host}", path = $"b/{bucket}/o/{Uri.EscapeDataString(name)}";
        return new JsonObject
        {
            ["kind"] = "storage#object", ["id"] = $"{bucket}/{name}/{gen}", ["selfLink"] = $"{host}/storage/v1/{path}",
            ["mediaLink"] = $"{host}/storage/v1/{path}?alt=media",
            ["name"] = name, ["bucket"] = bucket, ["generation"] = gen, ["metageneration"] = "1",
            ["contentType"] = ContentType(meta, bucket, name), ["storageClass"] = "STANDARD", ["size"] = info.Length.ToString(),
            ["md5Hash"] = md5, ["crc32c"] = crc, ["etag"] = Convert.ToBase64String(BitConverter.GetBytes(long.Parse(gen))).TrimEnd('='),
            ["timeCreated"] = time, ["updated"] = time,
        };
    }

    // <root>/<bucket>/<name segments>, or null for a name or bucket that can't be a file path here
    static string? ObjectFile(string root, string bucket, string name)
    {
        var parts = name.Split('/');
        if (bucket.Length == 0 || bucket[0] == '.' || Path.GetFileName(bucket) != bucket || name.Length == 0 || parts.Any(p => p is "" or "." or ".."))
            return null;
        return Path.Combine([root, bucket, .. parts]);
    }

    static string ContentType(string meta, string bucket, string name)
    {
        try { return JsonNode.Parse(File.ReadAllText(ObjectFile(meta, bucket, name)!))?["contentType"]?.GetValue<string>() ?? "application/octet-stream"; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException) { return "application/octet-stream"; }
    }

    static string Generation(FileInfo f) => ((f.LastWriteTimeUtc - DateTime.UnixEpoch).Ticks / 10).ToString();

    // base64 MD5 and base64 big-endian CRC32C (Castagnoli) of a file, as GCS gives them
    static async Task<(string Md5, string Crc32c)> Hashes(string file)
    {
        using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
        uint crc = ~0u;
        var buffer = new byte[1 << 16];
        await using var fs = File.OpenRead(file);
        for (int n; (n = await fs.ReadAsync(buffer)) > 0;)
        {
            md5.AppendData(buffer, 0, n);
            for (int i = 0; i < n; i++) crc = BitOperations.Crc32C(crc, buffer[i]);
        }
        var crcBytes = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crcBytes, ~crc);
        return (Convert.ToBase64String(md5.GetHashAndReset()), Convert.ToBase64String(crcBytes));
    }

    // the request body; Google.Apis gzips JSON bodies (Content-Encoding: gzip)
    static Stream Body(HttpRequest req) =>
        req.Headers.ContentEncoding.ToString() == "gzip" ? new GZipStream(req.Body, CompressionMode.Decompress) : req.Body;

    static IResult? Denied(HttpContext ctx)
    {
        var auth = ctx.Request.Headers.Authorization.ToString();
        if (auth.StartsWith("Bearer ") && Tokens.TryGetValue(auth[7..].Trim(), out var exp) && exp > DateTime.UtcNow) return null;
        ctx.Response.Headers.WWWAuthenticate = "Bearer realm=\"https://accounts.google.com/\"";
        return Error(401, "Invalid Credentials", "authError");
    }

    // a JWT (header.payload.signature) whose payload is a JSON object with an "iss" claim; the signature is not checked
    static bool IsJwt(string token)
    {
        var parts = token.Split('.');
        if (parts.Length != 3) return false;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            return JsonNode.Parse(Convert.FromBase64String(payload)) is JsonObject o && o["iss"] is JsonValue;
        }
        catch (Exception e) when (e is FormatException or JsonException) { return false; }
    }
}
