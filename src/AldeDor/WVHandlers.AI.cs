/*
 * These handlers on the main form decide whether the version held in this.ver has to be installed,
 * install it, and then launch the selected app. _CheckLatestVersion_AI compares acfg.LatestVersion
 * with this.ver and checks the version folder with IsValidVersion. When an install is needed, it
 * opens update.html, drives that page through DynamicDOM, runs Installer.Install and an optional
 * install.csx, and then writes LatestVersion and LaunchVersion back to acfg. _LaunchApp_AI reads
 * the config for _CurrentSelectedLaunchAppName, points the local HTTP server's "app" directory at
 * that version's www folder, starts the exe unelevated, marks the app active and hides the form to
 * the tray. The tray helpers run their window changes on the UI thread.
 */
using HttpServerLite;
using Microsoft.Web.WebView2.Core;
using AldeDor.App;
using Common;
using System.Diagnostics;
using System.Text.Json;

namespace AldeDor
{
    public partial class CMForm : Form
    {
        #region Handlers
        /// <summary>
        /// Returns (success, message shown to the user). It fails when the install fails, when the
        /// install script returns 0 or a non-int, or on any exception; on those paths acfg is not
        /// updated.
        /// </summary>
        async Task<(bool, string)> _CheckLatestVersion_AI()
        {
            try
            {
                // 最新情報をサーバーから取得済み. 結果は このクラスの _AppConfig["せど楽"].LatestVersion に格納されている
                string latest = this.acfg.LatestVersion;
                // app_ver ends up as the version that will be launched; every branch below
                // reassigns it.
                string app_ver = this.acfg.LaunchVersion; // 更新対象バージョン

                bool to_install = false;
                SdLog.Warn($"[check-ver] (1) ver:{this.ver}, latest:{latest}, launc:{latest}, toIns:{to_install}",
                new { this.acfg, this._EnvManager.MachineId },
                ConsoleColor.Yellow);

                // With no server version recorded, this.ver is installed unconditionally, without
                // checking whether its folder is already valid.
                if (string.IsNullOrEmpty(this.acfg.LatestVersion))
                {
                    to_install = true;
                    latest = this.ver;
                    app_ver = this.ver;

                    SdLog.Warn($"[check-ver] (2) ver:{this.ver}, latest:{latest}, launc:{latest}, toIns:{to_install}",
                        new { this.acfg, this._EnvManager.MachineId },
                        ConsoleColor.Yellow);
                }
                else
                {
                    // バージョンの数値比較
                    Version serverReturnLatestVer = Version.Parse(this.acfg.LatestVersion);
                    // Version.Parse throws on null or non-numeric text such as "1.a"; the catch
                    // below turns that into a (false, message) result.
                    Version CurrentLaunchingVersion = Version.Parse(this.ver);

                    // Server version older than the running one, e.g. 1.2.0 against 1.3.0:
                    // this.ver is reinstalled regardless of the folder's state.
                    if (serverReturnLatestVer < CurrentLaunchingVersion)
                    {
                        to_install = true;
                        latest = this.ver;
                        app_ver = this.ver;

                        SdLog.Warn($"[check-ver] (3) ver:{this.ver}, latest:{latest}, launc:{latest}, toIns:{to_install}",
                       new { this.acfg, this._EnvManager.MachineId },
                       ConsoleColor.Yellow);
                    }
                    else if (serverReturnLatestVer > CurrentLaunchingVersion)
                    {
                        // Server version newer, e.g. 2.0 against 1.5: the launch target stays at
                        // the existing LaunchVersion. Only the this.ver folder is verified, and
                        // reinstalled if invalid, so latest and app_ver can differ here.
                        app_ver = this.acfg.LaunchVersion;
                        latest = this.ver; //  表示用なので更新適用バージョンにしておく
                        string app_root = System.IO.Path.Combine(this.acfg.AppRootPath, this.ver);
                        // An invalid folder is deleted first so the installer extracts into an
                        // empty directory.
                        if (!this.IsValidVersion(this.ver, app_root))
                        {
                            to_install = true;
                            if (Directory.Exists(app_root))
                            {
                                AldeDor.App.ForceDirectoryDeleter.Delete(app_root);
                            }
                        }
                        else
                        {
                            to_install = false;
                        }

                        SdLog.Warn($"[check-ver] (4) ver:{this.ver}, latest:{latest}, launc:{latest}, toIns:{to_install}",
                       new { this.acfg, this._EnvManager.MachineId },
                       ConsoleColor.Yellow);
                    }
                    else
                    {
                        // Equal versions: nothing is installed unless the this.ver folder fails
                        // validation.
                        to_install = false;

                        app_ver = this.ver;
                        latest = this.ver;

                        string app_root = System.IO.Path.Combine(this.acfg.AppRootPath, this.ver);
                        if (!this.IsValidVersion(this.ver, app_root))
                        {
                            to_install = true;
                            if (Directory.Exists(app_root))
                            {
                                AldeDor.App.ForceDirectoryDeleter.Delete(app_root);
                            }
                        }

                        SdLog.Warn($"[check-ver] (5) ver:{this.ver}, latest:{latest}, launc:{latest}, toIns:{to_install}",
                       new { this.acfg, this._EnvManager.MachineId },
                       ConsoleColor.Yellow);
                    }
                }

                if (to_install)
                {
                    // Navigation must finish before DynamicDOM is created, because its selectors
                    // target elements of update.html.
                    await this._SafeNavigate(this._EnvManager.ComposeLocalServerUri("update.html"));
                    // d is disposed in the finally block, including on the early returns inside
                    // the try.
                    global::App.DynamicDOM d = new(this.JsInvoker);
                    try
                    {
                        // Sets window.app.url on the update page to the app-selector URL.
                        d["window.app"].url = this._EnvManager.ComposeLocalServerUri("app-selector.html");
                        d["#upd-information"].innerHTML = $"<p>新しいバージョンがあります.</p>Version = {this.ver}<br>ダウンロードしてインストールします."; ;
                        string toPath = System.IO.Path.Combine(this.acfg.AppRootPath, this.ver);

                        // The archive name is this.ver with dots replaced by underscores, e.g.
                        // 1.2.3 gives 1_2_3.zip. It is installed into AppRootPath\1.2.3, and the
                        // two callbacks report progress to the page.
                        bool r = await global::App.Installer.Install($"{this.ver.Replace(".", "_")}.zip",
                            zipContainedDir: $"{this.acfg.AppRootPath}",
                            toDir: $"{toPath}",
                            targetAppName: this._CurrentSelectedLaunchAppName,
                            progAction: this.__OnEndInstallAllFile,
                            lapAction: this.__OnProgressReport);

                        // Returning here skips the writes to LatestVersion and LaunchVersion at
                        // the end, so the previous values stay in acfg.
                        if (!r)
                        {
                            SdLog.Err($"[chk latest ver] Failed to install the application version {this.ver}", ConsoleColor.Red);
                            return (false, "アプリのダウンロードと展開に失敗しました.");
                        }

                        // The script is optional. It receives a JSON object with the sandbox
                        // folder, the app root and the exe name.
                        string scriptPath = System.IO.Path.Combine(toPath, "install.csx");
                        if (System.IO.File.Exists(scriptPath))
                        {
                            d["window.app"].addMessage("Install scriptを実行中.");

                            ///sandbox AppRootPath ForceAppName
                            object sr = await global::App.Infrastructure.CsScript.RunScriptAsync(
                                scriptPath, (new
                                {
                                    sandbox = toPath,
                                    AppRootPath = this.acfg.AppRootPath,
                                    ForceAppName = this.acfg.AppExeName,
                                }).ToJson());
                            // Only an int result is accepted. 0 means failure, any other int
                            // continues, and null or a non-int result fails.
                            if (sr != null && sr is int)
                            {
                                int c = (int)sr;
                                if (c == 0)
                                {
                                    // execution script returned a 0 - not success
                                    return (false, "インストールスクリプトの実行が失敗しました.");
                                }
                            }
                            else
                            {
                                // any exceptions or unexpected script execution result
                                return (false, "インストールスクリプトの実行時に予期しないエラーが発生しました.");
                            }
                        }

                        // インストール後にルートの register directory は適切なディレクトリにセットされているように保証しておく
                        // post an installation process
                        global::App.Infrastructure.EasyHttpServer.Instance.RegisterDirectory(this.acfg.LocalHttpServerSubDirName, this.acfg.LocalHttpServerWWWRoot);

                        // Reached only after a successful install and, if present, a successful
                        // script.
                        d["#upd-unzip-prog"].innerHTML = "アプリのインストールを終了しました. アプリケーションを起動します.";
                    }
                    finally
                    {
                        ((IDisposable)d)?.Dispose();
                    }
                }

                // 処理が終了したらサーバーから取得したバージョンをLatestに格納しておく
                this.acfg.LatestVersion = latest;
                // These are written on every successful path, whether or not an install ran.
                this.acfg.LaunchVersion = app_ver; // 起動対象バージョン - latest とは異なる値

                return (true, $"OK");
            }
            catch (Exception ex)
            {
                // The message blames the version format because Version.Parse is the expected
                // thrower. Exceptions from navigation or installation also end up here.
                SdLog.Err($"[chk latest version] {this.acfg.LatestVersion} or {this.ver} is invalid version. must be all numeric\n{ex.ToString()}",
                    ConsoleColor.Red);
                return (false, $"バージョンチェック中に例外が発生しました.");
            }
        }

        /// <summary>
        /// Launches the app named by _CurrentSelectedLaunchAppName and returns (success, message).
        /// On success the selection is cleared and the form goes to the tray.
        /// </summary>
        async Task<(bool, string)> _LaunchApp_AI()
        {
            try
            {
                AppConfig? acfg;
                // A null or empty name, or a name missing from _AppConfig, fails before any state
                // changes.
                if (string.IsNullOrEmpty(this._CurrentSelectedLaunchAppName) ||
                    !this._AppConfig.ContainsKey(this._CurrentSelectedLaunchAppName))
                {
                    SdLog.Err($"[launch_app(ai)] Invalid application was selected.{this._CurrentSelectedLaunchAppName}");
                    return (false, "起動しようとしているアプリが無効です.");
                }
                else
                {
                    acfg = this._AppConfig[this._CurrentSelectedLaunchAppName];
                }

                // アプリ引数のリセット
                acfg.ExtraArgs = "";

                // 最新ではなく起動バージョンを参照する
                if (string.IsNullOrEmpty(acfg.LaunchVersion))
                {
                    SdLog.Err($"[form] Application version is not set. cannot launch the application. (acfg.LaunchVersion is null or empty)");

                    return (false, "起動しようとしているアプリのバージョンがセットされていません.");
                }

                // The exe is resolved under the launch version, not the latest one, e.g.
                // AppRootPath\1.2.3\AppExeName.
                string target_app = System.IO.Path.Combine(acfg.AppRootPath, acfg.LaunchVersion, acfg.AppExeName);
                if (System.IO.File.Exists(target_app))
                {
                    // Errors while creating the user data folders are swallowed, and the launch
                    // continues.
                    try
                    {
                        string userpath = System.IO.Path.Combine(this._EnvManager.UserDataPath, acfg.AppDirName);
                        if (!Directory.Exists(userpath))
                        {
                            System.IO.Directory.CreateDirectory(userpath);
                        }
                        if (!Directory.Exists(acfg.UserDataDir))
                        {
                            System.IO.Directory.CreateDirectory(acfg.UserDataDir);
                        }

                    }
                    catch { }

                    string app_http_root = System.IO.Path.Combine(acfg.AppRootPath, acfg.LaunchVersion, "www");
                    // Re-registering "app" replaces the previous mapping, so the local server
                    // serves this version's www folder.
                    global::App.Infrastructure.EasyHttpServer.Instance.RegisterDirectory("app", app_http_root);
                    SdLog.Debug($"[lauchAI] Registered www root: {app_http_root}", ConsoleColor.Gray);

                    ////>>> Launch List _AppConfigに記載した exe を起動する

                    // 直接起動をやめて, ユーザーレベルで起動するように変更
                    var p = global::App.Infrastructure.UnelevatedStarter.StartUnelevatedProcess(
                        target_app, acfg.UserId, System.IO.Path.Combine(acfg.AppRootPath, acfg.LaunchVersion), 1);

                    // A Process raises Exited only when EnableRaisingEvents is true, so
                    // acfg.OnProcessCancel depends on this line.
                    p.EnableRaisingEvents = true;
                    p.Exited += acfg.OnProcessCancel;

                    /// アプリケーションのステータスの変更(active)
                    acfg.SetProcess(p);
                    acfg.AppLoginStatus = "ACTIVE";
                    acfg.Save();

                    CredentialManager.SetAppLifeStatus(this._CurrentSelectedLaunchAppName!, AppLifeStatus.Active.Value);

                    // Clearing the selection makes a repeated call fail the name check at the top
                    // until a new app is chosen.
                    this._CurrentSelectedLaunchAppName = String.Empty;

                    /// フォーム画面遷移 セレクター
                    await this._SafeNavigate(this._EnvManager.AppSelectorUrl);

                    // The form is hidden only after navigating back to the selector.
                    await this.__MinimizeToTray();
                }
                else
                {
                    // app not found
                    SdLog.Err($"[form] Application not found: {target_app}");
                    return (false, "アプリが見つかりません."); ;
                }

                return (true, $"OK");
            }
            catch (Exception ex)
            {
                SdLog.Err($"[app launch] 例外が発生しました. : {ex.Message}");
                return (false, ex.Message); ;
            }
        }

        /// <summary>
        /// Work is queued on the thread pool, where InvokeRequired is normally true, so Hide and
        /// the balloon tip are marshalled to the UI thread. The tip is shown with a 1000 ms
        /// timeout.
        /// </summary>
        async Task __MinimizeToTray()
        {
            await Task.Run(() =>
            {
                Action act = () =>
                {
                    this.Hide();
                    this._TrayIcon.ShowBalloonTip(1000, "せど楽マネージャ", "せど楽マネージャはバックグラウンド実行されています.", ToolTipIcon.Info);
                };
                if (this.InvokeRequired)
                {
                    this.Invoke(act);
                }
                else
                {
                    act();
                }
            });
        }

        Task __RestoreFromTray()
        {
            // The window is first shown minimized (6) and then restored (9), on the UI thread
            // because Handle is read there.
            return Task.Run(() => this.Invoke(new Action(() => // ハンドルは UI スレッドで
            {
                ShowWindow(this.Handle, 6 /*SW_SHOW_MINIMIZED*/);
                ShowWindow(this.Handle, 9 /*SW_RESTORE = 9*/);
            })));
        }

        /// <summary>
        /// Sets the form size to 1024 by 960, on the UI thread when called from another thread.
        /// </summary>
        Task __MaximizeToNormalWindow()
        {
            return Task.Run(() =>
            {
                Action act = () =>
                {
                    this.Size = new Size(1024, 960);
                };
                if (this.InvokeRequired)
                {
                    this.Invoke(act);
                }
                else
                {
                    act();
                }
            });
        }
        #endregion
    }
}
