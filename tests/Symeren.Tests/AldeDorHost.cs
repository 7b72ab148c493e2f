using System.Reflection;
using Xunit;
using AldeDor;
using Common;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>Starts CMForm as Program.Main does, on its own UI thread, against the cloud stand-in (tests/run);
/// page messages go in through the WebView2 stand-in. One form a process, as in the program.</summary>
public sealed class AldeDorHost
{
    /// <summary>The UI tests run one after another; after the last, the client manager ends by its tray menu's 終了
    /// (a tray icon left to Mono's finalizer would crash the run once the display is gone).</summary>
    [CollectionDefinition("ui")]
    public class UiCollection : ICollectionFixture<UiCollection>, IDisposable
    {
        public void Dispose()
        {
            // If no test ever used Shared, no form was started and there is nothing to close;
            // reading Value here would start one just to end it.
            if (!_Shared.IsValueCreated) return;
            var host = _Shared.Value;
            bool trayGone = false;
            host.OnUi(() =>
            {
                // The handler is attached on the UI thread before the click, so the tray icon's
                // Disposed cannot fire before anyone listens.
                Ui.Field<NotifyIcon>(host.Form, "_TrayIcon").Disposed += (s, e) => trayGone = true;
                // Item 0 of the tray menu is taken to be 終了; if the menu is reordered, this clicks
                // something else.
                Ui.Field<ContextMenuStrip>(host.Form, "_ContextMenu").Items[0].PerformClick();
                return 0;
            });
            // Both must hold: Application.Run returned within 10 s, and the tray icon was disposed
            // on the way out.
            Assert.True(host._Thread.Join(10000) && trayGone, "終了 ends the client manager and takes its tray icon away");
        }
    }

    static readonly Lazy<AldeDorHost> _Shared = new(() => new AldeDorHost());
    public static AldeDorHost Shared => _Shared.Value;

    public static readonly string CloudData = Environment.GetEnvironmentVariable("CLOUD_DATA")!;
    public readonly CMForm Form;
    public readonly CoreWebView2 Web;
    readonly Thread _Thread;

    AldeDorHost()
    {
        CMForm? form = null;
        // form is set on the new thread; the constructor polls for it below rather than reading it
        // at once.
        _Thread = new Thread(() => { form = new CMForm(); Application.Run(form); });
        // WinForms and WebView2 need a single-threaded apartment, and the apartment can only be
        // set before Start.
        _Thread.SetApartmentState(ApartmentState.STA);
        _Thread.Start();
        // The first navigation proves CoreWebView2 exists and the start page was requested, so Web
        // below is not null.
        Assert.True(WaitUntil(() => form != null && Ui.Field<WebView2>(form, "_Browser").CoreWebView2?.Navigations.Count > 0), "AldeDor opens its first page");
        Form = form!;
        Web = Ui.Field<WebView2>(Form, "_Browser").CoreWebView2!;
    }

    public EnvManager Env => EnvManager.Instance;

    /// <summary>What the page's window.chrome.webview.postMessage({type, payload}) sends</summary>
    public void Post(string type, object? payload = null) => Web.PostPageMessage(new { type, payload }.ToJson());

    /// <summary>
    /// Invoke blocks until f has run on the form's thread; an exception thrown by f comes back to
    /// the caller.
    /// </summary>
    public T OnUi<T>(Func<T> f) => (T)Form.Invoke(f);

    /// <summary>A table of the BigQuery stand-in (its JSON lines, or its file)</summary>
    public static string Table(string name, bool path = false)
    {
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorlaRia", "Symeren", "BigQuery", "symerenai", "symeren_ai", name + ".jsonl");
        // A table that was never written reads as "", so Contains checks fail instead of throwing.
        return path ? file : File.Exists(file) ? File.ReadAllText(file) : "";
    }

    /// <summary>Changes a setting of the running client manager, as its settings file would</summary>
    public static void Setting(string key, object value) =>
        ((Newtonsoft.Json.Linq.JObject)typeof(EnvManager).GetField("_Settings", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(EnvManager.Instance))[key] = Newtonsoft.Json.Linq.JToken.FromObject(value);

    /// <summary>A file of the Azure Files share in the cloud stand-in's data</summary>
    public static string Share(string path) => Path.Combine(CloudData, "files", "lorlaria-fs00", path);

    /// <summary>Each test its own credential store</summary>
    public static void NewCredentialStore() =>
        Environment.SetEnvironmentVariable("SYMEREN_CREDENTIAL_DIR", Path.Combine(Path.GetTempPath(), "cred-" + Guid.NewGuid()));

    (int nav, int js, int post) _Mark;
    /// <summary>From here on, a test sees only what its own job recorded</summary>
    public void Mark() => _Mark = (Web.Navigations.Count, Web.Scripts.Count, Web.PostedMessages.Count);
    /// <summary>
    /// Entries recorded before the last Mark are skipped, so a page left from an earlier test
    /// cannot satisfy Navigated, Ran or Answered.
    /// </summary>
    public IEnumerable<string> Navigations => Web.Navigations.Skip(_Mark.nav);
    public IEnumerable<string> Scripts => Web.Scripts.Skip(_Mark.js);
    public IEnumerable<string> Posted => Web.PostedMessages.Skip(_Mark.post);
    public bool Navigated(string url) => WaitUntil(() => Navigations.Contains(url));
    public bool Ran(string script) => WaitUntil(() => Scripts.Any(s => s.Contains(script)));
    public bool Answered(string message) => WaitUntil(() => Posted.Any(m => m.Contains(message)));

    public static bool WaitUntil(Func<bool> condition, int ms = 20000)
    {
        // Polls every 100 ms; one more check after the deadline lets a condition that turns true
        // just at the timeout still pass.
        for (var end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(100))
            if (condition()) return true;
        return condition();
    }

    /// <summary>
    /// Finds only non-public instance methods; a public or static name is not found.
    /// </summary>
    public static object? Call(object o, string method, params object?[] args) =>
        o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(o, args);

    /// <summary>Runs AldeDor.exe as its own process with the local server on another port; returns what it printed after the wait.</summary>
    public static string RunProcess(Action<System.Diagnostics.Process> whileRunning)
    {
        string dir = Path.GetDirectoryName(typeof(CMForm).Assembly.Location)!;
        string settings = Path.Combine(dir, "AldeDor.settings.json"), saved = File.ReadAllText(settings);
        // The child reads the rewritten settings at start, so its local server does not use the
        // port of the form in this process.
        File.WriteAllText(settings, saved.Replace("1985", "1986"));
        var output = new System.Text.StringBuilder();
        using var p = new System.Diagnostics.Process { StartInfo = new("mono", "AldeDor.exe") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true } };
        // Output arrives on another thread, hence the lock; the null Data at end of stream adds an
        // empty line.
        p.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
        p.Start();
        p.BeginOutputReadLine();
        try
        {
            // This line in the child's output shows it served its first page.
            Assert.True(WaitUntil(() => { lock (output) return output.ToString().Contains("HttpSrv:> /scm/"); }), "AldeDor opens its first page");
            whileRunning(p);
        }
        finally
        {
            // The settings file is restored even when the wait or whileRunning fails, so later
            // runs see the original port.
            p.Kill();
            File.WriteAllText(settings, saved);
        }
        // Read under the lock because the reader thread may still append after Kill.
        lock (output) return output.ToString();
    }
}
