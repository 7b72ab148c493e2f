// Stand-in for the Microsoft Edge WebView2 control (Microsoft.Web.WebView2.WinForms / .Core).
// Why: WebView2 is a browser renderer that runs only on Windows, so it cannot run here and is not rebuilt.
// What: only the members AldeDor calls. It records and shows navigations ("NAV url"), executed scripts
// ("JS script") and messages the app posts ("POST msg"); Navigate GETs the URL and reports IsSuccess from
// the status (2xx); ExecuteScriptAsync returns "null"; a text box + button (or PostPageMessage) post a page
// message {type,payload} as the page's window.chrome.webview.postMessage(obj) would.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control, ISupportInitialize
    {
        readonly TextBox _log = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        readonly TextBox _input = new() { Dock = DockStyle.Fill, Text = "{\"type\":\"\",\"payload\":{}}" };

        public WebView2()
        {
            var post = new Button { Text = "postMessage", Dock = DockStyle.Right, Width = 110 };
            post.Click += (s, e) =>
            {
                try { (CoreWebView2 ?? throw new InvalidOperationException("CoreWebView2 is not initialized")).PostPageMessage(_input.Text); }
                catch (Exception ex) { AppendLog("ERR " + ex.Message); }
            };
            var bar = new Panel { Dock = DockStyle.Top, Height = post.Height, MinimumSize = new Size(0, post.Height) }; // the form's scaling may not make it smaller than the caption
            bar.Controls.Add(_input);
            bar.Controls.Add(post);
            Controls.Add(_log);   // added first, so it fills what the bar leaves
            Controls.Add(bar);
            // Mono gives the docked multi-line box its default height when its window is made: lay out again.
            _log.HandleCreated += (s, e) => BeginInvoke(new Action(PerformLayout));
        }

        public bool AllowExternalDrop { get; set; }
        public object? CreationProperties { get; set; }
        public Color DefaultBackgroundColor { get; set; } = Color.White;
        public double ZoomFactor { get; set; } = 1.0;
        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async()
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            if (CoreWebView2 == null) throw new InvalidOperationException("CoreWebView2 is not initialized");
            CoreWebView2.AddRecord(CoreWebView2.ScriptList, "JS ", script);
            return Task.FromResult("null");
        }

        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }

        /// <summary>Runs on the UI thread (BeginInvoke) once the control has a handle, else directly.</summary>
        internal void RunOnUi(Action action)
        {
            if (!IsHandleCreated) { action(); return; }
            try { BeginInvoke(action); } catch (InvalidOperationException) { /* closed meanwhile */ }
        }

        internal void AppendLog(string line) => RunOnUi(() => _log.AppendText(line + Environment.NewLine));
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        static readonly HttpClient Http = new(new HttpClientHandler { UseProxy = false });
        readonly WinForms.WebView2 _owner;
        internal readonly List<string> NavigationList = new(), ScriptList = new(), PostedList = new();

        internal CoreWebView2(WinForms.WebView2 owner) => _owner = owner;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
#pragma warning disable CS0067 // never raised: the stand-in shows no page context menu
        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs>? ContextMenuRequested;
#pragma warning restore CS0067

        /// <summary>URLs passed to Navigate, in order.</summary>
        public IReadOnlyList<string> Navigations => Snapshot(NavigationList);
        /// <summary>Scripts passed to ExecuteScriptAsync, in order.</summary>
        public IReadOnlyList<string> Scripts => Snapshot(ScriptList);
        /// <summary>Messages the app posted with PostWebMessageAsString, in order.</summary>
        public IReadOnlyList<string> PostedMessages => Snapshot(PostedList);

        /// <summary>GETs the URL off the UI thread, then raises NavigationCompleted (IsSuccess = 2xx).</summary>
        public void Navigate(string uri)
        {
            AddRecord(NavigationList, "NAV ", uri);
            Task.Run(async () =>
            {
                try { using var response = await Http.GetAsync(uri); return response.IsSuccessStatusCode; }
                catch (Exception) { return false; }
            }).ContinueWith(t => _owner.RunOnUi(() =>
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(t.Result))));
        }

        public void PostWebMessageAsString(string webMessageAsString) => AddRecord(PostedList, "POST ", webMessageAsString);

        public void OpenDevToolsWindow() { } // no dev tools without a renderer

        /// <summary>Posts a page message (JSON, e.g. {"type":..,"payload":..}) as window.chrome.webview.postMessage(obj) would.</summary>
        public void PostPageMessage(string json)
        {
            var args = new CoreWebView2WebMessageReceivedEventArgs(JToken.Parse(json).ToString(Formatting.None));
            _owner.RunOnUi(() => WebMessageReceived?.Invoke(this, args));
        }

        internal void AddRecord(List<string> list, string prefix, string text)
        {
            lock (list) list.Add(text);
            _owner.AppendLog(prefix + text);
        }

        static IReadOnlyList<string> Snapshot(List<string> list) { lock (list) return list.ToArray(); }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;
        public bool IsSuccess { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) => WebMessageAsJson = json;
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }
}
