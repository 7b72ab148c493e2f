// Stands in for Azure Files: the REST subset that Azure.Storage.Files.Shares 12.28 sends for AzFSHelper's calls.
// Connection string: DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=<any base64>;FileEndpoint=http://127.0.0.1:PORT/devstoreaccount1;
// URLs are /{account}/{share}/{dir...}/{file}; every account maps to <data>/files/<share>/<dir...>/<file>.
// Authentication (SharedKey) is not checked.
//   PUT  ?restype=share                   create share            201 | 409 ShareAlreadyExists
//   PUT  ?restype=directory               create directory        201 | 409 ResourceAlreadyExists | 404 ParentNotFound
//   GET/HEAD ?restype=share|directory     properties              200 | 404
//   PUT  (x-ms-type: file)                create zero-filled file of x-ms-content-length bytes   201 | 404 ParentNotFound
//   PUT  ?comp=range                      x-ms-write: update (body at x-ms-range/Range) or clear   201 | 404 | 416 InvalidRange
//   GET  file                             content (206 + Content-Range when a range is asked)     200 | 404 ResourceNotFound
//   HEAD file                             properties                                              200 | 404
using System.Globalization;
using System.Security.Cryptography;

/// <summary>
/// Serves Azure Files calls for shares, directories and files from a local folder. Map sends GET,
/// HEAD and PUT on any account path to Handle, which maps the path segments under root to a share
/// folder and a file path. Handle then creates folders or zero-filled files, writes or clears byte
/// ranges in place, or reads a file whole or by range, answering with Azure-style headers and XML
/// errors.
/// </summary>
static class AzureFiles
{
    public static void Map(WebApplication app, string root)
    {
        Directory.CreateDirectory(root);
        app.MapMethods("/{account}/{**path}", ["GET", "HEAD", "PUT"], (HttpContext ctx, string? path) => Handle(ctx, root, path ?? ""));
    }

    static async Task Handle(HttpContext ctx, string root, string path)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        res.Headers["x-ms-request-id"] = Guid.NewGuid().ToString();
        res.Headers["x-ms-version"] = req.Headers["x-ms-version"].FirstOrDefault() ?? "2025-11-05";
        var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var full = Path.GetFullPath(Path.Combine([root, .. parts]));
        if (parts.Length == 0 || parts.Any(p => p is "." or "..") || !full.StartsWith(Path.GetFullPath(root) + Path.DirectorySeparatorChar))
        { await Error(ctx, 400, "InvalidUri", "The requested URI does not represent any resource on the server."); return; }
        var share = Path.Combine(root, parts[0]);
        string restype = req.Query["restype"].ToString(), comp = req.Query["comp"].ToString();
        bool put = HttpMethods.IsPut(req.Method);

        if (restype == "share" || restype == "directory")
        {
            if (restype == "share" && parts.Length != 1) { await Error(ctx, 400, "InvalidUri", "A share URI has one path segment."); return; }
            if (!put)
            {
                if (!Directory.Exists(share)) await Error(ctx, 404, "ShareNotFound", "The specified share does not exist.");
                else if (!Directory.Exists(full)) await Error(ctx, 404, "ResourceNotFound", "The specified resource does not exist.");
                else { DirHeaders(res, new DirectoryInfo(full)); res.StatusCode = 200; }
                return;
            }
            if (restype == "share")
            {
                if (Directory.Exists(share)) { await Error(ctx, 409, "ShareAlreadyExists", "The specified share already exists."); return; }
            }
            else if (!Directory.Exists(share)) { await Error(ctx, 404, "ShareNotFound", "The specified share does not exist."); return; }
            else if (!Directory.Exists(Path.GetDirectoryName(full))) { await Error(ctx, 404, "ParentNotFound", "The specified parent path does not exist."); return; }
            else if (Directory.Exists(full) || File.Exists(full)) { await Error(ctx, 409, "ResourceAlreadyExists", "The specified resource already exists."); return; }
            DirHeaders(res, Directory.CreateDirectory(full));
            res.StatusCode = 201;
            return;
        }

        if (parts.Length < 2) { await Error(ctx, 400, "InvalidUri", "A file URI has a share and a file name."); return; }
        if (!Directory.Exists(share)) { await Error(ctx, 404, "ShareNotFound", "The specified share does not exist."); return; }

        if (put && comp == "range")
        {
            if (!File.Exists(full)) { await Error(ctx, 404, "ResourceNotFound", "The specified resource does not exist."); return; }
            var length = new FileInfo(full).Length;
            var range = ParseRange(req.Headers["x-ms-range"].FirstOrDefault() ?? req.Headers.Range.FirstOrDefault(), length);
            if (range is not var (start, end) || end >= length) { await Error(ctx, 416, "InvalidRange", "The range specified is invalid for the current size of the resource."); return; }
            var bytes = new byte[end - start + 1];
            if (!string.Equals(req.Headers["x-ms-write"], "clear", StringComparison.OrdinalIgnoreCase))
            {
                using var body = new MemoryStream();
                await req.Body.CopyToAsync(body);
                if (body.Length != bytes.Length) { await Error(ctx, 400, "InvalidHeaderValue", "The body length does not match the range."); return; }
                bytes = body.ToArray();
                res.Headers["Content-MD5"] = Convert.ToBase64String(MD5.HashData(bytes));
            }
            await using (var fs = new FileStream(full, FileMode.Open, FileAccess.Write, FileShare.ReadWrite)) { fs.Position = start; await fs.WriteAsync(bytes); }
            FileHeaders(res, new FileInfo(full), withLength: false);
            res.Headers["x-ms-request-server-encrypted"] = "true";
            res.StatusCode = 201;
            return;
        }

        if (put)
        {
            if (!string.Equals(req.Headers["x-ms-type"], "file", StringComparison.OrdinalIgnoreCase) || !long.TryParse(req.Headers["x-ms-content-length"], out var size) || size < 0)
            { await Error(ctx, 400, "MissingRequiredHeader", "x-ms-type: file and x-ms-content-length are required."); return; }
            if (!Directory.Exists(Path.GetDirectoryName(full))) { await Error(ctx, 404, "ParentNotFound", "The specified parent path does not exist."); return; }
            if (Directory.Exists(full)) { await Error(ctx, 409, "ResourceTypeMismatch", "The specified resource type does not match the type of the resource."); return; }
            await using (var fs = new FileStream(full, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) fs.SetLength(size);
            FileHeaders(res, new FileInfo(full), withLength: false);
            res.Headers["x-ms-request-server-encrypted"] = "true";
            res.StatusCode = 201;
            return;
        }

        // GET / HEAD file
        if (!File.Exists(full)) { await Error(ctx, 404, "ResourceNotFound", "The specified resource does not exist."); return; }
        var info = new FileInfo(full);
        FileHeaders(res, info, withLength: true);
        var asked = req.Headers["x-ms-range"].FirstOrDefault() ?? req.Headers.Range.FirstOrDefault();
        if (HttpMethods.IsHead(req.Method)) { res.StatusCode = 200; return; }
        long from = 0, to = info.Length - 1;
        if (asked != null)
        {
            if (ParseRange(asked, info.Length) is not var (s, e) || s >= info.Length)
            { await Error(ctx, 416, "InvalidRange", "The range specified is invalid for the current size of the resource."); return; }
            (from, to) = (s, Math.Min(e, info.Length - 1));
            res.Headers.ContentRange = $"bytes {from}-{to}/{info.Length}";
            res.StatusCode = 206;
        }
        else res.StatusCode = 200;
        res.ContentLength = to - from + 1;
        await using var file = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        file.Position = from;
        var buf = new byte[to - from + 1];
        await file.ReadExactlyAsync(buf);
        await res.Body.WriteAsync(buf);
    }

    // "bytes=START-END" or "bytes=START-" (open end = to the end of a resource of the given length)
    static (long, long)? ParseRange(string? header, long length)
    {
        if (header == null || !header.StartsWith("bytes=")) return null;
        var se = header[6..].Split('-');
        if (se.Length != 2 || !long.TryParse(se[0], out var s)) return null;
        if (se[1].Length == 0) return (s, Math.Max(s, length - 1));
        return long.TryParse(se[1], out var e) && e >= s ? (s, e) : null;
    }

    static string ETag(DateTime t) => $"\"0x{t.Ticks:X}\"";
    static string FileTime(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);

    static void SmbHeaders(HttpResponse res, FileSystemInfo fi, string attributes)
    {
        res.Headers.ETag = ETag(fi.LastWriteTimeUtc);
        res.Headers.LastModified = fi.LastWriteTimeUtc.ToString("R");
        res.Headers["x-ms-file-attributes"] = attributes;
        res.Headers["x-ms-file-creation-time"] = FileTime(fi.CreationTimeUtc);
        res.Headers["x-ms-file-last-write-time"] = FileTime(fi.LastWriteTimeUtc);
        // The change time is copied from the last write time here, while Azure Files keeps change
        // time as a separate property.
        res.Headers["x-ms-file-change-time"] = FileTime(fi.LastWriteTimeUtc);
        // The permission key, file id and parent id are the same fixed values for every file and
        // directory here, whereas Azure Files reports each resource's own ids.
        res.Headers["x-ms-file-permission-key"] = "4066528134148476695*1";
        res.Headers["x-ms-file-id"] = "13835128424026341376";
        res.Headers["x-ms-file-parent-id"] = "0";
    }

    static void DirHeaders(HttpResponse res, DirectoryInfo di)
    {
        SmbHeaders(res, di, "Directory");
        res.Headers["x-ms-server-encrypted"] = "true";
        res.Headers["x-ms-request-server-encrypted"] = "true";
    }

    static void FileHeaders(HttpResponse res, FileInfo fi, bool withLength)
    {
        SmbHeaders(res, fi, "Archive");
        if (!withLength) return;
        res.ContentLength = fi.Length;
        res.ContentType = "application/octet-stream";
        res.Headers.AcceptRanges = "bytes";
        res.Headers["x-ms-type"] = "File";
        res.Headers["x-ms-server-encrypted"] = "true";
        // The lease state and status always say free because no leases are kept here, while Azure
        // Files reports the file's actual lease.
        res.Headers["x-ms-lease-state"] = "available";
        res.Headers["x-ms-lease-status"] = "unlocked";
    }

    static async Task Error(HttpContext ctx, int status, string code, string message)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.Headers["x-ms-error-code"] = code;
        if (HttpMethods.IsHead(ctx.Request.Method)) return;
        ctx.Response.ContentType = "application/xml";
        await ctx.Response.WriteAsync($"<?xml version=\"1.0\" encoding=\"utf-8\"?><Error><Code>{code}</Code><Message>{message}\nRequestId:{ctx.Response.Headers["x-ms-request-id"]}\nTime:{DateTime.UtcNow:O}</Message></Error>");
    }
}
