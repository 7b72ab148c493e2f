using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace Common
{
    /// <summary>
    /// 実行環境の設定。AldeDor.exe の横の AldeDor.settings.json を読む。キーはすべて省略可能で、省略時は本番の値。
    /// </summary>
    public class EnvManager
    {
        /// <summary>Azure Functions のベース URL (起動時に etcd.json の値で上書き)</summary>
        public static string AzFuncEndpoint { get; set; } = string.Empty;
        /// <summary>Web アプリのベース URL (起動時に etcd.json の値で上書き)</summary>
        public static string NuxtAppBaseUrl { get; set; } = string.Empty;

        // 上の 2 つの初期化のあとで作る (設定ファイルの値を空に戻させない)
        public static EnvManager Instance { get; } = new EnvManager();

        /// <summary>
        /// Created once per process; every call returns the same id.
        /// </summary>
        private static readonly string _SessionId = UTL.NewB62Guid();
        public static string SessionId() => _SessionId;

        private readonly JObject _Settings;
        private readonly string _DataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorlaRia", "Symeren");

        private EnvManager()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "AldeDor.settings.json");
            // A missing file means every default applies; invalid JSON throws while the type
            // initializes, on first use of EnvManager.
            _Settings = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
            AzFuncEndpoint = Get(nameof(AzFuncEndpoint), AzFuncEndpoint);
            NuxtAppBaseUrl = Get(nameof(NuxtAppBaseUrl), NuxtAppBaseUrl);
        }

        /// <summary>
        /// Keys are case-sensitive. A present key of the wrong type throws instead of falling back
        /// to the default.
        /// </summary>
        public T Get<T>(string key, T defaultValue) => _Settings[key] is JToken t ? t.ToObject<T>()! : defaultValue;

        /// <summary>
        /// Read from the settings on every access; nothing is cached.
        /// </summary>
        public int LocalHttpPort => Get(nameof(LocalHttpPort), 1985);
        public bool IsDevMode => Get(nameof(IsDevMode), false);
        /// <summary>管理者用マシンか</summary>
        public bool IsAdmin => Get(nameof(IsAdmin), false);
        public string MachineId => Get(nameof(MachineId), Environment.MachineName);

        public string ConfigPath => _Dir(nameof(ConfigPath), "Config");
        public string UserDataPath => _Dir(nameof(UserDataPath), "UserData");
        public string MemMapDir => _Dir(nameof(MemMapDir), "MemMap");
        /// <summary>インストール先 (インストーラが登録した InstallLocation、なければ exe のフォルダ)</summary>
        public string AppRootPath => Get(nameof(AppRootPath),
            Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\LorlaRia\Symeren", "InstallLocation", null) as string ?? AppContext.BaseDirectory);

        public string ComposeLocalServerUri(string page) => $"http://localhost:{LocalHttpPort}/scm/{page}";
        public string AppSelectorUrl => ComposeLocalServerUri("app-selector.html");
        public string ServiceUnavailableUrl => ComposeLocalServerUri("service-unavailable.html");
        public string PatchModeUrl => ComposeLocalServerUri("patch-mode.html");
        public string AdminToolUrl => ComposeLocalServerUri("admin-tool.html");
        public string UserSettingsUrl => ComposeLocalServerUri("user-settings.html");
        public string LoginUrl => NuxtAppBaseUrl + "/login";
        public string UserRegisterUrl => NuxtAppBaseUrl + "/register";
        public string PasswordRecovery => NuxtAppBaseUrl + "/password-recovery";

        /// <summary>
        /// Creates the folder on every access and returns its full path. With no setting, Config
        /// resolves to %LOCALAPPDATA%\LorlaRia\Symeren\Config.
        /// </summary>
        private string _Dir(string key, string sub) => Directory.CreateDirectory(Get(key, Path.Combine(_DataRoot, sub))).FullName;
    }
}
