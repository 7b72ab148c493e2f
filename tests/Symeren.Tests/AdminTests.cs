using System.Drawing;
using System.Net.WebSockets;
using App.Infrastructure;
using Azure.Messaging.WebPubSub;
using Common;
using Common.DataTypes;
using Common.MiviNo.Google;
using Xunit;

[Collection("ui")]
public class AdminTests
{
    readonly AldeDorHost _Host = AldeDorHost.Shared;

    public AdminTests()
    {
        AldeDorHost.NewCredentialStore();
        // ADMIN でログインして管理ツールへ
        _Host.Mark();
        _Host.Post("launchApp", new { app = "ADMIN" });
        Assert.True(AldeDorHost.WaitUntil(() => _Host.Navigations.Any(n => n == _Host.Env.LoginUrl || n == _Host.Env.UserRegisterUrl)));
        _Host.Post("loggedIn", new { tk = "tk", uid = "u-admin", email = "admin@example.com", pwd = "pw", acid = 1, acl = 0x10, chg = "1", ver = "1.0.0" });
        Assert.True(_Host.Navigated(_Host.Env.AdminToolUrl));
        _Host.Mark();
    }

    [Fact]
    public void EnterAdminToolNoticesTheUrlsAsksForTheHubAndLogsTheLogin()
    {
        int logins = AldeDorHost.Table("admin-log").Split('\n').Count(l => l.Contains("uid=u-admin"));
        _Host.Post("enterAdminTool", new { from = "" });
        Assert.True(_Host.Answered($"\"Event\":\"onNoticedUrls\",\"AppSelector\":\"{_Host.Env.AppSelectorUrl}\",\"LogViewer\":\"{_Host.Env.ComposeLocalServerUri("log-viewer.html")}\",\"BqLogViewer\":\"{_Host.Env.ComposeLocalServerUri("bq-log-viewer.html")}\""));
        Assert.True(_Host.Answered("selectWebPubSubHub"));
        Assert.True(AldeDorHost.WaitUntil(() => AldeDorHost.Table("admin-log").Split('\n').Count(l => l.Contains("uid=u-admin")) == logins + 1));

        // 管理ツールから戻ったときはハブを聞かない
        _Host.Mark();
        _Host.Post("enterAdminTool", new { from = "admintool" });
        Assert.True(_Host.Answered("onNoticedUrls"));
        Thread.Sleep(1000);
        Assert.DoesNotContain(_Host.Posted, m => m.Contains("selectWebPubSubHub"));
    }

    [Fact]
    public async Task WebPubSubConnectsRecordsPongsShowsLogLinksAndSends()
    {
        // つながらないハブでも選んだ処理は戻る
        Assert.True(Task.Run(() => WebPubSubManager.Instance.Init("u-admin", "Endpoint=http://127.0.0.1:1;AccessKey=a2V5;Version=1.0;", "symerenagent")).Wait(20000));
        Assert.False(WebPubSubManager.Instance.IsConnected);

        string etcd = File.ReadAllText(AldeDorHost.Share("GlobalSettings/etcd.json"));
        var hub = new WebPubSubServiceClient(etcd.ToAnonType(new { AzureWebPubSub = "" })!.AzureWebPubSub, "symerenagent");
        using var other = new ClientWebSocket();
        await other.ConnectAsync(hub.GetClientAccessUri(userId: "other"), default);

        _Host.Post("selectionWebPubSub", new { sel = "production" });
        var buffer = new byte[8192];
        var ping = await other.ReceiveAsync(new ArraySegment<byte>(buffer), default);
        var p = System.Text.Encoding.UTF8.GetString(buffer, 0, ping.Count).ToAnonType(new { cmd = "", from = "", id = "" })!;
        Assert.Equal(("ping", "u-admin"), (p.cmd, p.from));

        hub.SendToUser("u-admin", new { cmd = "pong", from = "other", to = "u-admin", id = p.id, mid = "m-other" }.ToJson());
        Assert.True(AldeDorHost.WaitUntil(() => WebPubSubManager.Instance.ActiveConnections().Contains("other")));

        hub.SendToUser("u-admin", new { cmd = "log-url-notify", from = "other", url = "http://127.0.0.1/log.zip?a=1&b=2" }.ToJson());
        Assert.True(_Host.Ran("download log zip from user id:other"));
        Assert.True(_Host.Ran("log.zip?a=1&amp;b=2"));
        Assert.True(_Host.Ran("document.querySelector(\"#log-user-id\").innerHTML = \"ready other\";"));

        _Host.Post("sendWsMessage", new { sub = "s1", func = "f1", data = "d1" });
        string sent = Path.Combine(AldeDorHost.CloudData, "webpubsub", "symerenagent.jsonl");
        Assert.True(AldeDorHost.WaitUntil(() => File.Exists(sent) && File.ReadAllText(sent).Contains("s1")));
        var line = File.ReadLines(sent).Last().ToAnonType(new { user = "", text = "" })!;
        var msg = line.text.ToAnonType(new { sub = "", func = "", user = "", time = "", data = "" })!;
        Assert.Equal(("u-admin", "s1", "f1", "u-admin", "d1"), (line.user, msg.sub, msg.func, msg.user, msg.data));
        Assert.True(Math.Abs((DateTime.ParseExact(msg.time, "yyyyMMdd HH:mm:ss.fff", null) - DateTime.UtcNow.AddHours(9)).TotalMinutes) < 1);

        _Host.Post("backToAppSelFromAdmin");
        Assert.True(_Host.Navigated(_Host.Env.AppSelectorUrl));
        Assert.False(WebPubSubManager.Instance.IsConnected);
    }

    [Fact]
    public void AzureFunctionLogsAreRenderedWithTheWordHighlighted()
    {
        _Host.Post("queryAzLog", new { date = "2025-01-15", func = "SCMgr", disp = false, syslog = false, word = "quota", update = 0 });
        Assert.True(_Host.Ran("document.querySelector(\"#azlog-window\").className = \"azlog-pannel-visible\";"));
        Assert.True(_Host.Ran("#azlog-body"));
        string body = _Host.Scripts.Last(s => s.Contains("#azlog-body"));
        Assert.Contains("SCMgr - 2025-01-15T00:00:00Z", body);
        Assert.Contains("20250115 09:10:04.000JST(Lv:3) [SCMgr] <span style=\\\"background-color: yellow; font-weight: bold;\\\">quota</span> exceeded", body);
        Assert.DoesNotContain("CLILOG", body);
        // 同じ秒の行もミリ秒で新しい順
        Assert.InRange(body.IndexOf("20250115 09:10:03.234JST"), 0, body.IndexOf("20250115 09:10:03.123JST"));

        // 表示フィルタ: 語を含む行だけ; syslog: [ で始まらない行も
        _Host.Mark();
        _Host.Post("queryAzLog", new { date = "2025-01-15", func = "SCMgr", disp = true, syslog = true, word = "tunnel", update = 1 });
        Assert.True(_Host.Ran("#azlog-body"));
        body = _Host.Scripts.Last(s => s.Contains("#azlog-body"));
        Assert.Contains("CLILOG", body);
        Assert.DoesNotContain("quota", body);

        // 不正な入力は無視
        _Host.Mark();
        _Host.Post("queryAzLog", new { date = "", func = "SCMgr" });
        _Host.Post("queryNuxtLog", new { date = "2025-01-15", func = "" });
        _Host.Post("searchLogFromQr", new { code = "too-short" });
        Thread.Sleep(1000);
        Assert.Empty(_Host.Scripts);
    }

    [Fact]
    public void NuxtLogsAreColouredBySeverityAndCachedPerDay()
    {
        _Host.Post("queryNuxtLog", new { date = "2025-01-15", func = "SedWebApp", disp = false, word = "slow", upload = 0 });
        Assert.True(_Host.Ran("document.querySelector(\"#nuxtlog-window\").className = \"nuxtlog-pannel-visible\";"));
        Assert.True(_Host.Ran("#nuxtlog-body"));
        string body = _Host.Scripts.Last(s => s.Contains("#nuxtlog-body"));
        Assert.Contains("background-color: rgba(255, 255, 235, 1);", body);
        Assert.Contains("background-color: rgba(255, 235, 235, 1);", body);
        Assert.Contains("yellow; font-weight: bold;\\\">slow</span>", body);
        string cache = Path.Combine(_Host.Env.UserDataPath, "ADMIN", "NuxtLog", "2025-01-15-nuxtlog.json");
        Assert.True(File.Exists(cache));

        // 過ぎた日はキャッシュから
        File.WriteAllText(cache, "[]");
        _Host.Mark();
        _Host.Post("queryNuxtLog", new { date = "2025-01-15", func = "SedWebApp", disp = false, word = "", upload = 0 });
        Assert.True(_Host.Ran("#nuxtlog-body"));
        Assert.DoesNotContain("rgba", _Host.Scripts.Last(s => s.Contains("#nuxtlog-body")));
        File.Delete(cache);

        // 今日は前回の差分を足す (重なった分は 1 つ); 過ぎた日を見ても差分の起点は変わらない
        string today = DateTime.UtcNow.AddHours(9).ToString("yyyy-MM-dd"), info = Path.Combine(Path.GetDirectoryName(cache)!, "QueryInfo.json");
        foreach (var date in new[] { today, today, "2025-02-01" })
        {
            string last = File.Exists(info) ? File.ReadAllText(info) : "";
            _Host.Mark();
            _Host.Post("queryNuxtLog", new { date, func = "SedWebApp", disp = false, word = "slow", upload = 0 });
            Assert.True(_Host.Ran("#nuxtlog-body"));
            if (date == today) Assert.Single(System.Text.RegularExpressions.Regex.Matches(_Host.Scripts.Last(s => s.Contains("#nuxtlog-body")), "slow</span>"));
            else Assert.Equal(last, File.ReadAllText(info));
        }
        File.Delete(Path.Combine(Path.GetDirectoryName(cache)!, "2025-02-01-nuxtlog.json"));
    }

    [Fact]
    public void QrCodeFindsTheUsersLogsWithSourceLinks()
    {
        string code = UTL.GetDateCode(new DateTime(2025, 1, 15, 1, 0, 0)) + "SampleUser000000000001";
        _Host.Post("searchLogFromQr", new { code });
        Assert.True(_Host.Ran("#nuxtlog-body"));
        string body = _Host.Scripts.Last(s => s.Contains("#nuxtlog-body"));
        Assert.Contains("_git/SymerenAppManager?path=%2FAldeDor%2FFoo.cs&amp;version=GBdevelop&amp;line=12", body);
        Assert.Contains("Bar.cs 40", body);
        Assert.DoesNotContain("Launcher.cs", body);
    }

    [Fact]
    public void BigQueryLogViewerShowsFiltersAndOpensTheItems()
    {
        var task = Guid.NewGuid();
        var item = new MarketItemInfo { Name = "テスト商品 <b>1</b>", Url = "http://127.0.0.1/item/1", History = "TL", TaskId = task };
        var entry = new BQLogEntry { TaskId = task, Id = item.Id, Asin = "B0TEST0001", Item = item, AiAnswers = new() { new(0.0125m, 100, 20, 30) } };
        // サブアプリと同じく SdLog から共有メモリロガーを経て BigQuery app-log へ
        _ = SdLog.Info("[PriceScouterItem]", entry);
        Assert.True(AldeDorHost.WaitUntil(() => { MemMappedLogger.Instance.FlushLogs(); return AldeDorHost.Table("app-log").Contains("B0TEST0001"); }));

        _Host.Post("enterBqLogViewer");
        Assert.True(AldeDorHost.WaitUntil(() => _Host.OnUi(() => _Host.Form.Size) == new Size(1600, 960)));
        string day = DateTime.UtcNow.AddHours(9).ToString("yyyy-MM-dd");
        _Host.Post("queryBqLog", new { day, forceQuery = true });
        Assert.True(_Host.Ran("document.querySelector(\"#spinner-frame\").className = \"spinner-frame\";"));
        string table = _Host.Scripts.Last(s => s.Contains("#tableView"));
        Assert.Contains("<strong>B0TEST0001</strong>", table);
        Assert.Contains($"<td>{System.Net.WebUtility.HtmlEncode(item.Name)}</td>", table); // 名前の <b> は文字のまま
        Assert.Contains("<strong>$0.0125</strong>", table);

        _Host.Mark();
        _Host.Post("filterPerTask", new { code = "return es.Any(e => e.Asin == \"B0TEST0001\");" });
        Assert.True(_Host.Ran("Hit:1件"));
        _Host.Post("filterPerTask", new { code = "return false;" });
        Assert.True(_Host.Ran("Hit:0件"));
        _Host.Post("filterEntryInside", new { code = "return et.Item.Name.StartsWith(\"テスト\");", eid = task.ToString() });
        Assert.True(_Host.Ran("フィルタ結果: 1 件"));
        Assert.Contains("http://127.0.0.1/item/1", _Host.Scripts.Last(s => s.Contains("#entries-view")));

        string opened = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, "xdg-open.log");
        _Host.Post("openBrowser", new { tid = task.ToString(), id = item.Id.ToString() });
        Assert.True(AldeDorHost.WaitUntil(() => File.Exists(opened) && File.ReadAllText(opened).Contains("http://127.0.0.1/item/1")));

        // 不正な引数は記録するだけ
        _Host.Post("openBrowser", new { tid = Guid.NewGuid().ToString(), id = "x" });
        _Host.Post("filterEntryInside", new { code = "", eid = "" });
        _Host.Post("queryBqLog", new { day = "" });

        // キャッシュ: BigQuery が空でも同じ日は保存したファイルから
        File.Delete(AldeDorHost.Table("app-log", path: true));
        _Host.Mark();
        _Host.Post("queryBqLog", new { day, forceQuery = false });
        Assert.True(_Host.Ran("B0TEST0001"));

        _Host.Post("backToToolMenu");
        Assert.True(_Host.Navigated(_Host.Env.AdminToolUrl + "?from=admintool"));
        Assert.Equal(new Size(1024, 960), _Host.OnUi(() => _Host.Form.Size));
    }

    [Fact]
    public void AdminLogBoxShowsLogsOnlyWhileAdminIsSelected()
    {
        CsHelper.Print("hello admin", ConsoleColor.Red);
        _ = SdLog.Warn("sdlog line");
        CsHelper.Print("a && {\"cmd\":'x'}");
        CsHelper.ShowLog(true);
        Assert.True(_Host.Ran("pel.textContent = \"hello admin\";"));
        Assert.True(_Host.Ran("pel.style.color = 'red';"));
        Assert.True(_Host.Ran("pel.textContent = \"sdlog line\";"));
        // 一度だけ JavaScript の文字列に; 同じページで何度でも動くようにブロックの中で
        Assert.True(_Host.Ran("pel.textContent = \"a && {\\\"cmd\\\":'x'}\";"));
        Assert.All(_Host.Scripts.Where(js => js.Contains("logbox")), js => Assert.Matches(@"^\{[\s\S]*\}$", js));
        Assert.True(_Host.Ran("document.querySelector(\"#fukidashi\").className = \"fukidashi visible\";"));

        _Host.Post("launchApp", new { app = "MK2" });
        Assert.True(AldeDorHost.WaitUntil(() => _Host.Navigations.Any(n => n == _Host.Env.UserRegisterUrl)));
        _Host.Mark();
        CsHelper.Print("not shown");
        CsHelper.ShowLog(false);
        Thread.Sleep(1000);
        Assert.Empty(_Host.Scripts);
    }

    [Fact]
    public void SymerenAIPackBuildsTheReleaseZipForAnAdminOnly()
    {
        string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pack-" + Guid.NewGuid())).FullName;
        Directory.CreateDirectory(Path.Combine(dir, "app", "lib"));
        Directory.CreateDirectory(Path.Combine(dir, "js"));
        foreach (var f in new[] { "app/SymerenAI.exe", "app/lib/a.dll", "setup.csx", "js/index.html" }) File.WriteAllText(Path.Combine(dir, f), f);
        File.WriteAllText(Path.Combine(dir, "ver.txt"), "1.2.3\n");
        string good = Path.Combine(dir, "pack.json"), bad = Path.Combine(dir, "bad.json"), zip = Path.Combine(dir, "1_2_3.zip");
        File.WriteAllText(good, new { appPath = Path.Combine(dir, "app"), csPath = Path.Combine(dir, "setup.csx"), jsPath = Path.Combine(dir, "js"), verPath = Path.Combine(dir, "ver.txt") }.ToJson());
        File.WriteAllText(bad, new { appPath = "a" }.ToJson());
        var texts = new List<string>();
        using (Ui.AnswerOn(_Host.Form, texts, Ui.File(good), Ui.File(bad), Ui.Answer("OK"), Ui.Answer("OK")))
        {
            _Host.Post("openSymerenAIPack");
            Assert.True(_Host.Ran($"[package] {zip} (version 1.2.3)"));
            _Host.Post("openSymerenAIPack");
            Assert.True(AldeDorHost.WaitUntil(() => { lock (texts) return texts.Contains("Invalid JSON file format."); }));

            var configs = Ui.Field<Dictionary<string, AppConfig>>(_Host.Form, "_AppConfig");
            configs.Remove("ADMIN");
            _Host.Post("openSymerenAIPack");
            Assert.True(AldeDorHost.WaitUntil(() => { lock (texts) return texts.Contains("管理者権限がありません."); }));
        }
        using var entries = System.IO.Compression.ZipFile.OpenRead(zip);
        Assert.Equal(new[] { "SymerenAI.exe", "install.csx", "lib/a.dll", "www/index.html" }, entries.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal("setup.csx", new StreamReader(entries.GetEntry("install.csx")!.Open()).ReadToEnd());
    }
}
