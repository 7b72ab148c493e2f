using System.IdentityModel.Tokens.Jwt;
using System.IO.Compression;
using Common;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Xunit;

[Collection("ui")]
public class LaunchTests
{
    readonly AldeDorHost _Host = AldeDorHost.Shared;
    /// <summary>
    /// A fixed salt keeps the expected hash below constant.
    /// </summary>
    const string Salt = "AAECAwQFBgcICQoLDA0ODw==";

    public LaunchTests()
    {
        // Each test starts with a new store, no local configs, and only its own page traffic.
        AldeDorHost.NewCredentialStore();
        foreach (var app in new[] { "AI", "ADMIN", "CONFIG", "MK2" }) File.Delete(LocalConfig(app));
        _Host.Mark();
    }

    static string LocalConfig(string app) => Path.Combine(EnvManager.Instance.ConfigPath, AppConfig.GetAppConfigFileName(app));

    /// <summary>
    /// Creates the share's parent folders first.
    /// </summary>
    static void PutShare(string path, string text) =>
        File.WriteAllText(Directory.CreateDirectory(Path.GetDirectoryName(AldeDorHost.Share(path))!).FullName + "/" + Path.GetFileName(path), text);

    /// <summary>A user whose config is in Azure Files and whose status is Active (the normal login case)</summary>
    void ActiveUser(string app, string uid, object? config = null)
    {
        CredentialManager.SetUserId(app, uid);
        CredentialManager.SetAppLifeStatus(app, AppLifeStatus.Active.Value);
        // The default config's Acid is 7, the accountId that userSettingInfo sends back.
        PutShare($"LaunchArgs/{app}-{uid}.json", (config ?? new { AppName = app, UserId = uid, Email = uid + "@example.com", Acid = 7 }).ToJson());
    }

    [Fact]
    public void LaunchAppOnFirstLaunchOpensRegistration()
    {
        // A lower-case name still sets the status under "AI".
        _Host.Post("launchApp", new { app = "ai" });
        Assert.True(_Host.Navigated(_Host.Env.UserRegisterUrl));
        Assert.Equal("NONE", CredentialManager.GetAppLifeStatus("AI"));
    }

    [Fact]
    public void LaunchAppBranches()
    {
        // 空のアプリ名は無視
        _Host.Post("launchApp", new { app = "" });
        // An ignored message leaves nothing to wait for, so a fixed pause comes before checking
        // that nothing happened.
        Thread.Sleep(1000);
        Assert.Empty(_Host.Navigations);

        // Azure Files の設定があり Active: ログイン画面、ローカルファイルは置き換え
        ActiveUser("AI", "u-active");
        File.WriteAllText(LocalConfig("AI"), new { AppName = "AI", UserId = "u-local" }.ToJson());
        _Host.Post("launchApp", new { app = "AI" });
        Assert.True(_Host.Navigated(_Host.Env.LoginUrl));
        // The config from Azure Files wins, and the local file is removed.
        Assert.False(File.Exists(LocalConfig("AI")));

        // 0.7 のローカル設定でステータスなし: 移行してログイン画面
        AldeDorHost.NewCredentialStore();
        // Marks again so the earlier login page does not count.
        _Host.Mark();
        CredentialManager.SetPwd("u-old", "old-pass");
        File.WriteAllText(LocalConfig("AI"), new { AppName = "AI", UserId = "u-old" }.ToJson());
        _Host.Post("launchApp", new { app = "AI" });
        Assert.True(_Host.Navigated(_Host.Env.LoginUrl));
        // The old password and user id move to the app's entries, and the status becomes ACTIVE.
        Assert.Equal(("old-pass", "u-old", "ACTIVE"), (CredentialManager.GetPassword("AI"), CredentialManager.GetUserId("AI"), CredentialManager.GetAppLifeStatus("AI")));
    }

    [Fact]
    public void LaunchAppInPatchModeRunsThePatchOnce()
    {
        // The id in parentheses reaches the patch as patch_id.
        ActiveUser("AI", "u-patch", new { AppName = "AI", UserId = "u-patch", ServiceControl = "PATCH_REQUIRED(p1)" });
        // The patch file is found by app and user id.
        PutShare("Patches/patch-AI-u-patch.csx",
            "var a = JsonConvert.DeserializeObject<Dictionary<string, string>>((string)Arg); CsHelper.SetCredentialManager(\"SYSTEM\", \"patch\", $\"done({a[\"patch_id\"]})\"); return a[\"uid\"];");
        _Host.Post("launchApp", new { app = "AI" });
        Assert.True(_Host.Navigated(_Host.Env.PatchModeUrl));
        Assert.True(_Host.Ran("パッチの実行が終わりました"));
        Assert.Equal("done(p1)", CredentialManager.GetRaw("SYSTEM", "patch"));

        // 適用済み: 通常のログイン
        _Host.Mark();
        _Host.Post("launchApp", new { app = "AI" });
        // The same patch id a second time goes straight to the login page, so the patch runs only
        // once.
        Assert.True(_Host.Navigated(_Host.Env.LoginUrl));

        // パッチがない
        _Host.Mark();
        // A new id with no patch file on the share.
        ActiveUser("AI", "u-patch", new { AppName = "AI", UserId = "u-patch", ServiceControl = "PATCH_REQUIRED(p2)" });
        File.Delete(AldeDorHost.Share("Patches/patch-AI-u-patch.csx"));
        _Host.Post("launchApp", new { app = "AI" });
        Assert.True(_Host.Ran("パッチが見つかりません"));
    }

    [Fact]
    public void GeneratePwdAndJwtHashThePasswordAndSignTheLogin()
    {
        _Host.Post("generatePwd", new { salt = Salt, pwd = "パスワード1", uid = "u1", mail = "u1@example.com", gid = "g1" });
        Assert.True(_Host.Answered("registerUser"));
        var reg = _Host.Posted.First(m => m.Contains("registerUser")).ToAnonType(new { payload = "", uid = "", mail = "" })!;
        // PBKDF2-SHA256, 100 000 回, 32 バイト (Python hashlib で求めた値)
        Assert.Equal(("uNSrfA6cnd4eCeYodgKOT0h9wH3YA83Wb8O//wspb0E=", "u1", "u1@example.com"), (reg.payload, reg.uid, reg.mail));

        _Host.Post("generateJwt", new { salt = Salt, pwd = "パスワード1", uid = "u1", gid = "g1", challenge = "ch", aid = "a1" });
        Assert.True(_Host.Answered("tryLogin"));
        string jwt = _Host.Posted.First(m => m.Contains("tryLogin")).ToAnonType(new { payload = "" })!.payload;
        // Validating with the registered hash as the HMAC key proves the login was signed with
        // that hash.
        var principal = new JwtSecurityTokenHandler().ValidateToken(jwt, new TokenValidationParameters
        {
            IssuerSigningKey = new SymmetricSecurityKey(Convert.FromBase64String(reg.payload)),
            ValidateIssuer = false, ValidateAudience = false,
        }, out var token);
        Assert.Equal(SecurityAlgorithms.HmacSha256, ((JwtSecurityToken)token).Header.Alg);
        Assert.Equal(new[] { "u1", "g1", "ch", "a1" }, new[] { "uid", "gid", "challenge", "aid" }.Select(c => principal.FindFirst(c)!.Value));
    }

    [Fact]
    public void GenerateRejectsEmptyPayloadAndShortSalt()
    {
        // With no payload, generatePwd answers errorRegister and generateJwt answers errorLogin.
        _Host.Post("generatePwd");
        _Host.Post("generateJwt");
        // Too short a salt gives the SALT message and a second errorRegister.
        _Host.Post("generatePwd", new { salt = "AAECAwQFBgcICQoLDA0O", pwd = "p", uid = "u", mail = "m", gid = "g" });
        Assert.True(_Host.Answered("errorLogin"));
        Assert.True(_Host.Answered("SALT不正値のため処理できません."));
        Assert.Equal(2, _Host.Posted.Count(m => m.Contains("errorRegister")));
        // 処理の例外は記録される
        _Host.Post("generatePwd", new { salt = "not-base64", pwd = "p", uid = "u", mail = "m", gid = "g" });
        Assert.True(AldeDorHost.WaitUntil(() => { App.Infrastructure.MemMappedLogger.Instance.FlushLogs(); return AldeDorHost.Table("app-log").Contains("Error processing message type 'generatePwd'"); }));
    }

    [Fact]
    public void LoginInformationSettingsAndPasswordRecoveryUseTheSelectedApp()
    {
        ActiveUser("AI", "u-info");
        CredentialManager.SetPassword("AI", "pw-info");
        _Host.Post("launchApp", new { app = "AI" });
        Assert.True(_Host.Navigated(_Host.Env.LoginUrl));

        _Host.Post("getInformation");
        _Host.Post("getUserSettingInfo");
        // getInformation fills in the selected app's saved user id and password.
        Assert.True(_Host.Answered("\"type\":\"loginFill\",\"payload\":\"u-info\",\"pwd\":\"pw-info\""));
        Assert.True(_Host.Answered("\"type\":\"userSettingInfo\",\"userId\":\"u-info\",\"accountId\":7,\"email\":\"u-info@example.com\""));

        _Host.Post("passwordRecovery", new { gid = "g 1", uid = "u&1", ma = "a+b@example.com" });
        // Each query value is URL-encoded, in the order uid, gid, ma.
        Assert.True(_Host.Navigated(_Host.Env.PasswordRecovery + "?uid=u%261&gid=g%201&ma=a%2Bb%40example.com"));
    }

    [Fact]
    public void AppSelectorShowsTheAdminToolOnlyOnAnAdminMachine()
    {
        _Host.Post("appSelectorOpened");
        // A message that shows nothing leaves no script to wait for, so a fixed pause comes first.
        Thread.Sleep(1000);
        Assert.DoesNotContain(_Host.Scripts, s => s.Contains("#admin-tool"));

        // Reset in finally so later tests see a non-admin machine.
        AldeDorHost.Setting("IsAdmin", true);
        try
        {
            _Host.Post("appSelectorOpened");
            Assert.True(_Host.Ran("document.querySelector(\"#admin-tool\").className = \"\";"));
        }
        finally { AldeDorHost.Setting("IsAdmin", false); }
    }
}
