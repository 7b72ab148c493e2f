using Common;

namespace AldeDor
{
    public partial class CMForm : Form
    {
        /// <summary>選択中のアプリの設定 (AI の起動処理が参照する)</summary>
        AppConfig acfg => _AppConfig[_CurrentSelectedLaunchAppName];
        /// <summary>__CheckLatestVersion に渡された起動バージョン</summary>
        string ver = string.Empty;

        /// <summary>WebPubSub のソケット</summary>
        global::App.Infrastructure.WebPubSubManager _WssMgr => global::App.Infrastructure.WebPubSubManager.Instance;

        /// <summary>管理ツール画面を開く (ADMIN を選択したまま)</summary>
        async Task<(bool, string)> _LaunchApp_Admin()
        {
            await _SafeNavigate(_EnvManager.AdminToolUrl);
            return (true, "OK");
        }

        /// <summary>ユーザー設定画面を開く</summary>
        async Task<(bool, string)> _LaunchApp_Config()
        {
            await _SafeNavigate(_EnvManager.UserSettingsUrl);
            return (true, "OK");
        }

        /// <summary>バージョンのフォルダにアプリの exe があるか</summary>
        bool IsValidVersion(string version, string dir) => File.Exists(Path.Combine(dir, acfg.AppExeName));

        /// <summary>
        /// Extraction progress callback. It writes the count and the current file into
        /// #upd-unzip-prog, for example "展開中 3/10 a.dll".
        /// </summary>
        void __OnProgressReport(int done, int total, string file)
        {
            using var d = new global::App.DynamicDOM(JsInvoker);
            d["#upd-unzip-prog"].innerHTML = $"展開中 {done}/{total} {file}";
        }

        /// <summary>
        /// Final extraction callback. It replaces the progress text with the total file count.
        /// </summary>
        void __OnEndInstallAllFile(int total)
        {
            using var d = new global::App.DynamicDOM(JsInvoker);
            d["#upd-unzip-prog"].innerHTML = $"{total} ファイルを展開しました.";
        }
    }
}
