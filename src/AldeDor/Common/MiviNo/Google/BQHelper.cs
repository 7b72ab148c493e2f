/*
 * Sends log rows to BigQuery and reads them back through one static client that is created on
 * demand from a service-account credential embedded as an assembly resource. Every insert or query
 * method first checks that client and, if it is null, calls BigQueryConnect through BackOff's
 * retry loop before doing any work. Insert methods turn records into BigQueryInsertRow objects and
 * stream them to a fixed dataset and table, logging failures and returning false. Query methods
 * build SQL over a time window and turn the js column into dynamic objects or BQLogEntry records,
 * returning null on failure.
 */
using Google.Apis.Auth.OAuth2;
using Google.Cloud.BigQuery.V2;
using System.Dynamic;
using System.Runtime.InteropServices;
using Common;
using Common.DataTypes;

namespace Common.MiviNo.Google
{
    // BQHelper: BigQueryへのログ送信クラス
    //   接続情報とBQヘルパーインスタンス
    //   BigQuery接続メソッド このメソッドを呼んでfalseが返ってきたら動作停止すべき
    //   ログ送信メソッド
    public class BQHelper
    {
        /// <summary>
        /// Static, so it is shared by every BQHelper instance; null means not connected, and each
        /// method reconnects before use.
        /// </summary>
        private static BigQueryClient? _BqClient { get; set; }
        private static GoogleCredential? _Credential { get; set; }

        public static bool BigQueryConnect()
        {
            try
            {
                // Takes the first embedded resource whose name contains ".google.credential"; with
                // none present, false is returned without throwing.
                var res = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames().FirstOrDefault(r => r.Contains(".google.credential"));
                if (res == null) return false;
                string[] scopes = { global::Google.Apis.Bigquery.v2.BigqueryService.Scope.Bigquery };
                using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(res);
                // The service-account JSON is read from the resource stream and scoped to the
                // BigQuery scope only.
                var credential = global::Google.Apis.Auth.OAuth2.GoogleCredential.FromServiceAccountCredential(
                    global::Google.Apis.Auth.OAuth2.ServiceAccountCredential.FromServiceAccountData(stream)).CreateScoped(scopes);
                _BqClient = BigQueryClient.Create("symerenai", credential);
                return true;
            }
            catch
            {
                // Resetting to null on any failure makes the next insert or query attempt the
                // connection again.
                _BqClient = null;
                return false;
            }
        }
        /// <summary>
        /// BQLOG carries a dynamic payload that InsertObjects serializes to JSON, while BQJSON
        /// carries JSON that is already a string and is stored as is.
        /// </summary>
        public record BQLOG(string id, string ts, string level, ExpandoObject dobj);
        public record BQJSON(string id, string ts, string level, string js);
        public bool InsertObjects(List<BQLOG> dynObjs)
        {
            try
            {
                var BqRow = dynObjs.Select(r =>
                {
                    // A new GUID is the row's insert id, which BigQuery streaming uses for
                    // best-effort de-duplication; calling again with the same list creates new
                    // ids.
                    var row = new BigQueryInsertRow(Guid.NewGuid().ToString());
                    row.Add("id", r.id ?? ""); // 生成したユニークIDを渡す。指定しないと重複チェックされない。
                    row.Add("ts", r.ts);
                    // The record's level goes into column "lv", which QueryObjectsByAsin filters
                    // on with the value 'data'.
                    row.Add("lv", r.level);
                    row.Add("js", Newtonsoft.Json.JsonConvert.SerializeObject(r.dobj));
                    return row;
                })?.ToArray();
                // Connects only when no client exists: with 5 tries starting at 2000 ms, the waits
                // are 2000, 4000, 8000, 16000 and 32000 ms, so this call can block for about 62 s
                // before returning false.
                if (_BqClient == null) if (!BackOff.ExponentialBackOffAndRetry(() => BigQueryConnect(), 5, 2000)) return false;
                _BqClient.InsertRows("symeren_ai", "symeren-log", BqRow);
                return true;
            }
            catch (Exception e)
            {
                SdLog.Err(e.ToString());
                return false;
            }
        }
        public bool InsertJson(List<BQJSON> jsonObjs)
        {
            try
            {
                var BqRow = jsonObjs.Select(r =>
                {
                    var row = new BigQueryInsertRow(Guid.NewGuid().ToString());
                    row.Add("id", r.id ?? ""); // 生成したユニークIDを渡す。指定しないと重複チェックされない。
                    row.Add("ts", r.ts);
                    row.Add("lv", r.level);
                    row.Add("js", r.js);
                    return row;
                })?.ToArray();
                if (_BqClient == null) if (!BackOff.ExponentialBackOffAndRetry(() => BigQueryConnect(), 5, 2000)) return false;
                _BqClient.InsertRows("symeren_ai", "symeren-log", BqRow);
                return true;
            }
            catch (Exception e)
            {
                SdLog.Err(e.ToString());
                return false;
            }
        }
        public bool InsertDevelopLog(List<object> jsonObjs)
        {
            try
            {
                var BqRow = jsonObjs.Select(r =>
                {
                    var row = new BigQueryInsertRow(Guid.NewGuid().ToString());
                    // Only the js column is filled, from each object's ToJson result.
                    row.Add("js", r.ToJson());
                    return row;
                })?.ToArray();
                if (_BqClient == null) if (!BackOff.ExponentialBackOffAndRetry(() => BigQueryConnect(), 5, 2000)) return false;
                _BqClient.InsertRows("symeren_ai", "develop-log", BqRow);
                return true;
            }
            catch (Exception e)
            {
                SdLog.Err(e.ToString());
                return false;
            }
        }
        public List<dynamic>? QueryObjectsByAsin(string asin, int cacheDurationInHour = 1)
        {
            // An invalid ASIN returns null before any connection is attempted.
            if (!Asin.Validate(asin)) return default;
            try
            {
                if (_BqClient == null) if (!BackOff.ExponentialBackOffAndRetry(() => BigQueryConnect(), 5, 2000)) return default;
                // The window runs from now minus cacheDurationInHour to now in UTC; with the
                // default of 1 and a current time of 10:00, start is 09:00 and end is 10:00.
                DateTime Date = DateTime.UtcNow;
                Date = Date.AddHours(-cacheDurationInHour);
                string start = Date.ToString("yyyy-MM-dd'T'HH:mm:ss");
                Date = DateTime.UtcNow;
                string end = Date.ToString("yyyy-MM-dd'T'HH:mm:ss");
                // Rows whose _PARTITIONTIME is NULL, such as those still in the streaming buffer,
                // are also matched, so recent inserts are not missed.
                var Query = $"select lv, js from `symerenai.symeren_ai.symeren-log` " +
                    $"where (_PARTITIONTIME BETWEEN TIMESTAMP(\"{start}\") and TIMESTAMP(\"{end}\") or _PARTITIONTIME is NULL) " +
                    $"and lv = 'data' and JSON_VALUE(js.amazon.Asin)=@asin";
                // The ASIN is sent as a query parameter, while the two times are written into the
                // SQL text.
                var Parameters = new[] { new BigQueryParameter("asin", BigQueryDbType.String, asin) };
                // Result blocks the calling thread until the async query finishes.
                var Ret = _BqClient?.ExecuteQueryAsync(Query, Parameters).Result;
                if (Ret != null)
                {
                    List<dynamic> data = new List<dynamic>();
                    foreach (var row in Ret)
                    {
                        // Each js value becomes an ExpandoObject, so callers read fields
                        // dynamically.
                        var dobj = Newtonsoft.Json.JsonConvert.DeserializeObject<ExpandoObject>((row["js"]).ToString());
                        data.Add(dobj);
                    }
                    return data;
                }
                else return default;
            }
            catch
            {
                // Any exception is swallowed and null returned, with no log, unlike the insert
                // methods.
                return default;
            }
        }
        public static async Task<List<BQLogEntry>?> QuerySearchItemsByUsersAsync(string day)
        {
            try
            {
                if (_BqClient == null) if (!BackOff.ExponentialBackOffAndRetry(() => BigQueryConnect(), 5, 2000)) return default;
                // Parses day as UTC and moves back 9 hours; with end at plus 15 hours the window
                // is 24 hours, so day D at 00:00 yields D-1 15:00Z to D 15:00Z, the calendar day
                // in UTC+9.
                string start = DateTime.Parse(day, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal).AddHours(-9).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                string end = DateTime.Parse(day, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal).AddHours(15).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
                // Selects app-log rows whose $.msg.text is exactly the literal tag.
                string Query = $"SELECT ts, js FROM `symerenai.symeren_ai.app-log` WHERE JSON_VALUE(js, '$.msg.text') = '[PriceScouterItem]' AND ts BETWEEN TIMESTAMP('{start}') AND TIMESTAMP('{end}')";
                var Ret = await _BqClient.ExecuteQueryAsync(Query);
                if (Ret != null)
                {
                    List<BQLogEntry> logs = new List<BQLogEntry>();
                    foreach (var row in Ret)
                    {
                        DateTime dateTime = DateTime.Parse(row["ts"].ToString());
                        // The js column is read into an object with string fields data and uid.
                        var res = row["js"]?.ToString()?.ToAnonType(new { data = "", uid = "" });
                        try
                        {
                            if (res != null)
                            {
                                // data holds a nested JSON string for BQLogEntry; its ts and uid
                                // are then replaced by the row's ts column and the outer uid.
                                var r = Newtonsoft.Json.JsonConvert.DeserializeObject<BQLogEntry>(res.data);
                                if (r != null)
                                {
                                    logs.Add(r with { ts = dateTime, uid = res.uid });
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // A row that fails to parse is logged at debug level and skipped, so
                            // other rows are still returned.
                            if (res != null)
                                SdLog.Debug(res.data);
                            SdLog.Debug(e.ToString());
                        }
                    }
                    return logs;
                }
                else return default;
            }
            catch (Exception e)
            {
                SdLog.Err(e.ToString());
                return default;
            }
        }
    }
    class BackOff
    {
        /// <summary>
        /// Calls func up to maxRetry times; after each false result or exception it waits initial
        /// ms and doubles initial, including after the final attempt, and returns true on the first
        /// success.
        /// </summary>
        public static bool ExponentialBackOffAndRetry(Func<bool> func, int maxRetry, int initial)
        {
            for (int i = 0; i < maxRetry; i++)
            {
                try
                {
                    if (!func())
                    {
                        Task.Delay(initial).Wait();
                        initial = initial << 1;
                    }
                    else
                        return true;
                }
                catch
                {
                    Task.Delay(initial).Wait();
                    initial = initial << 1;
                }
            }
            // Reached only when every attempt failed; exceptions from func are never rethrown.
            return false;
        }
    }

}
