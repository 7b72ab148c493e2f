// Stands in for Google.Cloud.BigQuery.V2 and Google.Apis.Bigquery.v2: BigQuery is a cloud service and
// NuGet does not serve those client packages here. Only the members the product calls (BigQueryHelper,
// BQHelper). Each table is a JSON-lines file <folder>/<project>/<dataset>/<table>.jsonl, one JSON object
// of the row's fields per line; <folder> is %SYMEREN_BIGQUERY_DIR%, default
// LocalApplicationData/LorlaRia/Symeren/BigQuery. InsertRows appends (insert ids are not de-duplicated).
// ExecuteQueryAsync is NO SQL engine, a plain stand-in: it returns every row of the table named by the
// backquoted `project.dataset.table` after FROM; the select list, WHERE and parameters are ignored.
// The credential is accepted but not used (nothing authenticates).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Google.Apis.Bigquery.v2
{
    public class BigqueryService
    {
        public class Scope
        {
            public const string Bigquery = "https://www.googleapis.com/auth/bigquery";
        }
    }
}

namespace Google.Cloud.BigQuery.V2
{
    public enum BigQueryDbType { String }

    public sealed class BigQueryParameter
    {
        // Kept for the call shape only: without a SQL engine there is nothing to bind to.
        public BigQueryParameter(string name, BigQueryDbType type, object value) { }
    }

    public sealed class BigQueryInsertRow
    {
        internal readonly JObject Fields = new JObject();

        // The insert id only de-duplicates in the real service; this stand-in does not.
        public BigQueryInsertRow(string insertId) { }

        public void Add(string name, object value) =>
            Fields[name] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
    }

    public sealed class BigQueryRow
    {
        private readonly JObject _fields;
        internal BigQueryRow(JObject fields) => _fields = fields;

        /// <summary>The field's JSON value (string, long, double, bool; objects/arrays as JToken); null when absent.</summary>
        public object this[string name] =>
            _fields.TryGetValue(name, out var t) ? (t is JValue v ? v.Value : t) : null;
    }

    public sealed class BigQueryResults : IEnumerable<BigQueryRow>
    {
        private readonly List<BigQueryRow> _rows;
        internal BigQueryResults(List<BigQueryRow> rows) => _rows = rows;
        public IEnumerator<BigQueryRow> GetEnumerator() => _rows.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class BigQueryClient
    {
        private static readonly object FileLock = new object();
        private static readonly Regex FromTable = new Regex(@"\bFROM\s+`([^`]+)`", RegexOptions.IgnoreCase);
        private readonly string _projectId;
        private readonly string _folder;

        private BigQueryClient(string projectId)
        {
            _projectId = projectId;
            _folder = Environment.GetEnvironmentVariable("SYMEREN_BIGQUERY_DIR") is string dir && dir.Length > 0
                ? dir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorlaRia", "Symeren", "BigQuery");
        }

        public static BigQueryClient Create(string projectId, GoogleCredential credential) =>
            new BigQueryClient(projectId ?? throw new ArgumentNullException(nameof(projectId)));

        public void InsertRows(string datasetId, string tableId, params BigQueryInsertRow[] rows)
        {
            var text = new StringBuilder();
            foreach (var row in rows) text.Append(row.Fields.ToString(Formatting.None)).Append('\n');
            string file = TableFile(_projectId, datasetId, tableId);
            lock (FileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using var fs = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                byte[] bytes = new UTF8Encoding(false).GetBytes(text.ToString());
                fs.Write(bytes, 0, bytes.Length);
            }
        }

        public Task<BigQueryResults> ExecuteQueryAsync(string sql, IEnumerable<BigQueryParameter> parameters = null) =>
            Task.Run(() =>
            {
                var m = FromTable.Match(sql ?? "");
                if (!m.Success) throw new ArgumentException("BigQuery stand-in: no `project.dataset.table` after FROM: " + sql);
                var parts = m.Groups[1].Value.Split('.');
                string file = parts.Length == 3 ? TableFile(parts[0], parts[1], parts[2])
                    : parts.Length == 2 ? TableFile(_projectId, parts[0], parts[1])
                    : throw new ArgumentException("BigQuery stand-in: bad table name " + m.Groups[1].Value);
                string[] lines;
                lock (FileLock)
                {
                    if (!File.Exists(file)) return new BigQueryResults(new List<BigQueryRow>());
                    using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    lines = new StreamReader(fs, Encoding.UTF8).ReadToEnd().Split('\n');
                }
                var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
                return new BigQueryResults(lines.Where(l => l.Trim().Length > 0)
                    .Select(l => new BigQueryRow(JsonConvert.DeserializeObject<JObject>(l, settings))).ToList());
            });

        private string TableFile(string project, string dataset, string table) =>
            Path.Combine(_folder, project, dataset, table + ".jsonl");
    }
}
