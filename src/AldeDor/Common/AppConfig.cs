using System.Diagnostics;
using Common.MiviNo.Az;
using Newtonsoft.Json;

namespace Common
{
    /// <summary>アプリ (AI, MK2, PRO, CONFIG, ADMIN) ごとの起動設定。ConfigPath のファイルと Azure Files の LaunchArgs に保存する</summary>
    public class AppConfig
    {
        public string AppName { get; set; } = string.Empty;
        public string UserId { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public int Acid { get; set; }
        public int ACL { get; set; }
        public string Chg { get; set; } = string.Empty;
        public string UserToken { get; set; } = string.Empty;
        public string ServiceControl { get; set; } = string.Empty;
        public string UserDataDir { get; set; } = string.Empty;
        public string LatestVersion { get; set; } = string.Empty;
        public string LaunchVersion { get; set; } = string.Empty;
        public string AppRootPath { get; set; } = string.Empty;
        public string AppExeName { get; set; } = string.Empty;
        public string AppDirName { get; set; } = string.Empty;
        public string LocalHttpServerSubDirName { get; set; } = "app";
        public string ExtraArgs { get; set; } = string.Empty;
        public string AppLoginStatus { get; set; } = string.Empty;
        [JsonIgnore] public string LocalHttpServerWWWRoot => Path.Combine(AppRootPath, LaunchVersion, "www");

        /// <summary>
        /// A private field, so Save does not write it; a config read with FromFile reports
        /// IsRunning false until SetProcess is called.
        /// </summary>
        private Process? _Process;

        public static AppConfig New(string app, EnvManager env)
        {
            // UserId is still empty here, so call UpdateDir again once UserId is known. For app
            // "AI" the exe name is "SymerenAI.exe".
            var cfg = new AppConfig { AppName = app, AppDirName = app, AppExeName = $"Symeren{app}.exe", AppRootPath = Path.Combine(env.AppRootPath, app) };
            cfg.UpdateDir(env);
            return cfg;
        }

        /// <returns>ファイルがなければ null</returns>
        public static AppConfig? FromFile(string path, EnvManager env) =>
            File.Exists(path) ? JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(path)) : null;

        public static string GetAppConfigFileName(string app) => $"AppConfig-{app}.json";

        /// <summary>
        /// Depends on AppDirName and UserId, so call it again after changing either.
        /// </summary>
        public void UpdateDir(EnvManager env) => UserDataDir = Path.Combine(env.UserDataPath, AppDirName, UserId);

        public void Save()
        {
            string json = JsonConvert.SerializeObject(this, Formatting.Indented);
            // The local file is always written under EnvManager.Instance.ConfigPath, and before
            // the upload, so a failing upload leaves it already updated.
            File.WriteAllText(Path.Combine(EnvManager.Instance.ConfigPath, GetAppConfigFileName(AppName)), json);
            // Blocks the caller until the upload finishes; its result is discarded.
            _ = AzFSHelper.UploadObject($"LaunchArgs/{AppName}-{UserId}.json", this).GetAwaiter().GetResult();
        }

        /// <summary>0.7 系のパスワード</summary>
        public string? GetPwd() => CredentialManager.GetPwd(UserId);
        public string? CM_GetUserId(string app) => CredentialManager.GetUserId(app);
        public string? CM_GetPwd(string app) => CredentialManager.GetPassword(app);

        public void SetProcess(Process p) => _Process = p;
        public bool IsRunning() => _Process != null && !_Process.HasExited;

        /// <summary>起動したアプリの終了: 非アクティブにして保存</summary>
        public void OnProcessCancel(object? sender, EventArgs e)
        {
            _Process = null;
            // Set before Save so both stored copies record INACTIVE.
            AppLoginStatus = "INACTIVE";
            Save();
        }
    }

    /// <summary>最終起動時のステータス (資格情報マネージャに保存)</summary>
    public sealed class AppLifeStatus
    {
        public string Value { get; }
        private AppLifeStatus(string value) => Value = value;

        public static readonly AppLifeStatus None = new AppLifeStatus("NONE");
        public static readonly AppLifeStatus Active = new AppLifeStatus("ACTIVE");

        /// <summary>
        /// Only an exact, case-sensitive "ACTIVE" maps to Active; null and any other text give
        /// None.
        /// </summary>
        public static AppLifeStatus FromString(string? value) => value == Active.Value ? Active : None;
        public override string ToString() => Value;
    }
}
