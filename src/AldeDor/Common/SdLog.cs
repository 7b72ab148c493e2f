using App.Infrastructure;

namespace Common
{
    /// <summary>
    /// ログ出力: コンソール (色付き)、管理者ログ窓 (CsHelper.Print)、共有メモリロガー (BigQuery app-log へ送られる JSON 1 行)
    /// </summary>
    public static class SdLog
    {
        /// <summary>
        /// The lock keeps each colour change and its line together when several threads log at
        /// once.
        /// </summary>
        private static readonly object _Lock = new object();

        public static Task Err(string msg, ConsoleColor color = ConsoleColor.Red) => _Write("error", msg, null, color);
        public static Task Err(string msg, object data, ConsoleColor color = ConsoleColor.Red) => _Write("error", msg, data, color);
        /// <summary>
        /// The exception text is appended straight after msg, with no separator.
        /// </summary>
        public static Task Err(string msg, Exception ex, ConsoleColor color = ConsoleColor.Red) => _Write("error", msg + ex, null, color);
        public static Task Err(Exception ex, ConsoleColor color = ConsoleColor.Red) => _Write("error", ex.ToString(), null, color);
        public static Task Warn(string msg, ConsoleColor color = ConsoleColor.DarkYellow) => _Write("warn", msg, null, color);
        public static Task Warn(string msg, object data, ConsoleColor color = ConsoleColor.DarkYellow) => _Write("warn", msg, data, color);
        public static Task Info(string msg, ConsoleColor color = ConsoleColor.Gray) => _Write("info", msg, null, color);
        public static Task Info(string msg, object data, ConsoleColor color = ConsoleColor.Gray) => _Write("info", msg, data, color);
        public static Task Debug(string msg, ConsoleColor color = ConsoleColor.DarkGray) => _Write("debug", msg, null, color);

        /// <summary>
        /// Writing is synchronous, and every overload returns an already completed task.
        /// </summary>
        private static Task _Write(string level, string msg, object? data, ConsoleColor color)
        {
            string dataJson = data?.ToJson() ?? "";
            lock (_Lock)
            {
                Console.ForegroundColor = color;
                Console.WriteLine($"[{level}] {msg} {dataJson}");
                Console.ResetColor();
            }
            CsHelper.Print(msg, color);
            // data is already a JSON string, so it is embedded as a string field, not as a nested
            // object. uid becomes "" when no user id is available.
            MemMappedLogger.Instance.WriteLog(new { level, msg = new { text = msg }, data = dataJson, uid = CredentialManager.GetUserId("AI") ?? "" }.ToJson());
            return Task.CompletedTask;
        }
    }
}
