/*
 * Admin handlers for the form: each takes a JSON message string, parses it into an anonymous shape
 * with ToAnonType, and returns early when a required field is missing. The three log views share
 * one lazily created _AzLogQueryContext. They set its endpoint and date, then either run a query
 * or reuse the entries it already holds. They build escaped HTML with __EscapeHtml and
 * __ParseClilogHeader and write it into the page through DynamicDOM. Other handlers send over
 * _WssMgr, start a Web PubSub hub, post page URLs, run a packaging script or render logs from
 * _BQLogContext.
 */
using App;
using App.Infrastructure;
using Azure.Messaging.WebPubSub;
using Common;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using static System.Net.Mime.MediaTypeNames;

namespace AldeDor;
public partial class CMForm : Form
{
    private NotifyIcon? _TrayIcon;
    private ContextMenuStrip? _ContextMenu;
    /// <summary>
    /// The Global\ prefix puts the named event in the global kernel namespace, so processes in
    /// other sessions can open it by this same name.
    /// </summary>
    public const string BringToFrontEventName = "Global\\SymerenClientManageLaunchSignal";
    private EventWaitHandle? _BringToFrontEvent;
    private bool _IsInitFailed;
    private System.ComponentModel.IContainer? components;
    private WebView2? _Browser;

    /// <summary>
    /// Imports the user32 ShowWindow function; nCmdShow is a Win32 show-state code, and the result
    /// tells whether the window was visible before the call.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    /// <summary>
    /// Lets an admin pick a JSON file that lists four paths and hands them, as JSON, to package.csx
    /// in the app's base directory. Any exception in the flow ends in a message box instead of
    /// propagating.
    /// </summary>
    private async Task openSymerenAIPack(string msg)
    {
        Func<Task> action = async () =>
        {
            try
            {
                // Both the "ADMIN" key and a non-empty UserId are required; if either is missing
                // the user sees only the permission message and nothing else runs.
                if (!(_AppConfig.ContainsKey("ADMIN") && !string.IsNullOrEmpty(_AppConfig["ADMIN"].UserId)))
                {
                    MessageBox.Show("管理者権限がありません.");
                    return;
                }
                string admin_uid = _AppConfig["ADMIN"].UserId;

                using var openFileDialog = new OpenFileDialog
                {
                    Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
                    Title = "Select a JSON File",
                    RestoreDirectory = true
                };

                // Cancelling the dialog ends the flow silently, before anything is logged.
                if (openFileDialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                string jsonFilePath = openFileDialog.FileName;

                // JSONファイルを読み込んで匿名型にデスシリアライズ
                var jsonData = CsExtensions.FromFileToAnonType(jsonFilePath, new
                {
                    appPath = "",
                    csPath = "",
                    jsPath = "",
                    verPath = ""
                });
                // The admin log entry is written before the paths are checked, so a malformed file
                // still leaves a log record.
                UTL.LogAdmin(new { uid = admin_uid, level = AdminLogLevel.Info, msg = "[せど楽AIのパッケージング]" });

                // 必要なプロパティが存在するか確認
                if (jsonData == null ||
                    string.IsNullOrWhiteSpace(jsonData.appPath) ||
                    string.IsNullOrWhiteSpace(jsonData.csPath) ||
                    string.IsNullOrWhiteSpace(jsonData.jsPath) ||
                    string.IsNullOrWhiteSpace(jsonData.verPath))
                {
                    MessageBox.Show("Invalid JSON file format.");
                    return;
                }

                // package.csxを実行
                await CsScript.RunScriptAsync(Path.Combine(AppContext.BaseDirectory, "package.csx"), jsonData.ToJson());
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error creating package: " + ex.Message);
            }
        };

        // Control.Invoke returns the delegate's return value, here the Task the lambda produced,
        // which is then awaited; off the UI thread the lambda is simply called.
        if (InvokeRequired)
        {
            await (Task)Invoke(action);
        }
        else
        {
            await action();
        }
    }

    /// <summary>
    /// Wraps a page message in an envelope with the selected app's user id and a timestamp, then
    /// sends it over _WssMgr. A message without sub is dropped before any thread switch.
    /// </summary>
    private async Task sendWsMessage(string msg)
    {
        var mo = msg?.ToAnonType(new { sub = "", func = "", data = "" });
        if (mo == null || string.IsNullOrWhiteSpace(mo.sub))
        {
            return;
        }

        Func<Task> action = async () =>
        {
            if (_WssMgr == null)
            {
                return;
            }

            // The timestamp is UTC shifted by nine hours, e.g. 03:00:00.000 UTC is written as
            // 12:00:00.000, and the text carries no zone marker.
            var json = new { sub = mo.sub, func = mo.func, user = _AppConfig[_CurrentSelectedLaunchAppName].UserId,
                time = DateTime.UtcNow.AddHours(9).ToString("yyyyMMdd HH:mm:ss.fff"),
                data = mo.data }.ToJson();

            // While the connection is down the message is dropped, with no retry and no error.
            if (_WssMgr.IsConnected)
            {
                await _WssMgr.SendStringAsync(json);
            }
        };

        if (InvokeRequired)
        {
            await (Task)Invoke(action);
        }
        else
        {
            await action();
        }
    }

    /// <summary>
    /// Shared by queryAzLog, queryNuxtLog and searchLogFromQr; whichever ran last decides which
    /// entries a later call that skips the query will show.
    /// </summary>
    private _AzLogQueryContext_? _AzLogQueryContext;
    /// <summary>
    /// Renders function logs into #azlog-window. update = 0 runs a new query; any other value
    /// re-renders the entries already held, so the filters can change without a new fetch.
    /// </summary>
    private async Task queryAzLog(string msg)
    {
        var mo = msg?.ToAnonType(new { date = "", func = "", disp = false, syslog = false, word = "", update = 0 });
        if (mo == null || string.IsNullOrWhiteSpace(mo.date) || string.IsNullOrWhiteSpace(mo.func))
        {
            return;
        }

        if (_AzLogQueryContext == null)
        {
            _AzLogQueryContext = new();
        }

        _AzLogQueryContext.EndpointName = mo.func;
        _AzLogQueryContext.SelectedDate = mo.date;
        _AzLogQueryContext.IsDisplayAllLog = mo.disp;

        if (mo.update == 0)
        {
            await _AzLogQueryContext.DoAzFuncLogQueryAsync();
        }

        using (var dom = new DynamicDOM(JsInvoker))
        {
            // ビューを開く
            dom["#azlog-window"].className = "azlog-pannel-visible";

            // ログの表示
            var sb = new StringBuilder();
            sb.AppendLine($"{_AzLogQueryContext.EndpointName} - {_AzLogQueryContext.SelectedDate}<br>");
            if (_AzLogQueryContext.LogEntries != null)
            {
                foreach(var le in _AzLogQueryContext.LogEntries)
                {
                    // With syslog false only messages starting with "[" are listed; with syslog
                    // true every entry is a candidate.
                    if (mo.syslog || le.Message.StartsWith("["))
                    {
                        var (tmp, hit) = __EscapeHtml(le.Message, mo.word);
                        // With disp true the search word acts as a filter, keeping only entries
                        // that contain it ignoring case; with disp false every entry is kept and
                        // matches are only highlighted.
                        if (!mo.disp || hit)
                        {
                            // Times are shifted nine hours and labelled JST, unlike the client log
                            // views, which print UTC with a Z suffix.
                            string display_time = le.TimeGenerated.AddHours(9).ToString("yyyyMMdd HH:mm:ss.fff'JST'");
                            sb.AppendLine($"<pre style=\"color:#000;font-size:12px;font-weight:400;\">{display_time}(Lv:{le.SeverityLevel}) {tmp}</pre><hr>");
                        }
                    }
                }
            }

            dom["#azlog-body"].innerHTML = sb.ToString();
        }
    }

    /// <summary>
    /// Same flow as queryAzLog but for client logs in #nuxtlog-window: upload = 0 queries anew, and
    /// any other value reuses the held entries. Only entries containing "payload=" followed by JSON
    /// are rendered.
    /// </summary>
    private async Task queryNuxtLog(string msg)
    {
        var mo = msg?.ToAnonType(new { date = "", func = "", disp = false, word = "", upload = 0 });
        if (mo == null || string.IsNullOrWhiteSpace(mo.date) || string.IsNullOrWhiteSpace(mo.func))
        {
            return;
        }

        if (_AzLogQueryContext == null)
        {
            _AzLogQueryContext = new();
        }

        _AzLogQueryContext.EndpointName = mo.func;
        _AzLogQueryContext.SelectedDate = mo.date;
        _AzLogQueryContext.IsDisplayAllLog = mo.disp;

        if (mo.upload == 0)
        {
            await _AzLogQueryContext.DoNuxtLogQueryAsync();
        }

        using (var dom = new DynamicDOM(JsInvoker))
        {
            // ビューを開く
            dom["#nuxtlog-window"].className = "nuxtlog-pannel-visible";

            // ログの表示
            var sb = new StringBuilder();
            sb.AppendLine($"{_AzLogQueryContext.EndpointName} - {_AzLogQueryContext.SelectedDate}<br>");
            var bgc = mo.func == "SCMgr" ? "SCMgr" : "SedWebApp";

            if (_AzLogQueryContext.LogEntries != null)
            {
                foreach (var le in _AzLogQueryContext.LogEntries)
                {
                    try
                    {
                        var (uid, src, severity) = __ParseClilogHeader(le.Message);
                        var pos = le.Message.IndexOf("payload=");
                        if (pos != -1)
                        {
                            // The payload is re-serialized with indentation so nested fields show
                            // one per line; invalid JSON throws, and the empty catch drops just
                            // that entry.
                            var body = le.Message.Substring(pos + "payload=".Length);
                            var dobj = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Dynamic.ExpandoObject>(body);
                            string text = Newtonsoft.Json.JsonConvert.SerializeObject(dobj, Newtonsoft.Json.Formatting.Indented);

                            // Escaping turns newlines into <br>, which the next step splits on;
                            // leading spaces on each line then become one &nbsp; each, so four
                            // spaces of indentation give four &nbsp;.
                            var (tmp, hit) = __EscapeHtml(text, mo.word);
                            body = tmp;
                            if (mo.disp && !hit)
                            {
                                continue;
                            }

                            // 行頭の空白を &nbsp; に置き換え
                            body = string.Join("<br>", body.Split("<br>").Select(line =>
                                Regex.Replace(line, "^ +", match => string.Concat(Enumerable.Repeat("&nbsp;", match.Value.Length)))
                            ));

                            // The severity from the CLILOG header picks the background colour; an
                            // unknown value, or the empty string from a missing header, gives
                            // grey.
                            bgc = severity switch
                            {
                                "info" => "rgba(235, 235, 255, 1)",
                                "warn" => "rgba(255, 255, 235, 1)",
                                "error" => "rgba(255, 235, 235, 1)",
                                _ => "rgba(235, 235, 235, 1)",
                            };
                            // Time is printed as UTC with a Z suffix; severity is HTML-encoded
                            // because it comes straight from the log text.
                            var hdr = le.TimeGenerated.ToString("yyyyMMdd'T'HH:mm:ss.fff'Z'") + $" severity:{System.Net.WebUtility.HtmlEncode(severity)}<br>";
                            sb.AppendLine($"<pre style=\"background-color: {bgc};\" class=\"nuxt-log-body\">{hdr}{body}</pre>");
                        }
                    }
                    catch { }
                }
            }

            dom["#nuxtlog-body"].innerHTML = sb.ToString();
        }
    }

    /// <summary>
    /// Finds client logs from a 25-character code whose first 3 characters are a date code and
    /// whose remaining 22 are a uid; a code of any other length is ignored.
    /// </summary>
    private async Task searchLogFromQr(string msg)
    {
        var mo = msg?.ToAnonType(new { code = "" });
        if (mo == null || string.IsNullOrWhiteSpace(mo.code))
        {
            return;
        }

        if (mo.code.Length != 25)
        {
            return;
        }

        if (_AzLogQueryContext == null)
        {
            _AzLogQueryContext = new();
        }

        // For a 25-character code, Substring(0,3) takes characters 0–2 and Substring(3,22) takes
        // characters 3–24, so the two pieces cover the whole string.
        var uid = mo.code.Substring(3,22);
        var dt_code = mo.code.Substring(0,3);

        _AzLogQueryContext.EndpointName = "SCMgr";
       
        var dt = UTL.FromDateCode(dt_code);
        dt = dt.AddHours(9); // JST
        // The query time is cut to the hour, e.g. 14:37 becomes T14:00:00. This handler always
        // queries; unlike queryNuxtLog it has no reuse path.
        _AzLogQueryContext.SelectedDate = dt.ToString("yyyy-MM-dd'T'HH:00:00");
        _AzLogQueryContext.IsDisplayAllLog = true;

        await _AzLogQueryContext.DoNuxtLogQueryAsync();

        using(var dom = new DynamicDOM(JsInvoker))
        { 
            // ビューを開く
            dom["#nuxtlog-window"].className = "nuxtlog-pannel-visible";

            // ログの表示
            var sb = new StringBuilder();
            sb.AppendLine($"{_AzLogQueryContext.EndpointName} - {_AzLogQueryContext.SelectedDate}<br>");

            if (_AzLogQueryContext.LogEntries != null)
            { 
                foreach (var le in _AzLogQueryContext.LogEntries)
                {
                    try
                    {
                        // Only entries whose raw text contains the uid are kept, and the same uid
                        // is the highlight word below.
                        if (!le.Message.Contains(uid))
                        {
                            continue;
                        }

                        var (uid2, src, severity) = __ParseClilogHeader(le.Message);
                        var pos = le.Message.IndexOf("payload=");
                        if (pos != -1)
                        {
                            var body = le.Message.Substring(pos + "payload=".Length);
                            var dobj = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Dynamic.ExpandoObject>(body);
                            string text = Newtonsoft.Json.JsonConvert.SerializeObject(dobj, Newtonsoft.Json.Formatting.Indented);

                            var (tmp, hit) = __EscapeHtml(text, uid);
                            body = tmp;

                            // The src field from the header becomes a link above the payload; both
                            // the link target and its text are HTML-encoded.
                            var uri = _MakeSourceLink(src);
                            Console.WriteLine(uri);
                            body = $"<a href=\"{System.Net.WebUtility.HtmlEncode(uri?.ToString())}\" target=\"_blank\">{System.Net.WebUtility.HtmlEncode(src)}</a><br>" + string.Join("<br>", body.Split("<br>").Select(line =>
                                Regex.Replace(line, "^ +", match => string.Concat(Enumerable.Repeat("&nbsp;", match.Value.Length)))
                            ));

                            var bgc = severity switch
                            {
                                "info" => "rgba(235, 235, 255, 1)",
                                "warn" => "rgba(255, 255, 235, 1)",
                                "error" => "rgba(255, 235, 235, 1)",
                                _ => "rgba(235, 235, 235, 1)",
                            };
                            var hdr = le.TimeGenerated.ToString("yyyyMMdd'T'HH:mm:ss.fff'Z'") + $" severity:{System.Net.WebUtility.HtmlEncode(severity)}<br>";
                            sb.AppendLine($"<pre style=\"background-color: {bgc};\" class=\"nuxt-log-body\">{hdr}{body}</pre>");
                        }
                    }
                    catch { }
                }
            }

            dom["#nuxtlog-body"].innerHTML = sb.ToString();
        }
    }

    /// <summary>
    /// Returns the input HTML-escaped with newlines turned into &lt;br&gt;, plus whether highlight
    /// occurs in it ignoring case. Null or empty input comes back unchanged with false.
    /// </summary>
    private (string result, bool hit) __EscapeHtml(string input, string? highlight = null)
    {
        if (string.IsNullOrEmpty(input)) return (input, false);

        string escaped = input
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;")
            .Replace("'", "&#039;")
            .Replace("\r\n", "\n")
            .Replace("\n", "<br>");

        bool highlightHit = false;

        if (!string.IsNullOrEmpty(highlight))
        {
            // The search runs on the raw input, not on the escaped text, so a word such as "amp"
            // never matches inside an entity.
            highlightHit = input.IndexOf(highlight, StringComparison.OrdinalIgnoreCase) >= 0;

            // Regex.Split with a capture group keeps the matches at odd indices, so even parts are
            // escaped plainly and odd parts are wrapped in a span. E.g. "a<B>" with highlight "b"
            // splits into "a<", "B", ">" and yields "a&lt;<span ...>B</span>&gt;".
            if (highlightHit)
            {
                // エスケープ前の文で語を探し (エンティティやタグの中は探さない)、語は元の大文字小文字のまま囲む
                escaped = string.Concat(Regex.Split(input, "(" + Regex.Escape(highlight) + ")", RegexOptions.IgnoreCase).Select((part, i) => i % 2 == 0
                    ? __EscapeHtml(part).result
                    : $"<span style=\"background-color: yellow; font-weight: bold;\">{__EscapeHtml(part).result}</span>"));
            }
        }

        return (escaped, highlightHit);
    }

    (string, string, string)  __ParseClilogHeader(string message)
    {
        //CLILOG: uid=<uid>, src=<url>, severity=warn,
        var regex = new Regex(@"CLILOG: uid=([^,]+), src=([^,]+), severity=([^,]+),");

        // Each field must be free of commas and followed by a comma, severity included; e.g.
        // "CLILOG: uid=u1, src=s, severity=warn, payload=..." gives ("u1", "s", "warn").
        Match match = regex.Match(message);
        if (!match.Success)
        {
            // A missing or differently shaped header yields three empty strings instead of an
            // error.
            return ("", "", "");
        }

        string uid = match.Groups[1].Value;
        string src = match.Groups[2].Value;
        string severity = match.Groups[3].Value;
        return (uid, src, severity);
    }

    /// <summary>
    /// Always posts the three page URLs first. A message with from = "admintool" stops there;
    /// otherwise the page is asked to choose a hub and the admin login is logged.
    /// </summary>
    private async Task enterAdminTool(string msg)
    {
        _SafePostWebMessage(new
        {
            Event = "onNoticedUrls",
            AppSelector = _EnvManager.ComposeLocalServerUri("app-selector.html"),
            LogViewer = _EnvManager.ComposeLocalServerUri("log-viewer.html"),
            BqLogViewer = _EnvManager.ComposeLocalServerUri("bq-log-viewer.html"),
        }.ToJson());

        var mo = msg?.ToAnonType(new { from = "" });
        if (mo != null && !string.IsNullOrWhiteSpace(mo.from) && mo.from == "admintool")
        {
            return;
        }

        var param = _AppConfig[_CurrentSelectedLaunchAppName];

        // Web Pub/Subのハブを選択させる
        _SafePostWebMessage(new { Event = "selectWebPubSubHub" }.ToJson());

        UTL.LogAdmin(new { uid = param.UserId, level = AdminLogLevel.Info, msg = "[管理者モードにログイン] uid=" + param.UserId });
    }

    private async Task backToAppSelFromAdmin(string msg)
    {
        // The pub/sub manager is stopped before the page is replaced by the app selector.
        await WebPubSubManager.Instance.StopAsync();
        await _SafeNavigate(_EnvManager.ComposeLocalServerUri("app-selector.html"));
    }

    /// <summary>
    /// Initializes the shared WebPubSubManager with the selected app's user id. "production" and
    /// "develop" each pick their own secret and hub name; any other value leaves the manager
    /// untouched.
    /// </summary>
    private async Task selectionWebPubSub(string msg)
    {
        if (string.IsNullOrWhiteSpace(msg))
        {
            return;
        }

        // 匿名型に変換しつつ、null チェックを同時に行う
        var mo = msg.ToAnonType(new { sel = "" });
        if (mo == null)
        {
            return;
        }

        var param = _AppConfig[_CurrentSelectedLaunchAppName];

        if (mo.sel == "production")
        {
            // WebPubSubManager のシングルトンを初期化
            WebPubSubManager.Instance.Init(param.UserId,
                _SecretValues["AzureWebPubSub"],
                "symerenagent",
                _AppWssHandler);
        }
        else if (mo.sel == "develop")
        {
            // WebPubSubManager のシングルトンを初期化
            WebPubSubManager.Instance.Init(param.UserId,
                _SecretValues["AzureWebPubSubAI"],
                "symerenai",
                _AppWssHandler);
        }
    }

    /// <summary>
    /// Loads one day's logs through _BQLogContext, passes forceQuery on to it, and hands the result
    /// to _CreateLogTable. On failure it logs an error and returns before the spinner class is set.
    /// </summary>
    private async Task queryBqLog(string msg)
    {
        var mo = msg?.ToAnonType(new { day = "", forceQuery = false });
        if (mo == null || string.IsNullOrEmpty(mo.day))
        {
            SdLog.Err("Invalid arguments for querying BQ log.");
            return;
        }

        if (await _BQLogContext.Query(mo.day, mo.forceQuery) && _BQLogContext.Logs != null)
        {
            // ここでログを整形しWebで描画させる
            await _CreateLogTable(_BQLogContext.Logs);
        }
        else
        {
            SdLog.Err("Failed to query.");
            return;
        }

        using (var dom = new DynamicDOM(JsInvoker))
        {
            // Reached only after a successful query and table build.
            dom["#spinner-frame"].className = "spinner-frame";
        }
    }
}
