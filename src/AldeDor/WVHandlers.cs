/*
 * Handles two messages from the WebView page. launchApp takes an app name, checks for a pending
 * patch, reconciles the local config file with the stored credential status and a remote copy, and
 * then opens either the registration page or the login page. loggedIn later takes the login
 * result, stores it in that app's config and credentials, works out which version to check, and
 * starts the app. Both methods share _CurrentSelectedLaunchAppName and the _AppConfig dictionary,
 * so launchApp must store a config for the app before loggedIn runs. The helper lookups return
 * status tuples instead of throwing.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

using App;

using Common;
using Common.MiviNo.Az;

using Microsoft.Web.WebView2.Core;

namespace AldeDor
{
    public partial class CMForm : Form
    {
        /// <summary>
        /// Expects msg to be JSON with an app field. The upper-cased name becomes the shared
        /// selection that loggedIn reads later. Any exception clears that selection and shows a
        /// failure modal.
        /// </summary>
        private async Task launchApp(string msg)
        {
            using (var dom = new DynamicDOM(JsInvoker))
            {
                try
                {
                    if (string.IsNullOrEmpty(msg))
                        return;

                    var obj = msg.ToAnonType(new { app = "" });
                    if (obj == null) return;

                    // The name is assigned before it is validated, so an empty name or an already
                    // running app still overwrites the previous selection.
                    _CurrentSelectedLaunchAppName = obj.app.ToUpper();

                    if (string.IsNullOrEmpty(_CurrentSelectedLaunchAppName))
                        return;

                    // A second launch is refused only when _AppConfig holds an entry whose
                    // IsRunning reports true. An entry left by a launch that has since stopped
                    // does not block.
                    if(_AppConfig.ContainsKey(_CurrentSelectedLaunchAppName) && _AppConfig[_CurrentSelectedLaunchAppName].IsRunning()) {
                        // Already launched
                        dom["window.rm.util"].doModal("２重起動エラー", "すでに起動しています。\n２重起動はできませんのでご了承ください");
                        return;
                    }

                    // Starts true and becomes false only when the status ends up Active further
                    // down.
                    bool isFirstLaunch = true;

                    AppLifeStatus als = AppLifeStatus.FromString( CredentialManager.GetAppLifeStatus(_CurrentSelectedLaunchAppName) );
                    string userId = CredentialManager.GetUserId(_CurrentSelectedLaunchAppName);
                    string appConfigFn = AppConfig.GetAppConfigFileName(_CurrentSelectedLaunchAppName);
                    string appConfigFullPath = Path.Combine( _EnvManager.ConfigPath, appConfigFn );
                    
                    // login一回目: user_id = ストレージ上に存在しない なら、、いきなりpatch-required処理だが、新規ユーザーである、ので、 patch == 1　は必ず該当する
                    var patchParams = await _EnterPatchMode(userId, _EnvManager.MachineId);
                    bool inPatchMode = patchParams.Item1;
                    string patchId = patchParams.Item2;
                    // Patch mode replaces the whole launch. The view moves to the patch page, the
                    // patch job runs in the background, and no config is loaded or stored for this
                    // app.
                    if(inPatchMode == true)
                    {
                        await this._SafeNavigate(_EnvManager.PatchModeUrl);

                        SdLog.Warn($"[launchApp] Now going to patch-mode", new { _EnvManager.MachineId });

                        // The task is discarded, so exceptions inside _PatchJob are never observed
                        // here and never reach the catch below.
                        _ = Task.Run(async () => {
                            await this._PatchJob(userId, patchId);
                        });

                        return ;
                    }

                    // The branches below combine two facts: whether a local file loaded, and the
                    // stored status. A status that is neither None nor Active matches no branch
                    // and keeps whatever the local file gave.
                    var acfg = AppConfig.FromFile(appConfigFullPath, _EnvManager);
                    
                    if(acfg == null && als == AppLifeStatus.None)
                    {
                        // case a. 初回起動
                        SdLog.Info($"[launchApp] case new registration. (acfg == null && als == AppLifeStatus.None)");
                    }
                    else if(acfg == null && als == AppLifeStatus.Active)
                    {
                        // case j. 新しいPCに移行した場合 or ローカルに残っていたファイルが消された場合
                        
                        if(string.IsNullOrEmpty(userId) == false)
                        {
                            // The remote copy is keyed by app name and user id. For example, app
                            // APP1 with user 12345 reads LaunchArgs/APP1-12345.json.
                            var failsafeData = await AzFSHelper.DownloadObject<AppConfig>($"LaunchArgs/{_CurrentSelectedLaunchAppName}-{userId}.json");

                            if(failsafeData.status == false || failsafeData.result == null)
                            {
                                acfg = null;
                                SdLog.Warn($"[launchApp] case new registration. (acfg == null && als == AppLifeStatus.Active) - NO GCS");
                            }
                            else
                            {
                                acfg = failsafeData.result;
                                SdLog.Info($"[launchApp] ok - normal case (login) (acfg == null && als == AppLifeStatus.Active)");
                            }
                        }
                        else
                        {
                            acfg = null;
                            SdLog.Warn($"[launchApp] case new registration. (acfg == null && als == AppLifeStatus.Active) - NO UID");
                        }
                    }
                    else if(acfg != null && als == AppLifeStatus.None)
                    {
                        // case bbb. マイグレーション処理
                        SdLog.Warn($"[launchApp] migrate operation to ver 0.8.X.X uid={acfg.UserId}");
                        // Here the local file is copied into the credential store, with a missing
                        // password stored as an empty string. Setting als to Active makes the
                        // check below choose login rather than registration.
                        CredentialManager.SetPassword(_CurrentSelectedLaunchAppName, acfg.GetPwd() ?? String.Empty);
                        CredentialManager.SetUserId(_CurrentSelectedLaunchAppName, acfg.UserId);
                        CredentialManager.SetAppLifeStatus(_CurrentSelectedLaunchAppName, AppLifeStatus.Active.Value);
                        als = AppLifeStatus.Active;
                        SdLog.Warn($"[launchApp] case migration from 0.7.X -> 0.8.X.X (acfg != null && als == AppLifeStatus.None)");
                    }
                    else if(acfg != null && als == AppLifeStatus.Active)
                    {
                        // case c. 普通にログイン
                        // 1. userIdに紐づくサーバー上のAppConfigを取得して、上書きしておく
                        // 1. ローカルに残っているファイルを削除して上書きしておく
                        if(string.IsNullOrEmpty(userId) == false) {
                            // Even when a local file loaded, the remote copy takes precedence. If
                            // the remote copy cannot be fetched, the config is set to null and the
                            // launch falls back to registration below.
                            var failsafeData = await AzFSHelper.DownloadObject<AppConfig>($"LaunchArgs/{_CurrentSelectedLaunchAppName}-{userId}.json");

                            if(failsafeData.status == false || failsafeData.result == null)
                            {
                                acfg = null;
                                SdLog.Warn($"[launchApp] case duplication pattern and no config on GCS (acfg != null && als == AppLifeStatus.Active) NO GCS");
                            }
                            else
                            {
                                acfg = failsafeData.result;

                                try {
                                    // A failed delete is ignored, so the launch continues with the
                                    // remote config either way.
                                    File.Delete(appConfigFullPath);
                                } catch {}
                                SdLog.Info($"[launchApp] case duplication pattern - delete local file {appConfigFullPath} (acfg != null && als == AppLifeStatus.Active)");
                            }

                        } else {
                            acfg = null;
                            SdLog.Warn($"[launchApp] case migration from 0.7.X -> 0.8.X.X (acfg != null && als == AppLifeStatus.Active) NO UID");
                        }
                    }
                    
                    // Every path that ended without a config is reset here. A new config is built
                    // and the credential entries are blanked and set to None, so the next launch
                    // of this app also starts from None.
                    if(acfg == null)
                    {
                        acfg = AppConfig.New(_CurrentSelectedLaunchAppName, _EnvManager);
                        CredentialManager.SetPassword(_CurrentSelectedLaunchAppName, String.Empty);
                        CredentialManager.SetUserId(_CurrentSelectedLaunchAppName, String.Empty);
                        CredentialManager.SetAppLifeStatus(_CurrentSelectedLaunchAppName, AppLifeStatus.None.Value);
                        als = AppLifeStatus.None;
                        isFirstLaunch = true;
                    }

                    // Only Active leads to the login page. After the reset above, als is None, so
                    // every reset path goes to registration.
                    if(als == AppLifeStatus.Active)
                        isFirstLaunch = false;

                    // The config is stored before navigating because loggedIn looks it up by the
                    // current name and rejects the login if no entry exists.
                    _AppConfig[_CurrentSelectedLaunchAppName] = acfg;

                    // アプリ起動を行う。このためだけにローカルサーバーは動いていると思ってよい。
                    if(isFirstLaunch)
                    {
                        // register user page
                        await _SafeNavigate(_EnvManager.UserRegisterUrl);
                        
                        SdLog.Info("[launchApp] trying to launch application. (new - register user) | " + _CurrentSelectedLaunchAppName, new { acfg, _EnvManager.MachineId });
                    }
                    else
                    {
                        // 2. login page に遷移する。
                        await _SafeNavigate(_EnvManager.LoginUrl);
                        
                        SdLog.Info("[launchApp] trying to launch application. (login) | " + _CurrentSelectedLaunchAppName, new { acfg, _EnvManager.MachineId });
                    }
                }
                catch (Exception ex)
                {
                    SdLog.Err("[launch app] Error launching application: " + ex.Message, new { _EnvManager.MachineId });
                    _CurrentSelectedLaunchAppName = string.Empty;
                    dom["window.rm.util"].doModal("アプリ起動失敗", "アプリケーションの起動に失敗しました。");
                }
            }
        }
        
        /// <summary>
        /// Handles the login result. Identity is persisted first, then the version is resolved and
        /// checked, then the app is launched. If a later step fails, the config file and
        /// credentials written earlier stay in place.
        /// </summary>
        private async Task loggedIn(string msg)
        {
            await this._SafeNavigate(_EnvManager.ComposeLocalServerUri("login-progress.html"));
            
            string incomingVersion = string.Empty;
            // Captured once so that the log entries below name the app this login began with.
            string currentApp = _CurrentSelectedLaunchAppName;

            using (var dom = new DynamicDOM(JsInvoker))
            {

                // The return target is set before any check so that the early error paths can send
                // the user back to the app selector.
                dom["window.app"].url = _EnvManager.ComposeLocalServerUri("app-selector.html");
                if (string.IsNullOrEmpty(msg))
                {
                    dom["window.app"].showBackHome("❌", "パラメータ不正のためログインできませんでした。");
                    SdLog.Err($"[logged in] Invalid parameter.");
                    return ;
                }

                if (!_AppConfig.ContainsKey(_CurrentSelectedLaunchAppName))
                {
                    dom["window.app"].showBackHome("❌", JE($"'{_CurrentSelectedLaunchAppName}'は無効なアプリです。起動できません。"));
                    SdLog.Err($"[logged in] Invalid application name {_CurrentSelectedLaunchAppName}");
                    return ;
                }

                var data =
                    msg.ToAnonType(new {
                        tk = "", uid = "", email = "", pwd = "", acid = 0, acl = 0, chg = "", ver = "", custom = ""
                    });

                if (data == null) {
                    dom["window.app"].showBackHome("❌", JE($"パラメータ不正のためログインできませんでした。"));
                    SdLog.Err($"[logged in] Invalid parameter." + _EnvManager.ComposeLocalServerUri("app-selector.html"));
                    return ;
                }

                // The ContainsKey check above guarantees that this lookup finds an entry.
                var acfg = this._AppConfig[_CurrentSelectedLaunchAppName];

                acfg.UserId = data.uid;
                acfg.Email = data.email;
                acfg.Acid = data.acid;
                acfg.ACL = data.acl;
                acfg.Chg = data.chg;
                acfg.UserToken = data.tk;
                // The fields are written onto the shared object, so the entry in _AppConfig
                // changes too. Save runs after all the fields are set.
                acfg.UpdateDir(_EnvManager);

                // ローカルファイルに書き込み
                acfg.Save();

                // パスワードが初期化されるタイミングで登録しておく。
                CredentialManager.SetPassword(_CurrentSelectedLaunchAppName, data.pwd);
                // launchApp reads this user id back on the next launch of the same app.
                CredentialManager.SetUserId(_CurrentSelectedLaunchAppName, data.uid);

                // ログインメッセージに含まれてくるバージョンは、Preview用のものは含まれていない。
                // ここで確認すること
                incomingVersion = data.ver;

                // When a preview applies to this user, its version replaces the one from the
                // message. When the preview lookup fails, the message's version is kept.
                var preRes = await _CheckInsidePreviewExistence(data.uid, data.acl);
                if (preRes.status == true) {
                    incomingVersion = preRes.version;
                }

                // The app starts only when this check passes. On failure, the error page shows the
                // check's message and the current UTC date code plus the session id are passed as
                // the last argument.
                var res = await __CheckLatestVersion(incomingVersion);
                if (res.status == false) {
                    // バージョンチェックに引っかかったら、login logを送信しない。

                    SdLog.Err($"[check version] failed:" + res.errMsg + " ", new { _EnvManager.MachineId, currentApp });
                    
                    await _SafeNavigate(_EnvManager.ComposeLocalServerUri("error.html"));
                    dom["window.app"].showBackHome("バージョンチェックのエラー", res.errMsg + "<br><hr><br>アプリ選択画面に戻ります。", _EnvManager.ComposeLocalServerUri("app-selector.html"), UTL.GetDateCode(DateTime.UtcNow) + EnvManager.SessionId());

                    return ;
                }

                SdLog.Info("[check version] success. ", new { _EnvManager.MachineId, currentApp });
                
                // __LaunchApp takes no arguments, so it works from the shared state set above.
                res = await __LaunchApp();
                if (res.status == false) {
                    // アプリ起動に失敗したらlogを送信しない
                    SdLog.Err("[launch app] failed. ", new { _EnvManager.MachineId, currentApp });

                    await _SafeNavigate(_EnvManager.ComposeLocalServerUri("error.html"));
                    dom["window.app"].showBackHome("アプリケーション起動のエラー", "アプリの起動に問題がありました。<br><br>" + res.errMsg + "<hr><br>アプリ選択画面に戻ります。", _EnvManager.ComposeLocalServerUri("app-selector.html"), UTL.GetDateCode(DateTime.UtcNow) + EnvManager.SessionId());
                    
                    return;
                }

                SdLog.Info("[launch app] success. ", new { _EnvManager.MachineId, currentApp });
            }
        }

        /// <summary>
        /// Reads GlobalSettings/etcd.json from the file share and picks a preview version. When
        /// status is false, the second element holds a reason text rather than a version, so
        /// callers must check status first.
        /// </summary>
        private async Task<(bool status, string version)> _CheckInsidePreviewExistence(string uid, int acl)
        {
            var etcJson = await AzFSHelper.DownloadTextFileFromFileShare("GlobalSettings/etcd.json");
            if (!etcJson.status || string.IsNullOrEmpty(etcJson.content))
            {
                return (false, "failed to download etcd.json");
            }
            var eobj = etcJson.content.ToAnonType(new { canary_preview_ver = "", developer_preview_ver = "" });
            if (eobj == null)
            {
                return (false, "invalid etcd.json content");
            }

            var developer_preview_ver = eobj.developer_preview_ver;
            var canary_preview_ver = eobj.canary_preview_ver;

            if(string.IsNullOrEmpty(canary_preview_ver) && string.IsNullOrEmpty(developer_preview_ver))
            {
                return (false, "no preview");
            }

            // The developer preview applies only when three things hold: uid parses as an integer,
            // dividing it by 10000 gives 3 (ids 30000 to 39999), and acl has the Administrator
            // bit. For example, uid 31234 with that bit and a developer version set returns the
            // developer version, while uid 41234 goes on to the canary check.
            if(int.TryParse(uid, out int LUID))
            {
                if(LUID / 10000 == 3)
                {
                    // 社員は、developer_preview_verがあれば(ACLが0x10の場合）
                    if((acl & (int)ACLS.Administrator) != 0)
                    {
                        if(!string.IsNullOrEmpty(developer_preview_ver))
                        {
                            return (true, developer_preview_ver);
                        }
                    }
                }
            }
            // All other users, including eligible users when no developer version is set, get the
            // canary version if one exists.
            if (string.IsNullOrEmpty(canary_preview_ver))
            {
                return (false, "no preview");
            }
            return (true, canary_preview_ver);
        }
        
        /// <summary>
        /// Returns true with a patch id only when the remote config for this app and user contains
        /// PATCH_REQUIRED(id) and the credential store does not already record done(id) under
        /// SYSTEM/patch. An empty id, a failed download or a missing marker gives (false, null).
        /// The method reads _CurrentSelectedLaunchAppName, so that name must be set before it is
        /// called.
        /// </summary>
        private async Task<(bool status, string? patchId)> _EnterPatchMode(string uid, string mid) {
            // GCS上に、AppConfigを問い合わせていき、以下のステートメントが含まれている場合は、patchのためのファイルダウンロードを行う
            // PATCH_REQUIRED(<patch-id>)
            if(string.IsNullOrEmpty(mid) || string.IsNullOrEmpty(uid))
                return (false, null);

            
            var fetchedData = await AzFSHelper.DownloadObject<AppConfig>($"LaunchArgs/{_CurrentSelectedLaunchAppName}-{uid}.json");

            if(fetchedData.status == false || fetchedData.result == null) {
                return (false, null);
            }

            if(string.IsNullOrEmpty(fetchedData.result.ServiceControl) || !fetchedData.result.ServiceControl.Contains("PATCH_REQUIRED"))
            {
                // 正常なケース
                return (false, null);
            }
            else
            {
                // PATCH_REQUIRED(1)
                var re = System.Text.RegularExpressions.Regex.Match(fetchedData.result.ServiceControl, @"PATCH_REQUIRED\(([0-9A-Za-z]+)\)");
                // The id must consist of letters and digits inside the parentheses. For example,
                // PATCH_REQUIRED(7a) yields 7a, while PATCH_REQUIRED() fails the match and reaches
                // the final false return.
                if(re.Success)
                {
                    string patchId = re.Groups[1].Value;
                    
                    // ローカルに問い合わせ、デバイスパッチが適用済みならば、作業を行わせない
                    var status = CredentialManager._GetFromCredential("SYSTEM", "patch");
                    // The comparison is exact, so a recorded done for a different id does not stop
                    // this patch, and a new patch id enters patch mode again.
                    if (!string.IsNullOrEmpty(status) && status == "done(" + patchId + ")")
                    {
                        return (false, null);
                    }
                    
                    return (true, patchId);
                }
            }

            return (false, null);
        }
    }
}
