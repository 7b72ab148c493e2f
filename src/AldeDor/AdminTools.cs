/*
 * Loads per-day log data for admin views inside the form, from two sources: one nested context
 * fetches entries through BQHelper, and the other sends KQL queries to the Log Analytics REST API.
 * Each day is handled as a window from 15:00 UTC of the previous day to 15:00 UTC of the given
 * day. Results are cached as JSON files under the user data path and read back into lists. The Log
 * Analytics methods share one bearer token, which is fetched on demand and renewed after 55
 * minutes. They leave the parsed rows in LogEntries and the raw response in RawResult for the form
 * to read.
 */
using Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;
using File = System.IO.File;
using Path = System.IO.Path;
using Directory = System.IO.Directory;

namespace AldeDor;

public partial class CMForm : Form
{
    /// <summary>
    /// Keeps the entries of one day in two forms: a flat list, and the same entries grouped by
    /// TaskId with each group sorted by ts ascending.
    /// </summary>
    private class _BQLogContext_
    {
        public List<Common.MiviNo.Google.BQLogEntry>? LogEntries;
        public Dictionary<Guid, List<Common.MiviNo.Google.BQLogEntry>>? Logs;
        /// <summary>
        /// Returns true when both lists were filled, either from the cached file or from a fresh
        /// fetch. When forceQuery is true the cache is ignored and its file is overwritten.
        /// </summary>
        public async Task<bool> Query(string theDay, bool forceQuery)
        {
            try
            {
                DateTime sdt = DateTime.Parse(theDay, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal).AddHours(-9);
                // The date string is read as midnight UTC and then shifted. For a day D this gives
                // D 15:00 UTC, which names the cache file after D itself.
                DateTime edt = DateTime.Parse(theDay, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal).AddHours(15);

                var ud = Path.Combine(EnvManager.Instance.UserDataPath, "ADMIN", "GBQLog");
                if (Directory.Exists(ud) == false)
                {
                    Directory.CreateDirectory(ud);
                }
                string fileName = edt.ToString("yyyy-MM-dd") + "-gbqlog.json";
                string logFullPath = Path.Combine(ud, fileName);
                // 既にファイルが存在する場合はそれを利用する
                if (File.Exists(logFullPath) && forceQuery == false)
                {
                    // 既にデータが存在する場合は、そのまま利用
                    LogEntries = JsonConvert.DeserializeObject<List<Common.MiviNo.Google.BQLogEntry>>(File.ReadAllText(logFullPath))
                        ?.Where(r => r.Item != null).ToList();
                    // Deserializing a file that holds JSON null yields null here, and the method
                    // reports failure without touching Logs.
                    if (LogEntries == null) return false;

                    // Grouping runs before ToDictionary, so each TaskId appears once and the
                    // dictionary cannot hit a duplicate key.
                    Logs = (from x in LogEntries
                            group x by x.TaskId into g
                            select g).ToDictionary(x => x.Key, x => (from xx in x orderby xx.ts select xx).ToList());
                    return true;
                }

                // BQから取得
                var work = await Common.MiviNo.Google.BQHelper.QuerySearchItemsByUsersAsync(theDay);
                // The fetched result is written to the cache first and then read back from it.
                // This sends fresh data through the same deserialize and Item filter as the cached
                // path.
                File.WriteAllText(logFullPath, JsonConvert.SerializeObject(work));

                LogEntries = JsonConvert.DeserializeObject<List<Common.MiviNo.Google.BQLogEntry>>(File.ReadAllText(logFullPath))
                    ?.Where(r => r.Item != null).ToList();
                if (LogEntries == null) return false;

                Logs = (from x in LogEntries
                        group x by x.TaskId into g
                        select g).ToDictionary(x => x.Key, x => (from xx in x orderby xx.ts select xx).ToList());

                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including a date string that cannot be parsed, returns false.
                // LogEntries and Logs then keep whatever they held before the failing step.
                Common.SdLog.Err(ex, ConsoleColor.Red);
                return false;
            }
        }
    }

    public class ScriptGlobals
    {
        public Common.MiviNo.Google.BQLogEntry entry; // now accessible as 'entry'
        public List<Common.MiviNo.Google.BQLogEntry> entries; // now accessible as entries
    }

    private partial class _AzLogQueryContext_
    {
        /// <summary>
        /// Queries requests whose Name equals EndpointName, joined on OperationId with their
        /// non-empty traces for the selected day. The result is never cached, so every call goes to
        /// the service.
        /// </summary>
        public async Task<bool> DoAzFuncLogQueryAsync()
        {
            var workspace = _WorkspaceId;
            try
            {
                // 日付範囲を取得
                DateTime sdt = DateTime.Parse(SelectedDate, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal).AddHours(-9);
                DateTime edt = DateTime.Parse(SelectedDate, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal).AddHours(15);

                // AccessToken が無ければ取得する
                if (string.IsNullOrEmpty(ApiToken))
                {
                    ApiToken = await _GetAccessTokenAsync(_TenantId, _ClientId, _ClientSecret);
                }
                // 有効期限のチェック
                else if (DateTime.UtcNow - TokenObtained > TimeSpan.FromMinutes(55))
                {
                    ApiToken = await _GetAccessTokenAsync(_TenantId, _ClientId, _ClientSecret);
                }
                // An empty token means the token request failed, and the query is not sent.
                if (string.IsNullOrEmpty(ApiToken)) return false;

                using var client = new HttpClient();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ApiToken);

                // UTCに変換
                string sdate = sdt.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                string edate = edt.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

                // KQLクエリを送信
                var kql = new
                {
                    query = $@"
                                AppRequests
                                | where TimeGenerated between (datetime(""{sdate}"") .. datetime(""{edate}""))
                                | where Name == ""{EndpointName}""
                                | join kind=inner (
                                    AppTraces
                                    | where TimeGenerated between (datetime(""{sdate}"") .. datetime(""{edate}""))
                                    | where isnotempty(Message)
                                ) on OperationId
                                | project TimeGenerated, OperationId, OperationName, SeverityLevel, Message
                                | order by TimeGenerated asc
                                ".TrimInlineCode()
                };
                // The anonymous object has a single query property, and it is serialized as the
                // JSON request body.
                var content = new StringContent(kql.ToJson(false), System.Text.Encoding.UTF8, "application/json");

                // The base address comes from the LogAnalyticsEndpoint setting, with the public
                // API host as the fallback.
                var response = await client.PostAsync($@"{EnvManager.Instance.Get("LogAnalyticsEndpoint", "https://api.loganalytics.io")}/v1/workspaces/{workspace}/query", content);

                // 結果を取得
                RawResult = await response.Content.ReadAsStringAsync();
                // A successful response holds a tables array, and only the table named
                // PrimaryResult is used. An error body without it returns false, and a body that
                // is not JSON throws into the catch.
                var table = (JObject.Parse(RawResult)["tables"] as JArray)?
                            .FirstOrDefault(t => t["name"]?.ToString() == "PrimaryResult");
                if (table == null) return false;

                var columns = table?["columns"] as JArray;   // カラム名
                var rows = table?["rows"] as JArray;        // 行の実体（配列の配列）

                // Row cells are read by position in the order of the project clause. A severity
                // that is missing or not numeric becomes 0. The list is sorted newest first,
                // reversing the ascending order of the query.
                LogEntries = rows?.Select(row => new CMForm.LogEntry(
                                row[0].ToObject<DateTime>(),
                                row[1]?.ToString() ?? "",
                                row[2]?.ToString() ?? "",
                                int.TryParse(row[3]?.ToString(), out int s) ? s : 0,
                                row[4]?.ToString() ?? ""
                                ))
                            .OrderByDescending(r => r.TimeGenerated)
                            .ToList();
                return true;
            }
            catch (Exception ex)
            {
                Common.SdLog.Err(@"[AzFunc KQL] Log query error", ex, ConsoleColor.Red);
                return false;
            }
        }

        /// <summary>
        /// Client traces whose message starts with CLILOG are cached per day. A finished day is
        /// read from its file once it exists. The current day uses a separate temp file that grows
        /// through incremental queries, and its high-water mark is kept in QueryInfo.json.
        /// </summary>
        public async Task<bool> DoNuxtLogQueryAsync()
        {
            var workspace = _WorkspaceWebAppInsightId;
            try
            {
                // 日付範囲を取得
                DateTime sdt = DateTime.Parse(SelectedDate, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal).AddHours(-9);
                DateTime edt = DateTime.Parse(SelectedDate, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal).AddHours(15);

                var ud = Path.Combine(EnvManager.Instance.UserDataPath, "ADMIN", "NuxtLog");
                if (Directory.Exists(ud) == false)
                {
                    Directory.CreateDirectory(ud);
                }
                string fileName = edt.ToString("yyyy-MM-dd") + "-nuxtlog.json";
                string logFullPath = Path.Combine(ud, fileName);
                string queryInfoPath = Path.Combine(ud, "QueryInfo.json");
                // When QueryInfo.json is absent, last stays DateTime.MinValue, and that value
                // forces a full query below.
                var queryInfo = File.Exists(queryInfoPath)
                                    ? File.ReadAllText(queryInfoPath).ToAnonType(new { last = DateTime.MinValue })
                                    : new { last = DateTime.MinValue };

                // そもそも終わってる（絶対に更新がない）場合は、キャッシュから取得して終わり
                bool isToday = ((sdt <= DateTime.UtcNow && DateTime.UtcNow < edt) ? true : false);
                if (isToday)
                {
                    fileName = edt.ToString("yyyy-MM-dd") + "-nuxtlog.temp.json";
                    logFullPath = Path.Combine(ud, fileName);
                }
                // Only windows that have already ended are served from the cache. Today's window
                // ends in the future, so the current day and later days always query the service.
                if (edt < DateTime.UtcNow && File.Exists(logFullPath))
                {
                    LogEntries = JsonConvert.DeserializeObject<List<CMForm.LogEntry>>(File.ReadAllText(logFullPath));
                    return true;
                }

                // AccessToken が無ければ取得する
                if (string.IsNullOrEmpty(ApiToken))
                {
                    ApiToken = await _GetAccessTokenAsync(_TenantId, _ClientId, _ClientSecret);
                }
                // 有効期限のチェック
                else if (DateTime.UtcNow - TokenObtained > TimeSpan.FromMinutes(55))
                {
                    ApiToken = await _GetAccessTokenAsync(_TenantId, _ClientId, _ClientSecret);
                }
                if (string.IsNullOrEmpty(ApiToken)) return false;

                using var client = new HttpClient();
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ApiToken);

                // UTCに変換
                string sdate = sdt.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                string edate = edt.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                string kqltemp = string.Empty;
                // queryInfo.last から現在までの差分のみを取得する場合(today file only)
                bool isMerge = false;
                // The incremental path needs both a temp file for today and a recorded last time.
                // Its query has a lower bound only, so it returns everything after last.
                if (isToday && File.Exists(logFullPath) && queryInfo.last != DateTime.MinValue)
                {
                    sdate = queryInfo.last.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                    kqltemp = @"
                                AppTraces
                                | where TimeGenerated > datetime(""SDATE"")
                                | where Message startswith ""CLILOG""
                                | project TimeGenerated, OperationId, OperationName, SeverityLevel, Message
                                ".TrimInlineCode().Replace(
                                    "SDATE", sdate
                                );
                    // The mark is set five minutes behind now so that the next run overlaps. For
                    // example, a run at 10:00 stores 09:55, and the next run fetches rows after
                    // 09:55 again.
                    queryInfo = new { last = DateTime.UtcNow.AddMinutes(-5) };
                    isMerge = true;
                }
                else
                {
                    kqltemp = @"
                                AppTraces
                                | where TimeGenerated between (datetime(""SDATE"") .. datetime(""EDATE""))
                                | where Message startswith ""CLILOG""
                                | project TimeGenerated, OperationId, OperationName, SeverityLevel, Message
                                ".TrimInlineCode().Replace("SDATE", sdate).Replace("EDATE", edate);
                    // A full query also records the mark, so the next call for the current day can
                    // switch to the incremental path.
                    queryInfo = new { last = DateTime.UtcNow.AddMinutes(-5) };
                }

                // KQLクエリを送信
                var kql = new
                {
                    query = kqltemp
                };
                var content = new StringContent(kql.ToJson(false), System.Text.Encoding.UTF8, "application/json");

                var response = await client.PostAsync($@"{EnvManager.Instance.Get("LogAnalyticsEndpoint", "https://api.loganalytics.io")}/v1/workspaces/{workspace}/query", content);

                // 結果を取得
                RawResult = await response.Content.ReadAsStringAsync();
                var table = (JObject.Parse(RawResult)["tables"] as JArray)?
                            .FirstOrDefault(t => t["name"]?.ToString() == "PrimaryResult");
                if (table == null) return false;

                var columns = table?["columns"] as JArray;   // カラム名
                var rows = table?["rows"] as JArray;        // 行の実体（配列の配列）

                LogEntries = rows?.Select(row => new CMForm.LogEntry(
                                row[0].ToObject<DateTime>(),
                                row[1]?.ToString() ?? "",
                                row[2]?.ToString() ?? "",
                                int.TryParse(row[3]?.ToString(), out int s) ? s : 0,
                                row[4]?.ToString() ?? ""
                                ))
                            .OrderByDescending(r => r.TimeGenerated)
                            .ToList();

                // When the old file deserializes to null, an empty list is used, so the merge
                // still keeps the new rows.
                if (isMerge)
                {
                    var oldLogEntries = JsonConvert.DeserializeObject<List<CMForm.LogEntry>>(File.ReadAllText(logFullPath))
                                    ?? new List<CMForm.LogEntry>();
                    // 差分は前回の 5 分前から取り直すので、重なった分は 1 つにする
                    LogEntries = LogEntries.Concat(oldLogEntries).Distinct().OrderByDescending(r => r.TimeGenerated).ToList();
                }
                // This writes the temp file for the current day and the final file for any other
                // day. A past day's file is never requested again once it exists.
                File.WriteAllText(logFullPath, JsonConvert.SerializeObject(LogEntries));
                if (isToday) File.WriteAllText(queryInfoPath, JsonConvert.SerializeObject(queryInfo)); // 差分の起点は今日のログだけのもの
                return true;

            }
            catch (Exception ex)
            {
                Common.SdLog.Err(ex, ConsoleColor.Red);
                return false;
            }
        }

        /// <summary>
        /// Requests a token with the OAuth2 client-credentials grant, using the Log Analytics API
        /// as the resource. Any failure returns an empty string, which callers treat as having no
        /// token.
        /// </summary>
        private async Task<string> _GetAccessTokenAsync(string tenantId, string clientId, string clientSecret)
        {
            try
            {
                using var http = new HttpClient();
                var values = new Dictionary<string, string>
                                                    {
                                                        { "grant_type", "client_credentials" },
                                                        { "client_id", clientId },
                                                        { "client_secret", clientSecret },
                                                        { "resource", "https://api.loganalytics.io" }
                                                    };

                var content = new FormUrlEncodedContent(values);
                // The authority host comes from the AzureAdEndpoint setting, and the tenant id
                // forms the first path segment.
                var response = await http.PostAsync($@"{EnvManager.Instance.Get("AzureAdEndpoint", "https://login.microsoftonline.com")}/{tenantId}/oauth2/token", content);
                var responseString = await response.Content.ReadAsStringAsync();
                using var json = System.Text.Json.JsonDocument.Parse(responseString);
                // This is stamped after the response parses as JSON. If access_token is then
                // missing, the lookup throws and an empty string is still returned.
                TokenObtained = DateTime.UtcNow;
                return json.RootElement.GetProperty("access_token").GetString();
            }
            catch (Exception ex)
            {
                Common.SdLog.Err(@"[AzFunc KQL] getting access token error", ex, ConsoleColor.Red);
                return string.Empty;
            }
        }
    }
}
