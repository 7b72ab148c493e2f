// Stand-in for VC_redist.x64.exe, the Visual C++ runtime installer (a host program that cannot run here).
// It only records the runtime as installed, in the registry value that SymerenInstaller.IsVCRedistInstalled reads.
using Microsoft.Win32;

static class Program
{
    static void Main()
    {
        using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64");
        key.SetValue("Installed", 1, RegistryValueKind.DWord);
    }
}
