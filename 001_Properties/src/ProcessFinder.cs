using System.Diagnostics;

namespace SymerenInstaller
{
    /// <summary>
    /// Process.GetProcessesByName の代わり。Mono では他の mono プロセスの ProcessName が "mono-sgen" になるため、
    /// コマンドラインの exe 名でも探す。
    /// </summary>
    internal static class ProcessFinder
    {
        public static Process[] GetProcessesByName(string name) =>
            Type.GetType("Mono.Runtime") == null ? Process.GetProcessesByName(name)
                : Process.GetProcesses().Where(p => _ExeName(p.Id) == name).ToArray();

        static string? _ExeName(int pid)
        {
            try { return File.ReadAllText($"/proc/{pid}/cmdline").Split('\0').Where(a => a.EndsWith(".exe")).Select(Path.GetFileNameWithoutExtension).FirstOrDefault(); }
            catch { return null; }
        }
    }
}
