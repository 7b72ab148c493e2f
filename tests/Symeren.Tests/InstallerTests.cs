using System.Diagnostics;
using Microsoft.Win32;
using Xunit;
using Installer = SymerenInstaller.SymerenInstaller;
using SymerenInstaller;

// Mono's WinForms is not safe with forms on two threads at once: the installer's forms never run beside the client manager's
[Collection("installer")]
public class InstallerTests : IDisposable
{
    const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
    const string VcKey = @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64";
    readonly string _Home = Environment.GetEnvironmentVariable("HOME")!;
    readonly string _MsiLog = Environment.GetEnvironmentVariable("MSIEXEC_LOG")!;

    public InstallerTests()
    {
        // Each test gets its own credential folder under HOME.
        Environment.SetEnvironmentVariable("SYMEREN_CREDENTIAL_DIR", Directory.CreateDirectory(Path.Combine(_Home, "cred-" + Guid.NewGuid())).FullName);
        // Each test reads this log to see only its own msiexec calls.
        File.Delete(_MsiLog);
        // Without the install record and the runtime key, every test starts as a machine the
        // installer has never seen.
        Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\LorlaRia", false);
        Registry.LocalMachine.DeleteSubKeyTree(VcKey, false);
    }

    public void Dispose()
    {
        // Removes the product keys tests register, so the next test is not taken as an upgrade or
        // a repeat install.
        Registry.LocalMachine.DeleteSubKeyTree(Uninstall + "{8507DC20-65BB-4A04-ADA9-A106B77AECD4}", false);
        Registry.LocalMachine.DeleteSubKeyTree(Uninstall + "{F11DED1E-6B3C-4186-842B-2B819E5F3F70}", false);
    }

    static void Click(Form f) => Ui.Field<Button>(f, "_InstallButton").PerformClick();
    static string? InstallLocation() => Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\LorlaRia\Symeren", "InstallLocation", null) as string;

    [Fact]
    public void StartShowsTheWindowAndASecondInstallerStops()
    {
        var form = new Installer();
        Assert.Equal("SymerenInstaller 0.8.0.X", form.Text);
        Assert.NotNull(Ui.Field<PictureBox>(form, "_Picture").Image);
        Assert.Equal("インストール", Ui.Field<Button>(form, "_InstallButton").Text);
        form.Dispose();

        string exe = typeof(Installer).Assembly.Location;
        using var first = Process.Start("mono", $"\"{exe}\"");
        // The pause lets the first installer be fully running before the second starts.
        Thread.Sleep(3000);
        using var second = Process.Start("mono", $"\"{exe}\"");
        try
        {
            Assert.True(WaitWindow("Instance Running"), "the second installer shows its warning");
            // 見えてから Return を、2 つ目が終わるまで送る
            for (int i = 0; i < 20 && !second.WaitForExit(500); i++)
                using (var key = Process.Start("xdotool", "search --onlyvisible --name \"Instance Running\" windowfocus --sync key Return")!)
                    if (!key.WaitForExit(5000)) key.Kill();
            Assert.True(second.HasExited);
            // Only the second installer may stop; the first keeps running.
            Assert.False(first.HasExited);
        }
        finally
        {
            if (!second.HasExited) second.Kill();
            first.Kill();
        }
    }

    static bool WaitWindow(string name)
    {
        // 40 tries 250 ms apart, about 10 s in all.
        for (int i = 0; i < 40; i++, Thread.Sleep(250))
        {
            using var p = Process.Start(new ProcessStartInfo("xdotool", $"search --onlyvisible --name \"{name}\"") { RedirectStandardOutput = true, UseShellExecute = false })!;
            // xdotool prints the id of every matching window, so any output means one was found.
            if (p.StandardOutput.ReadToEnd().Trim().Length > 0) return true;
        }
        return false;
    }

    [Fact]
    public void InstallStopsARunningClientManagerThenAsksForTheFolder()
    {
        // 利用者が起動したように、このプロセスの子ではない AldeDor.exe
        string dir = Path.GetDirectoryName(typeof(AldeDor.CMForm).Assembly.Location)!;
        // sh runs mono in the background, prints its pid and waits, so AldeDor.exe is sh's child
        // and not this process's.
        using var shell = Process.Start(new ProcessStartInfo("sh", "-c \"mono AldeDor.exe & echo $!; wait\"") { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true })!;
        // The first line sh prints is the pid.
        int pid = int.Parse(shell.StandardOutput.ReadLine());
        try
        {
            // Until exec, the pid's cmdline still shows the shell.
            Assert.True(AldeDorHost.WaitUntil(() => File.ReadAllText($"/proc/{pid}/cmdline").Contains("AldeDor.exe")));
            // Answers go in order: OK to the notice that it is being stopped, Cancel to the folder
            // browser.
            var texts = Ui.Run(new Installer(), f => { Click(f); f.Close(); }, Ui.Answer("OK"), Ui.Answer("Cancel"));
            Assert.Equal(new[] { "せど楽クライアントマネージャが起動中です。強制終了を試みます。", "Browse For Folder" }, texts);
            // sh's wait returns once AldeDor.exe has ended.
            Assert.True(shell.WaitForExit(1000), "AldeDor.exe has ended");
        }
        finally
        {
            // Killed by pid, because killing sh would leave AldeDor.exe running.
            if (!shell.HasExited) Process.GetProcessById(pid).Kill();
        }
    }

    [Fact]
    public void FreshInstallRunsTheRuntimeAndTheMsiAndRecordsTheFolder()
    {
        string folder = Directory.CreateDirectory(Path.Combine(_Home, "Symeren")).FullName;
        // Picks the folder, then confirms the runtime notice and the closing message.
        var texts = Ui.Run(new Installer(), Click, Ui.Folder(folder), Ui.Answer("OK"), Ui.Answer("OK"));

        Assert.Equal(new[] { "Browse For Folder", "必要なコンポーネントが足りていないので、インストールします.", "インストーラが終了しました。\r\nインストールアプリケーションも終了します。" }, texts);
        // Running the runtime installer records Installed = 1.
        Assert.Equal(1, Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + VcKey, "Installed", null));
        string msi = Path.Combine(Path.GetTempPath(), "Symeren.msi");
        // A fresh install calls msiexec without /quiet, unlike the upgrade.
        Assert.Equal($"/i {msi} TARGETDIR={folder}", File.ReadAllText(_MsiLog).Trim());
        Assert.Equal(folder, InstallLocation());
    }

    [Fact]
    public void InstallBranches()
    {
        // キャンセルするとボタンが戻る
        bool enabled = false;
        // Enabled is read inside the callback, after the Cancel has been answered.
        Ui.Run(new Installer(), f => { Click(f); enabled = Ui.Field<Button>(f, "_InstallButton").Enabled; f.Close(); }, Ui.Answer("Cancel"));
        Assert.True(enabled);
        // Cancelling never calls msiexec.
        Assert.False(File.Exists(_MsiLog));

        // 現バージョンが登録済み
        Registry.LocalMachine.CreateSubKey(Uninstall + "{F11DED1E-6B3C-4186-842B-2B819E5F3F70}")!.Close();
        var texts = Ui.Run(new Installer(), f => { Click(f); f.Close(); }, Ui.Answer("OK"));
        Assert.Equal(new[] { "すでにインストールされています" }, texts);
        Assert.Null(InstallLocation());
    }

    [Fact]
    public void UpgradeFindsTheOldClientManagerAndReinstalls()
    {
        Registry.LocalMachine.CreateSubKey(Uninstall + "{8507DC20-65BB-4A04-ADA9-A106B77AECD4}")!.Close();
        // The upgrade is expected to clear this status.
        CredentialManager.SetAppLifeStatus("AI", "ACTIVE");
        string desktop = Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop)).FullName;
        // With no AldeDor.exe on the desktop, the searches fail; the file appears only when the
        // fourth message is answered, so the next search finds it.
        File.Delete(Path.Combine(desktop, "AldeDor.exe"));

        var texts = Ui.Run(new Installer(), Click,
            Ui.Answer("OK"), Ui.Answer("OK"), Ui.Answer("OK"),
            Ui.Answer("OK", () => File.WriteAllText(Path.Combine(desktop, "AldeDor.exe"), "")),
            Ui.Answer("OK"), Ui.Answer("OK"));

        Assert.Equal("前バージョンを上書きします", texts[0]);
        Assert.StartsWith("前バージョンのせど楽クライアントマネージャが見つかりません。", texts[1]);
        Assert.StartsWith("指定されたフォルダにせど楽クライアントマネージャが見つかりません。", texts[3]);
        Assert.Equal("インストールが完了しました。", texts.Last());
        Assert.Equal("", CredentialManager.GetAppLifeStatus("AI"));
        string msi = Path.Combine(Path.GetTempPath(), "Symeren.msi");
        // The old product is removed first, then the new one is installed quietly into the desktop
        // folder.
        Assert.Equal(new[] { "/x {8507DC20-65BB-4A04-ADA9-A106B77AECD4} /quiet /norestart", $"/i {msi} TARGETDIR={desktop} /quiet /norestart" }, File.ReadAllLines(_MsiLog));
        Assert.Equal(desktop, InstallLocation());
    }

    [Fact]
    public void AFailedOrCancelledMsiIsReportedAndRecordsNothing()
    {
        Environment.SetEnvironmentVariable("MSIEXEC_EXIT", "87"); // msiexec の失敗 (引数の誤り)
        try
        {
            string folder = Directory.CreateDirectory(Path.Combine(_Home, "Symeren")).FullName;
            bool enabled = false;
            var form = new Installer();
            // 失敗の知らせに答えたあとでボタンを見て閉じる
            var closeAfter = Ui.Answer("OK", () => Task.Delay(500).ContinueWith(_ => form.BeginInvoke(new Action(() => { enabled = Ui.Field<Button>(form, "_InstallButton").Enabled; form.Close(); }))));
            var texts = Ui.Run(form, Click, Ui.Folder(folder), Ui.Answer("OK"), closeAfter);
            // The exit code of msiexec is shown to the user.
            Assert.Equal("インストールに失敗しました。(終了コード 87)", texts.Last());
            // After a failure the button can be pressed again.
            Assert.True(enabled);
            Assert.Null(InstallLocation());

            // 上書き: 前バージョンのアンインストールが失敗したら入れない
            Registry.LocalMachine.CreateSubKey(Uninstall + "{8507DC20-65BB-4A04-ADA9-A106B77AECD4}")!.Close();
            string desktop = Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop)).FullName;
            // This time AldeDor.exe is on the desktop, so the upgrade goes on to uninstall.
            File.WriteAllText(Path.Combine(desktop, "AldeDor.exe"), "");
            // Clears the first part's calls so only the upgrade's are compared.
            File.Delete(_MsiLog);
            enabled = false;
            texts = Ui.Run(new Installer(), f => { Click(f); enabled = Ui.Field<Button>(f, "_InstallButton").Enabled; f.Close(); }, Ui.Answer("OK"), Ui.Answer("OK"), Ui.Answer("OK"), Ui.Answer("OK"));
            Assert.Equal("前バージョンのアンインストールに失敗しました。(終了コード 87)", texts.Last());
            // Only the /x call: nothing is installed after the uninstall fails.
            Assert.Equal(new[] { "/x {8507DC20-65BB-4A04-ADA9-A106B77AECD4} /quiet /norestart" }, File.ReadAllLines(_MsiLog));
            Assert.True(enabled);
            Assert.Null(InstallLocation());
        }
        finally { Environment.SetEnvironmentVariable("MSIEXEC_EXIT", null); }
    }

    [Fact]
    public void CredentialsRoundTripThroughTheStore()
    {
        // A non-ASCII password checks that the store keeps the text unchanged.
        CredentialManager.SetPwd("u1", "pässword");
        CredentialManager.SetUserId("12345");
        Assert.True(CredentialManager.SetPassword("AI", "pw"));
        CredentialManager.SetUserId("AI", "uid-1");
        CredentialManager.SetAppLifeStatus("AI", "ACTIVE");

        Assert.Equal("pässword", CredentialManager.GetPwd("u1"));
        Assert.Equal("12345", CredentialManager.GetUserId());
        Assert.Equal("pw", CredentialManager.GetPassword("AI"));
        Assert.Equal("uid-1", CredentialManager.GetUserId("AI"));
        Assert.Equal("ACTIVE", CredentialManager.GetAppLifeStatus("AI"));
        // A missing password reads as null, while a missing status below reads as "".
        Assert.Null(CredentialManager.GetPwd("nobody"));
        Assert.Equal("", CredentialManager.GetAppLifeStatus("MK2"));
    }
}
