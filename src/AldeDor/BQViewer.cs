/*
 * Implements the BQ log viewer handlers of CMForm. Each handler takes a message string, reads its
 * arguments with ToAnonType, and works on the log groups held in _BQLogContext.Logs, keyed by
 * Guid. filterPerTask and filterEntryInside compile user-supplied C# into a Roslyn script, and its
 * bool result decides which groups or entries are kept. filterPerTask passes the kept groups to
 * _CreateLogTable, which renders a summary table into #tableView, while filterEntryInside renders
 * each kept entry as foldable, indented JSON into #entries-view. The other handlers resize the
 * window on the UI thread, return to the admin tool page, or open an entry's URL in the system
 * browser.
 */
using App;
using Common.DataTypes;
using Common.MiviNo.Google;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using static Common.CsExtensions;


namespace AldeDor
{
    public partial class CMForm : Form
    {
        /// <summary>
        /// Filters whole log groups. msg must carry a non-empty code, which becomes the body of a
        /// static method that receives a group's entries as es and returns bool. A group is kept
        /// when that returns true, and the kept groups replace the table. Missing arguments or
        /// unloaded logs are logged, and the view is left untouched.
        /// </summary>
        async Task filterPerTask(string msg)
        {
            var args = msg.ToAnonType(new { code = "" });
            if (args == null || string.IsNullOrEmpty(args.code))
            {
                Common.SdLog.Err("Invalid arguments for querying BQ log.");
                return;
            }
            if (_BQLogContext.Logs == null)
            {
                Common.SdLog.Err("No BQ log data.");
                return;
            }
            string code = args.code;
            if (string.IsNullOrEmpty(code)) code = "return true;";
            // User code is pasted in as the method body, so it must end in a return statement. The
            // trailing top-level return hands the globals field entries to that method, so the
            // script's result is that bool.
            var wrappedCode = @"
                using System;
                using Newtonsoft.Json;
                using System.Text.RegularExpressions;
                using AldeDor;
                using Common.DataTypes;
                using Common.MiviNo.Google;   

                public class BQFilter {
                    public static bool DoIt(List<BQLogEntry> es) {
                        " + code + @"
                    }
                }
                return BQFilter.DoIt(entries);
            ".TrimInlineCode();
            // References and imports must cover every type the pasted code may name. globalsType
            // makes ScriptGlobals members such as entries visible to the script as top-level
            // identifiers.
            var script = CSharpScript.Create<bool>(
                    wrappedCode,
                    ScriptOptions.Default
                        .WithEmitDebugInformation(false)
                        .AddReferences(typeof(object).Assembly) // mscorlib / System.Private.CoreLib
                        .AddReferences(typeof(JsonConvert).Assembly) // Newtonsoft.Json.dll
                        .AddReferences(typeof(Regex).Assembly) // System.Text.RegularExpressions.dll
                        .AddReferences(typeof(MarketItemInfo).Assembly) // Common.DataTypes.dll
                        .AddReferences(typeof(BQLogEntry).Assembly)
                        .AddImports(
                            "System",
                            "Newtonsoft.Json",
                            "System.Text.RegularExpressions",
                            "System.Collections.Generic",
                            "System.Linq",
                            "AldeDor",
                            "Common.DataTypes",
                            "Common.MiviNo.Google"
                        ),
                    globalsType: typeof(ScriptGlobals)
                    );
            // Compiling once up front lets each RunAsync below reuse the same compiled script for
            // every group.
            script.Compile();
            var filtered = new List<(Guid, List<BQLogEntry>)>();
            foreach (var log in _BQLogContext.Logs)
            {
                // A fresh globals object is created per group, and only entries is set because the
                // wrapper reads nothing else.
                ScriptGlobals g = new()
                {
                    entries = log.Value
                };
                var result = await script.RunAsync(g);
                var pass = result.ReturnValue;
                if (pass == true)
                {
                    filtered.Add((log.Key, log.Value));
                }
            }
            // The kept tuples are turned back into a dictionary keyed by group Guid. The keys
            // cannot collide because they come from the source dictionary.
            await _CreateLogTable(filtered.Select(r => new KeyValuePair<Guid, List<BQLogEntry>>(r.Item1, r.Item2)).ToDictionary());
        }

        /// <summary>
        /// Builds one table row per group and replaces the contents of #tableView. A null
        /// dictionary leaves the view untouched, and an empty one renders only the header with a
        /// hit count of 0. Rows follow the dictionary's enumeration order, and sorting is left to
        /// the page's sortTable handlers.
        /// </summary>
        async Task _CreateLogTable(Dictionary<Guid,List<BQLogEntry>>? logs)
        {
            if (logs == null)
                return;
            StringBuilder entriesView = new StringBuilder();
            // The first header cell shows the number of groups, not the number of entries.
            entriesView.AppendLine(@$"
                <div class=""table-container"">
                        <table>
                            <thead>
                                <tr>
                                    <th>Hit:{logs.Count}件</th>
                                    <th onclick=""sortTable('searchStartTime')"">検索開始時刻 <span class=""sort-icon"">⇅</span></th>
                                    <th onclick=""sortTable('userId')"">UID <span class=""sort-icon"">⇅</span></th>
                                    <th onclick=""sortTable('asin')"">ASIN <span class=""sort-icon"">⇅</span></th>
                                    <th onclick=""sortTable('keyword')"">検索キーワード <span class=""sort-icon"">⇅</span></th>
                                    <th onclick=""sortTable('textSearchCount')"">TEXT <span class=""sort-icon"">⇅</span></th>
                                    <th onclick=""sortTable('lensSearchCount')"">LENS <span class=""sort-icon"">⇅</span></th>
                                    <th onclick=""sortTable('matchedProducts')"">一致 <span class=""sort-icon"">⇅</span></th>
                                    <th onclick=""sortTable('unmatchedProducts')"">不一致 <span class=""sort-icon"">⇅</span></th>
                                    <th onclick=""sortTable('costUSD')"">AIC(USD) <span class=""sort-icon"">⇅</span></th>
                                    <th onclick=""sortTable('inputTokens')"">IN<span class=""sort-icon"">⇅</span></th>
                                    <th onclick=""sortTable('cacheInputTokens')"">CACHE<span class=""sort-icon"">⇅</span></th>
                                    <th onclick=""sortTable('outputTokens')"">OUT<span class=""sort-icon"">⇅</span></th>
                                </tr>
                            </thead>
                            <tbody>
                ".TrimInlineCode());

            // Per group, uid, ASIN and keyword come from the first entry and startTime is the
            // earliest ts. Costs and tokens are summed over every AI answer of every entry. Match
            // counts use Item.History: matched means all capital letters, while text and lens
            // count histories containing t or l in any case. Example: histories "TL", "t", "x"
            // give matched 1, unmatched 2, text 2, lens 1.
            foreach (var i in logs.Select(ent => new
            {
                ent = ent,
                matchedProducts = ent.Value.Count(xx => Regex.IsMatch(xx.Item.History, @"^[A-Z]+$")),
            })
            .Select(a => new
            {
                startTime = a.ent.Value.Min(xx => xx.ts),
                userId = a.ent.Value.First().uid,
                asin = a.ent.Value.First().Asin,
                keyword = a.ent.Value.First().Item.Name,
                textSearchCount = a.ent.Value.Count(xx => Regex.IsMatch(xx.Item.History, @"t", RegexOptions.IgnoreCase)),
                lensSearchCount = a.ent.Value.Count(xx => Regex.IsMatch(xx.Item.History, @"l", RegexOptions.IgnoreCase)),
                matchedProducts = a.matchedProducts,
                unmatchedProducts = a.ent.Value.Count() - a.matchedProducts,
                costUSD = a.ent.Value.Sum(xx => xx.AiAnswers.Sum(xxx => xxx.Cost)),
                outputTokens = a.ent.Value.Sum(xx => xx.AiAnswers.Sum(xxx => xxx.OutputTokens)),
                cachedTokens = a.ent.Value.Sum(xx => xx.AiAnswers.Sum(xxx => xxx.CachedTokens)),
                inputTokens = a.ent.Value.Sum(xx => xx.AiAnswers.Sum(xxx => xxx.InputTokens)),
                key = a.ent.Key,
                value = a.ent.Value
            }))
            {

                // The start time is shifted by nine hours and followed by a literal JST suffix.
                // Cost prints with four decimals after a literal dollar sign, so 0.01236 becomes
                // $0.0124. The magnifier button passes the group Guid to showEntryDetails.
                entriesView.AppendLine(@$"
                    <tr>
                        <td><button class=""btn-s"" onclick=""showEntryDetails('{i.key}')"">🔎</button></td>
                        <td class=""search-time"">{i.startTime.AddHours(9).ToString("yyyy-MM-dd HH:mm:ssJST")}</td>
                        <td><span class=""badge badge-info"">{HE(i.userId)}</span></td>
                        <td><strong>{HE(i.asin)}</strong></td>
                        <td>{HE(i.keyword)}</td>
                        <td>{i.textSearchCount}</td>
                        <td>{i.lensSearchCount}</td>
                        <td>{i.matchedProducts} 件</td>
                        <td>{i.unmatchedProducts}</td>
                        <td><strong>${i.costUSD.ToString("F4")}</strong></td>
                        <td>{i.inputTokens}</td>
                        <td>{i.cachedTokens}</td>
                        <td>{i.outputTokens}</td>
                    </tr>
                ".TrimInlineCode());
            }

            // Closes the tbody, table and container opened by the header block, so the markup
            // stays balanced even with zero rows.
            entriesView.AppendLine(@$"
                        </tbody>
                    </table>
                </div>
            ".TrimInlineCode());

            // A DynamicDOM is created over JsInvoker and disposed right after the single innerHTML
            // assignment, which replaces any previous table.
            using (var dom = new global::App.DynamicDOM(JsInvoker))
            {
                dom["#tableView"].innerHTML = entriesView.ToString();
            }
        }

        /// <summary>
        /// Enlarges the form to 1600x960 for the viewer, without reading msg. Size must be set on
        /// the UI thread, so the change is marshalled with Invoke when this runs on another thread.
        /// </summary>
        async Task enterBqLogViewer(string msg)
        {
            Action action = () =>
            {
                Size = new Size(1600, 960);
            };
            if (InvokeRequired)
            {
                Invoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>
        /// Filters the entries of one group. eid picks the group by Guid, and code becomes the body
        /// of a method that gets one entry as et. An empty code becomes return true, so every entry
        /// of the group is kept. A malformed eid makes Guid.Parse throw a FormatException.
        /// </summary>
        async Task filterEntryInside(string msg)
        {
            var args = msg.ToAnonType(new { code = "", eid = "" });
            if (args == null || string.IsNullOrEmpty(args.eid))
            {
                Common.SdLog.Err("Invalid arguments for querying BQ log.");
                return;
            }
            string code = args.code;
            if (string.IsNullOrEmpty(code))
                code = "return true;";
            var logs = _BQLogContext.Logs?.GetValueOrDefault(Guid.Parse(args.eid));
            if (logs == null)
            {
                Common.SdLog.Err("Entry not found.");
                return;
            }
            // Uses the same wrapping as filterPerTask, but the method takes a single BQLogEntry
            // and is passed the globals field entry.
            var wrappedCode = @"
                using System;
                using Newtonsoft.Json;
                using System.Text.RegularExpressions;
                using AldeDor;
                using Common.DataTypes;
                using Common.MiviNo.Google;   

                public class BQFilter {
                    public static bool DoIt(BQLogEntry et) {
                        " + code + @"
                    }
                }
                return BQFilter.DoIt(entry);
            ".TrimInlineCode();
            var script = CSharpScript.Create<bool>(
                    wrappedCode,
                    ScriptOptions.Default
                        .WithEmitDebugInformation(false)
                        .AddReferences(typeof(object).Assembly) // mscorlib / System.Private.CoreLib
                        .AddReferences(typeof(JsonConvert).Assembly) // Newtonsoft.Json.dll
                        .AddReferences(typeof(Regex).Assembly) // System.Text.RegularExpressions.dll
                        .AddReferences(typeof(MarketItemInfo).Assembly) // Common.DataTypes.dll
                        .AddReferences(typeof(BQLogEntry).Assembly)
                        .AddImports(
                            "System",
                            "Newtonsoft.Json",
                            "System.Text.RegularExpressions",
                            "AldeDor",
                            "Common.DataTypes",
                            "Common.MiviNo.Google"
                        ),
                    globalsType: typeof(ScriptGlobals)
                    );
            script.Compile();
            List<BQLogEntry> filtered = new List<BQLogEntry>();
            // Runs the compiled filter once per entry in list order, so the kept entries keep
            // their original order.
            foreach (var ent in logs)
            {
                ScriptGlobals g = new ScriptGlobals()
                {
                    entry = ent
                };
                var result = await script.RunAsync(g);
                var pass = result.ReturnValue;
                if (pass == true)
                {
                    filtered.Add(ent);
                }
            }
            StringBuilder innerHtmlStr = new StringBuilder();
            innerHtmlStr.AppendLine(@$"<h3>フィルタ結果: {filtered.Count} 件</h3>".TrimInlineCode());
            filtered.ForEach(i =>
            {
                // Each entry is serialised as indented JSON and HTML-encoded. Then each line's
                // leading spaces become the same number of &nbsp;, and the lines are joined with
                // <br>. For example, a line indented by four spaces starts with four &nbsp;.
                var json = HE(JsonConvert.SerializeObject(i, Newtonsoft.Json.Formatting.Indented));
                json = string.Join("<br>", json.Split("\r\n").Select(r => Regex.Replace(r, @"^ +",
                    m => string.Concat(Enumerable.Repeat("&nbsp;", m.Value.Length)))));
                // The header shows the item URL through _HtmlEncodeTruncated with a limit of 72,
                // and clicking it calls toggleJson. The pre starts with the class folded. The jump
                // link passes TaskId and Id to the page's openBrowser.
                innerHtmlStr.AppendLine(@$"
                    <div class=""log-row"">
                        <div class=""log-header"" onclick=""toggleJson(this)"">
                            ▶ {_HtmlEncodeTruncated(i.Item.Url, 72)}
                        </div>
                        <pre class=""log-json folded"">
                            <p style=""cursor:pointer; font-style:italic; color: #00f; "" onclick=""openBrowser('{i.Item.TaskId}', '{i.Item.Id}')"">🔗 jump</p>
                            {json}
                        </pre>
                    </div>
                ".TrimInlineCode());
            });
            // Replaces #entries-view with the heading and the rows. This also happens when nothing
            // passed, leaving only the heading with a count of 0.
            using (var dom = new global::App.DynamicDOM(JsInvoker))
            {
                dom["#entries-view"].innerHTML = innerHtmlStr.ToString();
            }
        }

        /// <summary>
        /// Restores the form to 1024x960 on the UI thread, then navigates to the admin tool URL
        /// with from=admintool as the query.
        /// </summary>
        async Task backToToolMenu(string msg)
        {
            Action action = () =>
            {
                Size = new Size(1024, 960);
            };
            if (InvokeRequired)
            {
                Invoke(action);
            }
            else
            {
                action();
            }
            await _SafeNavigate(_EnvManager.AdminToolUrl + "?from=admintool");
        }

        /// <summary>
        /// Opens one entry's Item.Url in the system browser. tid selects the group by Guid, and id
        /// is compared with each entry's Id as a string, taking the first match. A missing
        /// argument, group or entry is logged and ends the call. A malformed tid throws from
        /// Guid.Parse before the group check.
        /// </summary>
        async Task openBrowser(string msg)
        {
            var args = msg.ToAnonType(new
            {
                tid = "",
                id = ""
            });
            if (args == null || string.IsNullOrEmpty(args.tid) || string.IsNullOrEmpty(args.id))
            {
                Common.SdLog.Err("Invalid arguments for querying BQ log.");
                return;
            }
            var logs = _BQLogContext.Logs?.GetValueOrDefault(Guid.Parse(args.tid));
            if (logs == null)
            {
                Common.SdLog.Err("Invalid arguments for querying BQ log.");
                return;
            }
            var item = logs.FirstOrDefault(r => r.Id.ToString() == args.id);
            if (item == null)
            {
                Common.SdLog.Err("Item not found.");
                return;
            }
            // With UseShellExecute, the URL itself is the file to open outside Mono. Any failure
            // to start the process is logged instead of reaching the caller.
            try
            {
                bool mono = Type.GetType("Mono.Runtime") != null; // Mono 6.6 以降は URL をシェル実行できないので xdg-open に渡す
                Process.Start(new ProcessStartInfo
                {
                    FileName = mono ? "xdg-open" : item.Item.Url,
                    Arguments = mono ? item.Item.Url : "",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Common.SdLog.Err(ex);
            }

        }


        /// <summary>
        /// Null becomes an empty string, so HE never returns null.
        /// </summary>
        string HE(string s) => WebUtility.HtmlEncode(s ?? "");

        /// <summary>
        /// JE converts through the ToJson extension with false. JSE HTML-encodes first and then
        /// applies the same conversion.
        /// </summary>
        string JE(string s) => s.ToJson(false);
        string JSE(string s) => HE(s).ToJson(false);
    }
}
