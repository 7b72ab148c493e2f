#region usings
using Common.MiviNo.Az;
using Common;
using AldeDor;
using AldeDor.App.Infrastructure;
using Google.Cloud.BigQuery.V2;
using Google.Cloud.Storage.V1;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using App.Infrastructure;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Dynamic;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Web;
using static Azure.Core.HttpHeader;
using static System.Net.WebRequestMethods;
using App;
#endregion

namespace AldeDor
{
    public partial class CMForm : Form
    {
        Dictionary<string, string> _SecretValues { get; set; } = new Dictionary<string, string>();

        _BQLogContext_ _BQLogContext = new _BQLogContext_();
        Dictionary<string, AppConfig> _AppConfig = new Dictionary<string, AppConfig>();
        string _CurrentSelectedLaunchAppName = string.Empty;

        EnvManager _EnvManager = EnvManager.Instance;

        public CMForm()
        {

            InitializeComponent();

            (bool, int, string) result = AzFSHelper.DownloadTextFileFromFileShare("GlobalSettings/etcd.json").GetAwaiter().GetResult();

            // Any failure here sets _IsInitFailed: a failed download, an empty file, or a missing
            // AzureFunctionBaseUrl or NuxtAppBaseUrl. _FormLoaded then shows the
            // service-unavailable page instead of the app selector. Startup itself continues in
            // every case.
            if (result.Item1 && !string.IsNullOrEmpty(result.Item3))
            {
                // A JSON "null" deserializes to null, and the ?? keeps _SecretValues non-null for
                // the key checks below.
                _SecretValues = JsonConvert.DeserializeObject<Dictionary<string, string>>(result.Item3) ?? new Dictionary<string, string>();
                if (_SecretValues.Keys.Contains("AzureFunctionBaseUrl"))
                {
                    EnvManager.AzFuncEndpoint = _SecretValues["AzureFunctionBaseUrl"];
                }
                else
                {
                    SdLog.Err(@$"[CMForm] AzureFunctionBaseUrl fallback to default.");
                    _IsInitFailed = true;
                }

                if (_SecretValues.Keys.Contains("NuxtAppBaseUrl"))
                {
                    EnvManager.NuxtAppBaseUrl = _SecretValues["NuxtAppBaseUrl"];
                }
                else
                {
                    SdLog.Err(@$"[CMForm] NuxtAppBaseUrl fallback to default.");
                    _IsInitFailed = true;
                }
            }
            else
            {
                _IsInitFailed = true;
            }

            SystemEvents.SessionEnding += OnSessionEnding;

            // The event is named, so any process that opens BringToFrontEventName can set it.
            // Auto-reset wakes the detect loop once per Set.
            _BringToFrontEvent = new EventWaitHandle(false, EventResetMode.AutoReset, BringToFrontEventName);
            // The rule grants the world SID full control, so processes running under other
            // accounts can also open and signal the event.
            __ApplySecurityToEvent(_BringToFrontEvent);
            // The loop never returns, so it occupies a pool thread for the life of the process.
            _ = Task.Run(() => { _BringToFrontEventDetectLoop(); });

            void __ApplySecurityToEvent(EventWaitHandle evt)
            {
                var rule = new EventWaitHandleAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null), // 全ユーザー対象
                    EventWaitHandleRights.FullControl, // 全権限
                    System.Security.AccessControl.AccessControlType.Allow);

                var sec = new EventWaitHandleSecurity();
                sec.AddAccessRule(rule);
                try { evt.SetAccessControl(sec); } catch (PlatformNotSupportedException) { } // Mono では ACL を設定できない
            }

            // The window starts hidden from the taskbar; the tray icon is how the user brings it
            // back.
            ShowInTaskbar = false; // initial state
            _InitTrayIcon();

            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(System.IO.Path.Combine(AppContext.BaseDirectory, "AldeDor.exe"));
            this.Text = @$"せど楽マネージャー " + versionInfo.FileVersion.ToString();

            global::App.Infrastructure.CsHelper.Init(this);
            global::App.Infrastructure.MemMappedLogger.Instance.InitServer(_EnvManager.MemMapDir);
            global::App.Infrastructure.EasyHttpServer.Instance.StartServer(_EnvManager.LocalHttpPort);
            global::App.Infrastructure.EasyHttpServer.Instance.RegisterDirectory("scm", Path.Combine(_EnvManager.AppRootPath, "www"));
            global::App.Infrastructure.EasyHttpServer.Instance.SetDevelopersTunnel(_DevelopersTunnel);
            // Navigation waits for Load because the WebView2 core is only created in _FormLoaded.
            this.Load += _FormLoaded;

            AldeDor.App.Infrastructure.RmRBCAPI.Instance.Init(_EnvManager.ConfigPath);
        }
        /// <summary>
        /// Blocks on the event forever. Each Set minimizes and then restores the window before
        /// activating it. Because this runs on a pool thread, the Invoke branch is the normal path
        /// once the handle exists.
        /// </summary>
        private void _BringToFrontEventDetectLoop()
        {
            while (true)
            {
                _BringToFrontEvent.WaitOne();
                if(InvokeRequired)
                {
                    Invoke(new Action(() =>
                    {
                        ShowWindow(this.Handle, 6); // SW_MINIMIZE
                        ShowWindow(this.Handle, 9); // SW_RESTORE
                        Activate();
                    }));
                    SdLog.Debug(@$"Activate Bring to front", ConsoleColor.Yellow);
                }
                else
                {
                    ShowWindow(this.Handle, 6); // SW_MINIMIZE
                    ShowWindow(this.Handle, 9); // SW_RESTORE
                    Activate();
                    SdLog.Debug(@$"Activate Bring to front", ConsoleColor.Yellow);
                }
            }
        }
        /// <summary>
        /// Called through the local HTTP server with a uid. It always returns JSON { bin64s },
        /// where bin64s is the Base64 of UTF-8 JSON. That inner JSON is either the account fields
        /// or { suc: "failed", er }.
        /// </summary>
        private async Task<string> _DevelopersTunnel(string uid)
        {
            (string content, bool suc) = await global::App.Infrastructure.ReST.HttpPostAsync(EnvManager.AzFuncEndpoint + @"/debug-tunnel", new { uid = uid }, "application/json");
            if (suc)
            {
                var anon = content.ToAnonType(new { suc = "", cc = "", ma = "", acl = "", acid = "", tk = "" });
                AppConfig hub = AppConfig.New("AI", _EnvManager);
                if (anon != null && anon.suc == "ok")
                {
                    // cc must parse as int and acl as uint. Either failure returns a failed result
                    // instead of throwing.
                    if (!int.TryParse(anon.cc, out int CC))
                    {
                        string u = new { suc = "failed", er = "CC値がとれない" }.ToJson();
                        return new
                        {
                            bin64s = Convert.ToBase64String(Encoding.UTF8.GetBytes(u))
                        }.ToJson();
                    }
                    if (!uint.TryParse(anon.acl, out uint acl))
                    {
                        string u = new { suc = "failed", er = "acl値がとれない" }.ToJson();
                        return new
                        {
                            bin64s = Convert.ToBase64String(Encoding.UTF8.GetBytes(u))
                        }.ToJson();
                    }
                    dynamic d = new ExpandoObject();
                    d.suc = anon.suc;
                    d.uid = uid;
                    d.ma = anon.ma;
                    d.acl = acl;
                    // cc is sent back under the name chg.
                    d.chg = CC;
                    d.acid = anon.acid;
                    d.tk = anon.tk;
                    // UserDataDir of the "AI" config is returned to the caller, and the directory
                    // is created if it does not exist.
                    d.userDataDir = hub.UserDataDir;

                    if (!Directory.Exists(hub.UserDataDir))
                    {
                        Directory.CreateDirectory(hub.UserDataDir);
                    }
                    return new
                    {
                        bin64s = Convert.ToBase64String(Encoding.UTF8.GetBytes(((ExpandoObject)d).AsJson()))
                    }.ToJson();
                }
            }
            // Reached when the POST fails, or when the reply does not parse or has suc other than
            // "ok".
            string result = new { suc = "failed", er = "ユーザーIDがおかしい。パラメータ不良など" }.ToJson();
            return new
            {
                bin64s = Convert.ToBase64String(Encoding.UTF8.GetBytes(result))
            }.ToJson();
        }
        void _InitTrayIcon()
        {
            _ContextMenu = new ContextMenuStrip();
            ToolStripMenuItem exitMenu = new ToolStripMenuItem("終了");
            // This menu item is the exit path. Outside dev mode, closing the window only hides it
            // (see _FormClosing).
            exitMenu.Click += (s, e) => { Application.Exit(); };

            _ContextMenu.Items.Add(exitMenu);

            // The name must match the embedded resource's manifest name exactly.
            var appIcoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(@$"AldeDor.appicon.ico");
            _TrayIcon = new NotifyIcon()
            {
#pragma warning disable CA1416 // このコードにアクセスすると、プラットフォーム固有である 'Icon.Icon(Stream)' は、次のプラットフォームを使います: 'windows'
                Icon = new System.Drawing.Icon(appIcoStream),
#pragma warning restore CA1416 // このコードにアクセスすると、プラットフォーム固有である 'Icon.Icon(Stream)' は、次のプラットフォームを使います: 'windows'
                Visible = true,
                ContextMenuStrip = _ContextMenu
            };
            _TrayIcon.MouseClick += _NotifyIconMouseClick;
        }


        private void _NotifyIconMouseClick(object sender, MouseEventArgs e)
        {
            // 左クリック
            if (e.Button == MouseButtons.Left)
            {
                this.Show();
                this.WindowState = FormWindowState.Normal;
                this.Activate();
            }
        }
        private void OnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            // Logs are flushed only for shutdown or logoff, since the process may end without
            // FormClosed running.
            if (e.Reason == SessionEndReasons.SystemShutdown || e.Reason == SessionEndReasons.Logoff)
            {
                global::App.Infrastructure.MemMappedLogger.Instance.FlushLogs();
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // SystemEvents is static and keeps a reference to the handler. Removing it here stops
            // that reference outliving the form.
            SystemEvents.SessionEnding -= OnSessionEnding;
            base.OnFormClosed(e);
        }


        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams createParams = base.CreateParams;
                createParams.ExStyle |= 0x80;
                return createParams;
            }
        }
        /// <summary>
        /// rev=true swaps black and white and uses darker shades for cyan and yellow. Colors not
        /// listed map to "transparent".
        /// </summary>
        public static string ToCssColor(ConsoleColor consoleColor, bool rev = true)
        {
            return consoleColor switch
            {
                ConsoleColor.Black => rev ? "white" : "black",
                ConsoleColor.White => rev ? "black" : "white",
                ConsoleColor.DarkBlue => "darkblue",
                ConsoleColor.DarkGreen => "darkgreen",
                ConsoleColor.DarkCyan => "darkcyan",
                ConsoleColor.DarkRed => "darkred",
                ConsoleColor.DarkMagenta => "darkmagenta",
                ConsoleColor.DarkYellow => "goldenrod",
                ConsoleColor.Gray => "gray",
                ConsoleColor.DarkGray => "darkgray",
                ConsoleColor.Blue => "blue",
                ConsoleColor.Green => "green",
                ConsoleColor.Cyan => rev ? "darkcyan" : "cyan",
                ConsoleColor.Red => "red",
                ConsoleColor.Magenta => "magenta",
                ConsoleColor.Yellow => rev ? "goldenrod" : "yellow",
                _ => "transparent"
            };
        }
        /// <summary>
        /// ExecuteScriptAsync must run on the UI thread. From other threads the call is marshalled
        /// with Invoke, and the returned Task&lt;string&gt; is awaited here.
        /// </summary>
        public async Task<object> JsInvoker(string js)
        {
            if (this._Browser.InvokeRequired)
            {
                return await (Task<string>)this._Browser.Invoke(async () =>
                {
                    return await this._Browser.ExecuteScriptAsync(js);
                });
            }
            else
            {
                return await this._Browser.ExecuteScriptAsync(js);
            }
        }
        async private void _FormLoaded(object sender, EventArgs e)
        {
            // CoreWebView2 is null until this completes. Every subscription and navigation below
            // depends on it.
            await this._Browser.EnsureCoreWebView2Async();
            if (_EnvManager.IsDevMode)
            {
                this._Browser.CoreWebView2.OpenDevToolsWindow();
            }
            this._Browser.CoreWebView2.WebMessageReceived += _BrowserMessageReceived;
            this._Browser.CoreWebView2.ContextMenuRequested += (a, args) =>
            {
                // Suppresses the browser's default right-click menu.
                args.Handled = true;
            };
            /// サービス停止UI
            if (_IsInitFailed)
            {
                await _SafeNavigate(_EnvManager.ServiceUnavailableUrl);
                return;
            }
            ///アプリセレクター画面
            await _SafeNavigate(_EnvManager.AppSelectorUrl);
        }
        /// <summary>
        /// Navigates on the UI thread and waits up to 60,000 ms for NavigationCompleted. Failure
        /// and timeout are only logged, never thrown, so the caller always continues.
        /// </summary>
        async Task _SafeNavigate(string url)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            void __navigate()
            {
                // The handler removes itself on its first completion, so repeated calls do not
                // stack handlers on the same CoreWebView2.
                EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = null!;
                handler = (s, e) =>
                {
                    _Browser.CoreWebView2.NavigationCompleted -= handler;
                    if (e.IsSuccess)
                    {
                        tcs.TrySetResult(true);
                    }
                    else
                    {
                        tcs.TrySetResult(false);
                        SdLog.Err("Navigation failed.");
                    }
                };

                // Subscribing before Navigate ensures a fast completion is not missed.
                _Browser.CoreWebView2.NavigationCompleted += handler;
                _Browser.CoreWebView2.Navigate(url);
            }
            if (this._Browser.InvokeRequired)
            {
                this._Browser.Invoke(new Action(__navigate));
            }
            else
            {
                __navigate();
            }
            // On timeout the handler stays attached until the next NavigationCompleted fires.
            var task = await Task.WhenAny(tcs.Task, Task.Delay(60_000));
            if (task != tcs.Task)
            {
                SdLog.Err("Navigation timeout.");
            }

        }
        /// <summary>
        /// Draws only while ADMIN is selected. The log box keeps at most 30 lines: when 30 exist,
        /// the oldest is removed before appending, so it still holds 30.
        /// </summary>
        public async void Print(string message, ConsoleColor fore = ConsoleColor.Black)
        {
            if (this._CurrentSelectedLaunchAppName != "ADMIN")
            {
                return;
            }
            // The JE result is inserted unquoted as the value of textContent, so it has to be a
            // complete JS string literal.
            message = JE(message ?? "");
            // rev=false keeps black text black in the log box.
            string backgroundclr = ToCssColor(fore, false);
            string sc = @$"pel.scrollIntoView({{ behavior: 'smooth', block: 'end' }});";
            // The outer braces make the const names block-scoped, so repeated scripts in the same
            // page do not redeclare them.
            string js = @$"{{ const tel = document.getElementById('logbox');
                if (tel) {{
                    const pss = tel.getElementsByTagName('pre');
                    if (pss.length >= 30) {{
                        tel.removeChild(pss[0]);
                    }}
                    const pel = document.createElement('pre');
                    pel.className = 'line';
                    pel.textContent = {message};
                    pel.style.color = '{backgroundclr}';
                    tel.appendChild(pel);
                    {sc}
                }} }}";
            var r = new global::App.DynamicJSProxy(js, JsInvoker);
            await r.InvokeJavaScriptAsync();
        }
        public async void ShowLog(bool isShow)
        {
            if (this._CurrentSelectedLaunchAppName != "ADMIN")
            {
                return;
            }
            /// ログウィンドウを吹き出し表示するかどうかを決めるためのスタイルクラスを追加して見えるようにする
            global::App.DynamicDOM dom = new global::App.DynamicDOM(JsInvoker);
            // The whole className is rewritten, so any other classes on #fukidashi are dropped.
            if (isShow)
            {
                dom["#fukidashi"].className = "fukidashi visible";
            }
            else
            {
                dom["#fukidashi"].className = "fukidashi";
            }
        }
    }
}
