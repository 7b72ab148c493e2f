/*
 * Sends batches of log strings to BigQuery tables as rows, each with a generated id, a UTC
 * timestamp string and the raw text. Both insert methods build their rows first. If no client
 * exists yet, they call BigQueryConnect through BackOff until it succeeds or the retries run out,
 * then insert into the table each one names. The client lives in a static field shared by all
 * callers and is built from a service-account key embedded as an assembly resource. Any exception
 * is logged through SdLog and returned as false.
 */
using System.Reflection;
using Azure.Core;
using Common;
using Google.Apis.Auth.OAuth2;
using Google.Cloud.BigQuery.V2;

namespace App.Infrastructure;


public class BigQueryHelper
{
    public record BQLOG(string id, string ts, string level, System.Dynamic.ExpandoObject dobj);
    public record BQJSON(string id, string ts, string level, string js);

    /// <summary>
    /// Shared by every caller; stays null until BigQueryConnect succeeds and is set back to null
    /// when a connect attempt throws.
    /// </summary>
    private static BigQueryClient _BqClient { get; set; }
    private static GoogleCredential _Credential { get; set; }
    internal class BackOff
    {
        /// <summary>
        /// Calls func up to maxRetry times and sleeps the calling thread after every false result
        /// or exception, doubling the delay each time, even after the last attempt; with maxRetry 5
        /// and initial 2000 the waits are 2, 4, 8, 16 and 32 seconds, about 62 seconds before false
        /// is returned.
        /// </summary>
        internal static bool ExponentialBackOffAndRetry(Func<bool> func, int maxRetry, int initial)
        {
            for (int i = 0; i < maxRetry; i++)
            {
                try
                {
                    if (func() == false)
                    {
                        Task.Delay(initial).Wait();
                        initial <<= 1;
                    }
                    else
                    {
                        return true;
                    }
                }
                catch
                {
                    Task.Delay(initial).Wait();
                    initial <<= 1; // 初回2sec → 4
                }
            }
            return false;
        }
    }
    public static bool BigQueryConnect()
    {
        try
        {
            // Takes the first manifest resource whose name contains the credential marker and
            // reads it as service-account key data; First throws when no resource matches, which
            // lands in the catch and returns false.
            var credential = Assembly.GetExecutingAssembly()
                .GetManifestResourceNames()
                .Where(r => r.Contains(".google.credential")).First();
            if (credential != null)
            {
                var scopes = new[] {
                    Google.Apis.Bigquery.v2.BigqueryService.Scope.Bigquery
                };
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(credential);
                var serviceAccountCredential = ServiceAccountCredential.FromServiceAccountData(stream);
                var scopedCredential = GoogleCredential.FromServiceAccountCredential(serviceAccountCredential).CreateScoped(scopes);
                _BqClient = BigQueryClient.Create("symerenai", scopedCredential);
                return true;
            }
        }
        catch
        {
            if (_BqClient != null)
            {
                _BqClient = null;
            }
        }
        return false;
    }
    public static bool InsertDevelopLog(List<string> jsonObjs)
    {
        try
        {
            var rows = jsonObjs.Select(r =>
            {
                var js = string.Empty;
                var ts = string.Empty;
                // Rows from MemMappedLogger.WriteLog start with a tick count and a pipe; that
                // prefix becomes the timestamp only when the pipe sits at index 18 and the digits
                // parse, with js set to the text after the pipe; otherwise the whole string is
                // kept and the current UTC time is used.
                var z = r.IndexOf('|');
                if (z == 18 && z > 0)
                {
                    if (long.TryParse(r.Substring(0, z), out var t))
                    {
                        var dt = new DateTime(t, DateTimeKind.Utc);
                        ts = dt.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
                        js = r.Substring(z + 1);
                    }
                    else
                    {
                        ts = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
                        js = r;
                    }
                }
                else
                {
                    ts = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
                    js = r;
                }
                var row = new BigQueryInsertRow(Guid.NewGuid().ToString());
                row.Add("ts", ts);
                row.Add("js", js);
                return row;
            })?.ToArray();
            if (_BqClient == null)
            {
                // Connects lazily; a failed connect makes the whole batch return false, so the
                // caller can keep its entries.
                if (!BackOff.ExponentialBackOffAndRetry(() => { return BigQueryConnect(); }, 5, 2000)) { return false; }
            }
            _BqClient.InsertRows("symeren_ai", "app-log", rows);
            return true;
        }
        catch (Exception ex)
        {
            SdLog.Err(ex.ToString(), System.ConsoleColor.Red);
            return false;
        }
    }
    public static bool InsertAdminLog(List<string> jsonObjs)
    {
        try
        {
            // No prefix is parsed here: every row gets the insertion time and keeps its text
            // unchanged.
            var rows = jsonObjs.Select(r =>
              {
                  var ts = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
                  var js = r;
                  var row = new BigQueryInsertRow(Guid.NewGuid().ToString());
                  row.Add("ts", ts);
                  row.Add("js", js);
                  return row;
              })?.ToArray();
            if (rows != null)
            {
                if (_BqClient == null)
                {
                    if (!BackOff.ExponentialBackOffAndRetry(() => { return BigQueryConnect(); }, 5, 2000)) { return false; }
                }
                _BqClient.InsertRows("symeren_ai", "admin-log", rows);
                return true;
            }
        }
        catch (Exception ex)
        {
            SdLog.Err(ex.ToString(), System.ConsoleColor.Red);

        }
        return false;
    }
}
