using System.Collections.Concurrent;
using System.Dynamic;
using AldeDor.App.Infrastructure;
using App.Infrastructure;
using Common;
using Common.MiviNo.Az;
using Common.MiviNo.Google;
using Xunit;

/// <summary>
/// Shares the one form with the other UI tests, which therefore run one at a time.
/// </summary>
[Collection("ui")]
public class InfrastructureTests
{
    readonly AldeDorHost _Host = AldeDorHost.Shared;

    /// <summary>
    /// Uploads need the bucket folder to exist; xUnit builds the class anew for every test, so this
    /// runs before each.
    /// </summary>
    public InfrastructureTests() => Directory.CreateDirectory(Path.Combine(AldeDorHost.CloudData, "gcs", "symeren-bucket"));

    [Fact]
    public async Task ScriptsReachTheClientManagerThroughCsHelper()
    {
        // A fresh store keeps credentials written by other tests out of GetFromCredentialManager.
        AldeDorHost.NewCredentialStore();
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "script-" + Guid.NewGuid())).FullName;
        Directory.CreateDirectory(Path.Combine(dir, "src", "sub"));
        // The sizes 4 and 2 bytes go into the expected fingerprint below.
        File.WriteAllText(Path.Combine(dir, "src", "a.dll"), "1234");
        File.WriteAllText(Path.Combine(dir, "src", "b.exe"), "12");
        File.WriteAllText(Path.Combine(dir, "src", "sub", "c.txt"), "c");
        string script = """
            var dir = (string)Arg;
            CsHelper.Print("from script");
            CsHelper.ShowLog(true);
            using (var dom = CsHelper.GetDynamicDOM()) dom["#upd-information"].innerHTML = "script dom";
            CsHelper.CopyDirectory(Path.Combine(dir, "src"), Path.Combine(dir, "copy"));
            CsHelper.SetCredentialManager("AI", "note", "from script");
            var up = CsHelper.UploadToAzFS("Scripts/note.txt", "uploaded by script");
            var (ok, text) = CsHelper.DownloadFromAzFS("Scripts/note.txt");
            var info = CsHelper.GetAzFSObjectInfo("Scripts/note.txt");
            var url = CsHelper.UploadToGCS("symeren-bucket", "scripts/a.dll", Path.Combine(dir, "src", "a.dll"));
            return string.Join("|", up, ok, text, info.Item1, info.Item2, CsHelper.GetFromCredentialManager("AI", "note"), CsHelper.GetDirectoryFingerprint(Path.Combine(dir, "copy")), url);
            """;
        // dir becomes Arg, which the script casts back to string.
        var result = (string)await CsScript.RunCsScriptAsync(script, dir);

        // MD5 of "name,size" entries joined by "|": a.dll is 4 bytes and b.exe is 2. c.txt counts
        // in neither fingerprint, so the folder holding only c.txt gives "".
        string fingerprint = "a.dll,4|b.exe,2".ToMD5();
        // The values follow the order of the script's string.Join.
        Assert.Equal($"True|True|uploaded by script|True|200|from script|{fingerprint}|https://storage.googleapis.com/symeren-bucket/scripts/a.dll", result);
        Assert.Equal("c", File.ReadAllText(Path.Combine(dir, "copy", "sub", "c.txt")));
        Assert.Equal("1234", File.ReadAllText(Path.Combine(AldeDorHost.CloudData, "gcs", "symeren-bucket", "scripts", "a.dll")));
        // The script's DOM write reaches the page as a script run.
        Assert.True(_Host.Ran("script dom"));
        Assert.Equal("", CsHelper.GetDirectoryFingerprint(Path.Combine(dir, "src", "sub")));
    }

    [Fact]
    public void LoggerPushesRecordsToBigQueryInOrderOnceEach()
    {
        var logger = MemMappedLogger.Instance;
        string run = Guid.NewGuid().ToString("N");
        var before = DateTime.UtcNow.AddSeconds(-1);
        // フラッシュ上限 (120 KB) を超えると自動で送る
        for (int i = 0; i < 300; i++) logger.WriteLog($"{{\"run\":\"{run}\",\"n\":{i},\"pad\":\"{new string('x', 500)}\"}}");
        // The row stores the record as a JSON string, so its quotes appear escaped in the file.
        Assert.True(AldeDorHost.WaitUntil(() => AldeDorHost.Table("app-log").Contains($"\"run\\\":\\\"{run}\\\",\\\"n\\\":0,")));

        // FlushLogs と セッション終了で残りも
        logger.WriteLog($"{{\"run\":\"{run}\",\"n\":300}}");
        // Calls the handler directly, as a logoff would.
        AldeDorHost.Call(_Host.Form, "OnSessionEnding", null, new Microsoft.Win32.SessionEndingEventArgs(Microsoft.Win32.SessionEndReasons.Logoff));
        // Each poll flushes again, so whatever is still buffered is sent.
        Assert.True(AldeDorHost.WaitUntil(() => { logger.FlushLogs(); return AldeDorHost.Table("app-log").Contains($"\\\"n\\\":300}}"); }));

        // 同じプロセスのクライアントとしてつないでも同じバッファに書く
        logger.InitClient();
        logger.WriteLog($"{{\"run\":\"{run}\",\"n\":301}}");
        Assert.True(AldeDorHost.WaitUntil(() => { logger.FlushLogs(); return AldeDorHost.Table("app-log").Contains($"\\\"n\\\":301}}"); }));

        // Filtering on run leaves out rows written by other tests.
        var rows = AldeDorHost.Table("app-log").Split('\n').Where(l => l.Contains(run)).Select(l => l.ToAnonType(new { ts = DateTime.MinValue, js = "" })!).ToList();
        // Exactly 0..301 in order: a lost, repeated or reordered record fails this.
        Assert.Equal(Enumerable.Range(0, 302), rows.Select(r => r.js.ToAnonType(new { n = 0 })!.n));
        // Every timestamp lies between just before the first write and now.
        Assert.All(rows, r => Assert.InRange(r.ts, before, DateTime.UtcNow.AddSeconds(1)));

        // 送れなかった分はバッファに戻り、次のフラッシュで送られる
        string table = AldeDorHost.Table("app-log", path: true);
        var console = Console.Out;
        var output = new StringWriter();
        File.Move(table, table + ".off");
        // A folder at the table's path makes the table unwritable; the failed send is expected to
        // name that path on the console.
        Directory.CreateDirectory(table); // 書けない表
        // Synchronized because the logger may write from its own thread.
        Console.SetOut(TextWriter.Synchronized(output));
        try
        {
            logger.WriteLog($"{{\"run\":\"{run}\",\"n\":302}}");
            Assert.True(AldeDorHost.WaitUntil(() => { logger.FlushLogs(); return output.ToString().Contains(table); }));
        }
        finally
        {
            // Restored even if the wait fails, so the table is writable again for the check below
            // and for later tests.
            Console.SetOut(console);
            Directory.Delete(table);
            File.Move(table + ".off", table);
        }
        // n=302 can only arrive now if the failed batch went back into the buffer.
        Assert.True(AldeDorHost.WaitUntil(() => { logger.FlushLogs(); return AldeDorHost.Table("app-log").Contains($"\\\"n\\\":302}}"); }));
    }

    [Fact]
    public async Task IpcExchangesPayloadsAndExtraBytesBothWaysAndRetriesABusySlot()
    {
        // BlockingCollection lets each side wait up to 5 s for a message with TryTake.
        var atHost = new BlockingCollection<(string, byte[])>();
        var atClient = new BlockingCollection<(string, byte[])>();
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ipc-" + Guid.NewGuid())).FullName;
        // For "fails" the handler throws inside Add's argument, so nothing is added; the host must
        // still take the next message.
        await using var host = EasyIPC.NewHost(dir, (p, e) => atHost.Add(p.Contains("fails") ? throw new InvalidOperationException(p) : (p, e)));
        // The client finds the host by its Suffix.
        await using var client = EasyIPC.NewClient(host.Suffix, (p, e) => atClient.Add((p, e)));

        Assert.True(host.Enqueue(new { cmd = "to-client", n = 1 }, new byte[] { 1, 2, 3 }));
        Assert.True(host.Enqueue(new { cmd = "to-client", n = 2 }));  // 前の書き込みが読まれるまで待って再試行
        Assert.True(client.Enqueue(new { cmd = "fails" })); // 受け手の処理が失敗しても次を受ける
        Assert.True(client.Enqueue(new { cmd = "to-host" }, System.Text.Encoding.UTF8.GetBytes("日本語")));

        Assert.True(atClient.TryTake(out var first, 5000));
        Assert.Equal("{\"cmd\":\"to-client\",\"n\":1}", first.Item1);
        Assert.Equal(new byte[] { 1, 2, 3 }, first.Item2);
        Assert.True(atClient.TryTake(out var second, 5000));
        Assert.Equal("{\"cmd\":\"to-client\",\"n\":2}", second.Item1);
        // A message sent without extra bytes arrives with null, not an empty array.
        Assert.Null(second.Item2);
        // The host's first item is "to-host", which shows the failing message left nothing behind.
        Assert.True(atHost.TryTake(out var back, 5000));
        Assert.Equal("{\"cmd\":\"to-host\"}", back.Item1);
        Assert.Equal("日本語", System.Text.Encoding.UTF8.GetString(back.Item2));

        // 同じプロセスのほかの IPC を閉じても動く
        EasyIPC.NewHost(Directory.CreateDirectory(dir + "-2").FullName).Dispose();
        // Disposing the other host must leave this pair working.
        Assert.True(host.Enqueue(new { cmd = "after" }));
        Assert.True(atClient.TryTake(out var after, 5000));
        Assert.Equal("{\"cmd\":\"after\"}", after.Item1);
    }

    [Fact]
    public async Task RemoteBrowserControllerStartsAnswersAndShutsDown()
    {
        var api = RmRBCAPI.Instance;
        // The controller's path is five folders above the test output.
        AldeDorHost.Setting("RmRBCPath", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/RmRBC/bin/Debug/net48/RmRBC.exe")));
        // The IPC files go into ConfigPath so their removal can be checked after ShutDown.
        Environment.SetEnvironmentVariable("RMRBC_IPC_DIR", _Host.Env.ConfigPath);

        Assert.Equal(RBCResultStatus.Ok, await api.GetReady());
        // Asking again while the controller is already ready gives Error.
        Assert.Equal(RBCResultStatus.Error, await api.GetReady());
        Assert.Equal(RBCResultStatus.Ok, await api.Navigate("http://127.0.0.1/page"));
        Assert.Equal((RBCResultStatus.Ok, "42"), await api.ExecJs("42;"));
        // A one-unit timeout against the slow page gives Error.
        Assert.Equal(RBCResultStatus.Error, await api.Navigate("http://127.0.0.1/slow", timeout: 1));
        // An empty script gives Error with an empty result.
        Assert.Equal((RBCResultStatus.Error, ""), await api.ExecJs(""));
        Assert.Equal(RBCResultStatus.Ok, await api.ShutDown());
        // ShutDown leaves no rm_easy_ipc_* files behind.
        Assert.Empty(Directory.GetFiles(_Host.Env.ConfigPath, "rm_easy_ipc_*"));
    }

    [Fact]
    public async Task SharedHelpersWorkAgainstTheStandIns()
    {
        var bq = new BQHelper();
        dynamic item = new ExpandoObject();
        item.amazon = new { Asin = "B0HELPER01" };
        // The item is an ExpandoObject so it can be found again by amazon.Asin.
        Assert.True(bq.InsertObjects(new() { new("id-1", "2025-01-15T00:00:00Z", "data", (ExpandoObject)item) }));
        Assert.True(bq.InsertJson(new() { new("id-2", "2025-01-15T00:00:01Z", "info", "{\"k\":\"v\"}") }));
        Assert.True(bq.InsertDevelopLog(new() { new { dev = "line" } }));
        Assert.Contains("{\\\"dev\\\":\\\"line\\\"}", AldeDorHost.Table("develop-log"));
        var found = bq.QueryObjectsByAsin("B0HELPER01")!;
        Assert.Contains(found, d => ((IDictionary<string, object>)d).ContainsKey("amazon") && d.amazon.Asin == "B0HELPER01");
        // No match gives null, not an empty list.
        Assert.Null(bq.QueryObjectsByAsin("not-an-asin"));

        Assert.Equal((true, 200), GCSHelper.UploadObject("symeren-bucket", "helpers/o.json", new { name = "obj", n = 3 }));
        // The anonymous object serves only as the type to read into.
        Assert.Equal((true, 200, 3), GCSHelper.DownloadObject("symeren-bucket", "helpers/o.json", new { name = "", n = 0 }) is var t ? (t.success, t.status, t.data.n) : default);
        Assert.Equal("obj", GCSHelper.DownloadObject<Dictionary<string, object>>("symeren-bucket", "helpers/o.json").data["name"]);
        // The stored JSON is indented, hence the space after the colon.
        Assert.Contains("\"n\": 3", GCSHelper.DownloadAsString("symeren-bucket", "helpers/o.json").data);
        Assert.Equal((byte)'{', GCSHelper.DownloadAsBinary("symeren-bucket", "helpers/o.json").data[0]);
        Assert.Equal("helpers/o.json", GCSHelper.FetchObject("symeren-bucket", "helpers/o.json").obj.Name);
        // A missing object returns (false, 404) rather than throwing.
        Assert.Equal((false, 404), GCSHelper.FetchObject("symeren-bucket", "helpers/none.json") is var f ? (f.success, f.status) : default);

        var (ok, code, settings) = await AzFSHelper.DownloadAnonymousObject("GlobalSettings/admin-tool-setting.json", new { AzTenantId = "" });
        Assert.Equal((true, 200, "22222222-2222-2222-2222-222222222222"), (ok, code, settings!.AzTenantId));
        Assert.Equal((false, 404), await AzFSHelper.DownloadAnonymousObject("GlobalSettings/none.json", new { a = "" }) is var n ? (n.Item1, n.Item2) : default);
        var info = await AzFSHelper.GetObjectInfo("GlobalSettings/etcd.json");
        Assert.True(info.Item1);
        // Item3 is text that holds the object's ContentLength.
        Assert.Contains("ContentLength", info.Item3);
        Assert.Equal((false, 404), await AzFSHelper.GetObjectInfo("GlobalSettings/none.json") is var g ? (g.Item1, g.Item2) : default);
    }
}
