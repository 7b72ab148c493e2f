using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Common;
using Xunit;

[Collection("ui")]
public class StartTests
{
    [Fact]
    public void StartReadsEtcdFromAzureFilesAndOpensTheAppSelectorWithTheTrayIcon()
    {
        var host = AldeDorHost.Shared;
        Assert.Equal(host.Env.AppSelectorUrl, host.Web.Navigations[0]);
        Assert.Equal("http://127.0.0.1:7071/api", EnvManager.AzFuncEndpoint);
        Assert.Equal("http://127.0.0.1:7071/nuxt", EnvManager.NuxtAppBaseUrl);
        Assert.True(Ui.Field<NotifyIcon>(host.Form, "_TrayIcon").Visible);
        string version = FileVersionInfo.GetVersionInfo(typeof(AldeDor.CMForm).Assembly.Location).FileVersion;
        Assert.Equal("せど楽マネージャー " + version, host.Form.Text);
    }

    [Fact]
    public void StartWithoutEtcdShowsServiceUnavailableAndKeepsTheSettingsEndpoints()
    {
        // Moving etcd.json aside simulates a share without it. The finally block moves it back for
        // the other tests.
        string etcd = Path.Combine(AldeDorHost.CloudData, "files", "lorlaria-fs00", "GlobalSettings", "etcd.json");
        string settings = Path.Combine(Path.GetDirectoryName(typeof(AldeDor.CMForm).Assembly.Location)!, "AldeDor.settings.json"), saved = File.ReadAllText(settings);
        // Adds AzFuncEndpoint to the settings file, so the endpoint comes from there when etcd is
        // missing.
        File.WriteAllText(settings, saved.Replace("{", "{ \"AzFuncEndpoint\": \"http://127.0.0.1:7071/api\","));
        File.Move(etcd, etcd + ".off");
        try
        {
            string tunnel = "";
            // RunProcess starts a separate manager. The callback makes the tunnel request while
            // that process runs.
            Assert.Contains("HttpSrv:> /scm/service-unavailable.html", AldeDorHost.RunProcess(_ =>
                tunnel = new HttpClient().GetStringAsync("http://localhost:1986/dev-tunnel?uid=SampleUser000000000001").Result.ToAnonType(new { bin64s = "" })!.bin64s));
            Assert.Contains("\"suc\":\"ok\"", Encoding.UTF8.GetString(Convert.FromBase64String(tunnel))); // 設定ファイルの Azure Functions に聞いた
        }
        finally { File.Move(etcd + ".off", etcd); File.WriteAllText(settings, saved); }
    }

    [Fact]
    public void CloseHidesToTheTrayAClickShowsItAndExitEnds()
    {
        var host = AldeDorHost.Shared;
        // Close only hides the form and keeps it alive.
        host.OnUi(() => { host.Form.Close(); return 0; });
        Assert.False(host.Form.IsDisposed);
        Assert.False(host.OnUi(() => host.Form.Visible));

        host.OnUi(() => AldeDorHost.Call(host.Form, "_NotifyIconMouseClick", null, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
        Assert.True(host.OnUi(() => host.Form.Visible));

        // 終了 は Application.Exit: フォームを閉じる理由を記録して取り消す (フォームは他のテストが使う)
        var exit = Ui.Field<ContextMenuStrip>(host.Form, "_ContextMenu").Items[0];
        Assert.Equal("終了", exit.Text);
        CloseReason? reason = null;
        // Cancelling keeps the shared form open. The handler is removed again before the
        // assertion.
        FormClosingEventHandler cancel = (s, e) => { reason = e.CloseReason; e.Cancel = true; };
        host.Form.FormClosing += cancel;
        host.OnUi(() => { exit.PerformClick(); return 0; });
        host.Form.FormClosing -= cancel;
        Assert.Equal(CloseReason.ApplicationExitCall, reason);
    }

    [Fact]
    public async Task LocalServerServesPagesAndTheDevelopersTunnel()
    {
        var host = AldeDorHost.Shared;
        using var http = new HttpClient();
        string root = $"http://localhost:{host.Env.LocalHttpPort}";

        var page = await http.GetAsync(host.Env.AppSelectorUrl);
        Assert.Equal("text/html", page.Content.Headers.ContentType.MediaType);
        Assert.Contains("launchApp", await page.Content.ReadAsStringAsync());
        Assert.Equal("text/css", (await http.GetAsync(host.Env.ComposeLocalServerUri("app.css"))).Content.Headers.ContentType.MediaType);
        // A file that does not exist gives 404.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.GetAsync(host.Env.ComposeLocalServerUri("none.html"))).StatusCode);
        Assert.Contains("Local server is runninng", await http.GetStringAsync(root + "/"));

        async Task<string> Tunnel(string uid)
        {
            var reply = (await http.GetStringAsync($"{root}/dev-tunnel?uid={uid}")).ToAnonType(new { bin64s = "" })!;
            return Encoding.UTF8.GetString(Convert.FromBase64String(reply.bin64s));
        }
        var user = (await Tunnel("SampleUser000000000001")).ToAnonType(new { suc = "", uid = "", ma = "", acl = 0u, chg = 0, tk = "" })!;
        Assert.Equal(("ok", "SampleUser000000000001"), (user.suc, user.uid));
        Assert.False(string.IsNullOrEmpty(user.tk));
        Assert.Equal("failed", (await Tunnel("nobody")).ToAnonType(new { suc = "" })!.suc);

        // app のパスを替えるのは開発モードだけ
        string app = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "app-" + Guid.NewGuid())).FullName;
        File.WriteAllText(Path.Combine(app, "a.txt"), "app page");
        // Outside dev mode the path request is ignored, so /app/ still gives 404.
        await http.GetAsync($"{root}/dev-tunnel-path?path={Uri.EscapeDataString(app)}");
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await http.GetAsync($"{root}/app/a.txt")).StatusCode);
        AldeDorHost.Setting("IsDevMode", true);
        // GetStringAsync throws on a status that is not a success, so this also checks the request
        // worked in dev mode.
        try { await http.GetStringAsync($"{root}/dev-tunnel-path?path={Uri.EscapeDataString(app)}"); }
        finally { AldeDorHost.Setting("IsDevMode", false); }
        Assert.Equal("app page", await http.GetStringAsync($"{root}/app/a.txt"));

        // 登録したフォルダの外は出さない; 宣言より短い本文で接続が閉じても答える
        File.WriteAllText(Path.Combine(app, "..", "outside.txt"), "outside");
        // A raw socket is used because HttpClient would collapse "/app/../" before sending.
        Assert.StartsWith("HTTP/1.1 404", Raw("GET /app/../outside.txt HTTP/1.1\r\nHost: localhost\r\n\r\n"));
        // The body claims 10 bytes but sends 3, and then the send side is closed.
        Assert.StartsWith("HTTP/1.1 200", Raw("POST /scm/app.css HTTP/1.1\r\nHost: localhost\r\nContent-Length: 10\r\n\r\nabc"));

        string Raw(string request)
        {
            using var tcp = new TcpClient("127.0.0.1", host.Env.LocalHttpPort);
            var stream = tcp.GetStream();
            // The request is ASCII, so its character count equals its byte count.
            stream.Write(Encoding.ASCII.GetBytes(request), 0, request.Length);
            // Closing the send side gives the server end of input.
            tcp.Client.Shutdown(SocketShutdown.Send);
            var status = Task.Run(() => new StreamReader(stream).ReadLine());
            // After 10 s without a status line, "no answer" makes the assertion fail with a
            // readable message.
            return status.Wait(10000) ? status.Result ?? "" : "no answer";
        }
    }

    [Fact]
    public void ASecondStartExitsWithoutASecondWindow()
    {
        AldeDorHost.RunProcess(first =>
        {
            // The second start runs in the first's working directory. It must exit within 15 s
            // while the first keeps running.
            using var second = Process.Start(new ProcessStartInfo("mono", "AldeDor.exe") { WorkingDirectory = first.StartInfo.WorkingDirectory, UseShellExecute = false })!;
            Assert.True(second.WaitForExit(15000));
            Assert.False(first.HasExited);
        });
    }
}
