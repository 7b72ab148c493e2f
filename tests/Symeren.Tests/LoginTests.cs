using System.IO.Compression;
using Common;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Xunit;

/// <summary>
/// The "ui" collection makes xUnit run these tests one at a time with StartTests, because they all
/// drive the single shared host and its form.
/// </summary>
[Collection("ui")]
public class LoginTests
{
    readonly AldeDorHost _Host = AldeDorHost.Shared;
    /// <summary>
    /// Compiled once per run and copied into every release zip that PutRelease writes. The assembly
    /// name SymerenAI matches the entry name SymerenAI.exe.
    /// </summary>
    static readonly Lazy<byte[]> _TestApp = new(() =>
    {
        // 起動されるアプリの代わり: 引数を started.txt に書き、exit.txt ができるまで待つ
        var code = "class P { static void Main(string[] a) { System.IO.File.WriteAllText(\"started.txt\", string.Join(\" \", a)); while (!System.IO.File.Exists(\"exit.txt\")) System.Threading.Thread.Sleep(100); } }";
        using var ms = new MemoryStream();
        // Only the assembly that holds object is referenced, so the test app's source must use
        // nothing outside it.
        Assert.True(CSharpCompilation.Create("SymerenAI", new[] { CSharpSyntaxTree.ParseText(code) },
            new[] { MetadataReference.CreateFromFile(typeof(object).Assembly.Location) }, new CSharpCompilationOptions(OutputKind.ConsoleApplication)).Emit(ms).Success);
        return ms.ToArray();
    });

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with a new credential store
    /// and no local app config files.
    /// </summary>
    public LoginTests()
    {
        AldeDorHost.NewCredentialStore();
        foreach (var app in new[] { "AI", "ADMIN", "CONFIG", "MK2" }) File.Delete(Path.Combine(EnvManager.Instance.ConfigPath, AppConfig.GetAppConfigFileName(app)));
        _Host.Mark();
    }

    string VersionDir(string ver) => Path.Combine(_Host.Env.AppRootPath, "AI", ver);

    /// <summary>
    /// The release name turns dots into underscores, so "1.2.0" becomes Releases/AI/1_2_0.zip.
    /// </summary>
    static void PutRelease(string ver, bool withExe = true, string installResult = "1")
    {
        string zip = AldeDorHost.Share($"Releases/AI/{ver.Replace(".", "_")}.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
        // ZipArchiveMode.Create cannot open a file that already exists, so a leftover zip from an
        // earlier run is removed first.
        File.Delete(zip);
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        // Without the exe the zip holds only install.csx, which drives the "app not found" case.
        if (withExe) using (var s = archive.CreateEntry("SymerenAI.exe").Open()) s.Write(_TestApp.Value, 0, _TestApp.Value.Length);
        using var w = new StreamWriter(archive.CreateEntry("install.csx").Open());
        // The script reads its JSON argument, writes AppRootPath|ForceAppName to installed.txt in
        // the sandbox, and returns installResult. "0" makes the install fail.
        w.Write("var a = JsonConvert.DeserializeObject<Dictionary<string, string>>((string)Arg); File.WriteAllText(Path.Combine(a[\"sandbox\"], \"installed.txt\"), a[\"AppRootPath\"] + \"|\" + a[\"ForceAppName\"]); return " + installResult + ";");
    }

    void Login(string app, string uid, string ver, int acl = 0)
    {
        _Host.Mark();
        _Host.Post("launchApp", new { app });
        // A launch first lands on either the login page or the user register page.
        Assert.True(AldeDorHost.WaitUntil(() => _Host.Navigations.Any(n => n == _Host.Env.LoginUrl || n == _Host.Env.UserRegisterUrl)));
        // Token, email and password are built from uid, so "u-ai" gives "tk-u-ai" and "pw-u-ai".
        // The assertions further down check these values.
        _Host.Post("loggedIn", new { tk = "tk-" + uid, uid, email = uid + "@example.com", pwd = "pw-" + uid, acid = 5, acl, chg = "1", ver });
        Assert.True(_Host.Navigated(_Host.Env.ComposeLocalServerUri("login-progress.html")));
    }

    AppConfig LocalConfig() => Newtonsoft.Json.JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(Path.Combine(_Host.Env.ConfigPath, AppConfig.GetAppConfigFileName("AI"))))!;

    [Fact]
    public void LoggedInInstallsTheNewVersionStartsItAndAllowsARestartWhenItExits()
    {
        PutRelease("1.2.0");
        // Removing the installed copy forces the first login to download and install.
        if (Directory.Exists(VersionDir("1.2.0"))) Directory.Delete(VersionDir("1.2.0"), true);
        Login("AI", "u-ai", "1.2.0");

        Assert.True(_Host.Navigated(_Host.Env.ComposeLocalServerUri("update.html")));
        Assert.True(_Host.Ran("Version = 1.2.0"));
        // The zip holds two entries, the exe and install.csx, so extraction ends at 2/2.
        Assert.True(_Host.Ran("展開中 2/2"));
        Assert.True(_Host.Navigated(_Host.Env.AppSelectorUrl));
        string started = Path.Combine(VersionDir("1.2.0"), "started.txt");
        Assert.True(AldeDorHost.WaitUntil(() => File.Exists(started)));
        Assert.Equal("u-ai", File.ReadAllText(started));
        Assert.Equal($"{Path.Combine(_Host.Env.AppRootPath, "AI")}|SymerenAI.exe", File.ReadAllText(Path.Combine(VersionDir("1.2.0"), "installed.txt")));
        // The manager's window hides once the app has started.
        Assert.True(AldeDorHost.WaitUntil(() => !_Host.OnUi(() => _Host.Form.Visible)));
        var config = LocalConfig();
        Assert.Equal(("ACTIVE", "1.2.0", "1.2.0", "u-ai", "tk-u-ai"), (config.AppLoginStatus, config.LaunchVersion, config.LatestVersion, config.UserId, config.UserToken));
        Assert.Contains("\"AppLoginStatus\": \"ACTIVE\"", File.ReadAllText(AldeDorHost.Share("LaunchArgs/AI-u-ai.json")));
        Assert.Equal(("ACTIVE", "u-ai", "pw-u-ai"), (CredentialManager.GetAppLifeStatus("AI"), CredentialManager.GetUserId("AI"), CredentialManager.GetPassword("AI")));

        // 起動中は２重起動エラー
        _Host.Post("launchApp", new { app = "AI" });
        Assert.True(_Host.Ran("window.rm.util.doModal(\"２重起動エラー\""));

        // アプリが終了すると非アクティブになり、また起動できる。同じバージョンはダウンロードしない
        File.WriteAllText(Path.Combine(VersionDir("1.2.0"), "exit.txt"), "");
        Assert.True(AldeDorHost.WaitUntil(() => LocalConfig().AppLoginStatus == "INACTIVE"));
        File.Delete(started);
        // With the zip gone, the second login can only use the copy that is already installed.
        File.Delete(AldeDorHost.Share("Releases/AI/1_2_0.zip"));
        Login("AI", "u-ai", "1.2.0");
        Assert.True(AldeDorHost.WaitUntil(() => File.Exists(started)));
        Assert.DoesNotContain(_Host.Env.ComposeLocalServerUri("update.html"), _Host.Navigations);
        // exit.txt from the first run is still there, so the restarted app exits right after it
        // writes started.txt.
        File.Delete(Path.Combine(VersionDir("1.2.0"), "exit.txt"));
        File.WriteAllText(Path.Combine(VersionDir("1.2.0"), "exit.txt"), "");
        Assert.True(AldeDorHost.WaitUntil(() => LocalConfig().AppLoginStatus == "INACTIVE"));
    }

    [Fact]
    public void LoggedInFailuresShowTheErrorPageWithTheSessionCode()
    {
        // パラメータ不正
        _Host.Post("launchApp", new { app = "AI" });
        Assert.True(_Host.Navigated(_Host.Env.UserRegisterUrl));
        // A loggedIn call with no payload is the parameter error case.
        _Host.Post("loggedIn");
        Assert.True(_Host.Ran("パラメータ不正のためログインできませんでした。"));

        // インストールスクリプトが 0 を返す
        PutRelease("2.0.0", installResult: "0");
        Login("AI", "u-fail", "2.0.0");
        Assert.True(_Host.Ran("インストールスクリプトの実行が失敗しました."));
        Assert.True(_Host.Navigated(_Host.Env.ComposeLocalServerUri("error.html")));
        Assert.True(_Host.Ran(EnvManager.SessionId()));

        // exe がない
        PutRelease("2.0.1", withExe: false);
        Login("AI", "u-fail", "2.0.1");
        Assert.True(_Host.Ran("アプリが見つかりません."));

        // バージョン文字列が不正 (インストール済みのバージョンと比べるとき)
        File.WriteAllText(AldeDorHost.Share("LaunchArgs/AI-u-fail.json"), new { AppName = "AI", UserId = "u-fail", LatestVersion = "1.0.0" }.ToJson());
        CredentialManager.SetAppLifeStatus("AI", AppLifeStatus.Active.Value);
        Login("AI", "u-fail", "x.y");
        Assert.True(_Host.Ran("バージョンチェック中に例外が発生しました."));
    }

    [Fact]
    public void LoggedInTakesThePreviewVersionFromEtcd()
    {
        // etcd.json is shared with other tests, so the finally block puts the original text back.
        string etcd = AldeDorHost.Share("GlobalSettings/etcd.json"), saved = File.ReadAllText(etcd);
        File.WriteAllText(etcd, saved.Replace("\"canary_preview_ver\": \"\"", "\"canary_preview_ver\": \"3.1.0\"").Replace("\"developer_preview_ver\": \"\"", "\"developer_preview_ver\": \"3.2.0\""));
        try
        {
            Login("AI", "30001", "3.0.0", acl: 0x10);
            Assert.True(_Host.Ran("Version = 3.2.0"));
            Login("AI", "30001", "3.0.0", acl: 0x01);
            Assert.True(_Host.Ran("Version = 3.1.0"));
            // The same 0x10 flag with uid 40001 gets the canary version, so the developer preview
            // also depends on the user id.
            Login("AI", "40001", "3.0.0", acl: 0x10);
            Assert.True(_Host.Ran("Version = 3.1.0"));
            // The version sent in loggedIn is never used while a preview version applies.
            Assert.DoesNotContain(_Host.Scripts, s => s.Contains("Version = 3.0.0"));
        }
        finally { File.WriteAllText(etcd, saved); }
    }

    [Fact]
    public void LoggedInOpensTheAdminToolAndTheSettingsPage()
    {
        Login("ADMIN", "u-admin", "1.0.0");
        Assert.True(_Host.Navigated(_Host.Env.AdminToolUrl));
        Login("CONFIG", "u-conf", "1.0.0");
        Assert.True(_Host.Navigated(_Host.Env.UserSettingsUrl));
        Assert.DoesNotContain(_Host.Env.ComposeLocalServerUri("error.html"), _Host.Navigations);
    }
}
