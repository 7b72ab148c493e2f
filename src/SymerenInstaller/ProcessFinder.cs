using System.Diagnostics;

namespace SymerenInstaller
{
    /// <summary>
    /// Process.GetProcessesByName の代わり。Mono では他の mono プロセスの ProcessName が "mono-sgen" になるため、
    /// コマンドラインの exe 名でも探す。
    /// </summary>
    internal static class ProcessFinder
    {
        /// <summary>
        /// On Mono the match is the first *.exe argument in /proc/&lt;pid&gt;/cmdline, compared
        /// without extension, so pass names without ".exe".
        /// </summary>
        public static Process[] GetProcessesByName(string name) =>
            Type.GetType("Mono.Runtime") == null ? Process.GetProcessesByName(name)
                : Process.GetProcesses().Where(p => _ExeName(p.Id) == name).ToArray();

        /// <summary>
        /// Process.WaitForExit の代わり。Mono では自分が起動していないプロセスの WaitForExit がすぐに戻るため、HasExited を見て待つ。
        /// </summary>
        public static bool WaitForExit(Process p, int milliseconds)
        {
            if (Type.GetType("Mono.Runtime") == null) return p.WaitForExit(milliseconds);
            // Polls HasExited every 50 ms; false once the deadline passes while the process is
            // still running.
            for (var end = DateTime.UtcNow.AddMilliseconds(milliseconds); !p.HasExited; Thread.Sleep(50))
                if (DateTime.UtcNow > end) return false;
            return true;
        }

        static string? _ExeName(int pid)
        {
            // A process that has gone or whose cmdline cannot be read gives null and so never
            // matches.
            try { return File.ReadAllText($"/proc/{pid}/cmdline").Split('\0').Where(a => a.EndsWith(".exe")).Select(Path.GetFileNameWithoutExtension).FirstOrDefault(); }
            catch { return null; }
        }
    }
}
