namespace SymerenInstaller
{
    /// <summary>
    /// .NET 6 以降の WinForms ジェネレータが生成するクラスの net48 版
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            // Must run before the first window is created, or WinForms throws.
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
