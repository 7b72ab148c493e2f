/*
 * Starts the installer form, but only when one copy is running: it counts processes under this
 * executable's process name and, if more than one is found, shows a warning and exits.
 */
using Microsoft.Win32;
using System.Diagnostics;
using static SymerenInstaller.CredentialManager;

namespace SymerenInstaller
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            int count = ProcessFinder.GetProcessesByName( Process.GetCurrentProcess().ProcessName).Length;
            if (count > 1)
            {
                MessageBox.Show("別のインストーラが動作中です。", "Instance Running", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return; // 2重起動を禁止する場合

            }

            ApplicationConfiguration.Initialize();
            Application.Run(new SymerenInstaller());
        }
    }
}
