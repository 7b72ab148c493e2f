using System.Diagnostics;
using Common;

namespace AldeDor
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // A second instance signals the running one and exits. If the event cannot be opened,
            // it still exits, without any message.
            if (SymerenInstaller.ProcessFinder.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
            {
                // 起動中のマネージャを前面に出して終了する
                if (EventWaitHandle.TryOpenExisting(CMForm.BringToFrontEventName, out var evt)) evt.Set();
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new CMForm());
        }
    }
}
