/*
 * Runs a WinForms installer driven by one button: it stops a running AldeDor process, then checks
 * the machine's uninstall registry for the previous and current product codes. A previous install
 * leads to an upgrade path: it finds the folder holding AldeDor.exe, silently uninstalls the old
 * product and silently installs the embedded MSI into that folder. A fresh install asks for a
 * folder, checks free space, installs the VC++ x64 runtime from an embedded resource when it is
 * missing, and launches the MSI interactively with an Exited handler. _InstalledPath carries the
 * target folder to the code that writes it under HKCU as InstallLocation before the form closes.
 * CredentialManager wraps the Windows credential store to read and write UTF-16 string values
 * under generic targets; the installer uses it only to clear an app life status before upgrading.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SymerenInstaller;

public class SymerenInstaller : Form
{
    /// <summary>
    /// 40 × 1024 × 1024 × 1024 = 42949672960 bytes, so this matches the 40GB in the free-space
    /// error message.
    /// </summary>
    const long _RecommendedFreeSpace = 42949672960;

    /// <summary>
    /// 前バージョンのプロダクトコード
    /// </summary>
    const string _OldProductCode = "{8507DC20-65BB-4A04-ADA9-A106B77AECD4}";
    /// <summary>
    /// 現バージョンのプロダクトコード
    /// </summary>
    const string _CurProductCode = "{F11DED1E-6B3C-4186-842B-2B819E5F3F70}";

    /// <summary>
    /// Stays null because InitializeComponent never creates a container; Dispose only disposes it
    /// when non-null.
    /// </summary>
    private System.ComponentModel.IContainer components = null;
    private PictureBox _Picture;
    private Label _TitleLabel;
    private Button _InstallButton;

    /// <summary>
    /// Target folder for the current run. The fresh-install path sets it just before msiexec
    /// starts, and the upgrade path sets it from the located AldeDor.exe. _InstallerExit registers
    /// it only when it is non-empty.
    /// </summary>
    string _InstalledPath = String.Empty;

    public SymerenInstaller()
    {
        InitializeComponent();
    }

    /// <summary>
    /// VC++ ランタイム (x64) がインストール済みかチェック
    /// </summary>
    private bool IsVCRedistInstalled()
    {
        // The runtime counts as installed only when the "Installed" value reads as the string "1".
        // A missing key or value gives null through the ?. chain, which compares false.
        using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64"))
        {
            return key?.GetValue("Installed")?.ToString() == "1";
        }
    }

    private void _InstallButtonClick(object sender, EventArgs e)
    {
        // Disabling the button blocks a second click while the flow runs. Each early return
        // re-enables it, and the upgrade path re-enables it itself on cancel or failure.
        _InstallButton.Enabled = false;

        Process[] processes = ProcessFinder.GetProcessesByName("AldeDor");
        if (processes.Length > 0)
        {

            // 最初の1個だけ取得
            MessageBox.Show("せど楽クライアントマネージャが起動中です。強制終了を試みます。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // Only the first matching process is killed. The install is aborted when
            // ProcessFinder.WaitForExit reports that it did not exit within the 10000 ms limit.
            Process p = processes[0];
            p.Kill();
            if (!ProcessFinder.WaitForExit(p, 10000) /* ms */)
            {
                MessageBox.Show("せど楽クライアントマネージャを終了できませんでした。手動で終了してください。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _InstallButton.Enabled = true;
                return;
}
        }

        // This per-user local folder is the default selection offered by the folder dialog below.
        // CreateDirectory does nothing when the folder already exists.
        string SymerenAppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorlaRia", "Symeren");
        Directory.CreateDirectory(SymerenAppDataPath);

        // バージョン検知
        if (IsInstalled(_OldProductCode))
        {
            // The previous product code is checked first, so a machine where both codes are
            // registered takes the upgrade path. That path shows its own dialogs and ends the
            // flow.
            MessageBox.Show("前バージョンを上書きします" , "Overwrite", MessageBoxButtons.OK, MessageBoxIcon.Information);
            OverwriteNewVersion();
            return;
        } else if (IsInstalled(_CurProductCode))
        {
            MessageBox.Show("すでにインストールされています", "インストール済み", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _InstallButton.Enabled = true;
            return;
        }

        FolderBrowserDialog dialog = new();
        dialog.Description = "せど楽シリーズのインストール先";
        dialog.SelectedPath = SymerenAppDataPath;
        dialog.ShowNewFolderButton = true;

        using (dialog)
        {
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                string installPath = dialog.SelectedPath;
                // Free space is measured on the drive at the root of the chosen path, not on the
                // folder itself.
                DriveInfo drive = new(Path.GetPathRoot(installPath));

                // 空き容量を確認
                if (drive.IsReady )
                {
                    // Example: a drive with 30 GiB (32212254720 bytes) free fails this check, and
                    // the button is re-enabled so the user can pick another drive.
                    if (drive.AvailableFreeSpace < _RecommendedFreeSpace )
                    {
                        MessageBox.Show("空き容量が不足しています。\r\nせど楽AIのインストールには40GBの空き容量が必要です。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        _InstallButton.Enabled = true;
                        return;
                    }
                } else
                {
                    // A drive that is not ready, such as an empty removable drive, is refused
                    // outright.
                    MessageBox.Show("このドライブにはインストールできません.", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    _InstallButton.Enabled = true;
                    return;
                }

                // VC_redist.x64.exe
                if (!IsVCRedistInstalled())
                {
                    MessageBox.Show("必要なコンポーネントが足りていないので、インストールします.");
                    // The first resource whose name contains "VC_redist.x64" is copied to the temp
                    // folder. It is run with /quiet /norestart and waited on, which blocks the UI
                    // thread until the runtime installer finishes.
                    string vcTempPath = Path.Combine(Path.GetTempPath(), "VC_redist.x64.exe");
                    {
                        // select single : VC_redist.x64.exe
                        string? vcMatch = Assembly.GetExecutingAssembly()
                            .GetManifestResourceNames()
                            .Where(r => r.Contains("VC_redist.x64"))
                            .FirstOrDefault();
                        if (vcMatch == null)
                        {
                            MessageBox.Show("このインストーラーは不正です。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            _InstallButton.Enabled = true;
                            return;
                        }

                        using (Stream? vc = Assembly.GetExecutingAssembly().GetManifestResourceStream(vcMatch))
                        {
                            using (FileStream fileStream = new(vcTempPath, FileMode.Create, FileAccess.Write))
                            {
                                vc.CopyTo(fileStream);
                            }

                            Process proc = new Process();
                            proc.StartInfo = new ProcessStartInfo
                            {
                                FileName = vcTempPath,
                                Arguments = "/quiet /norestart",
                                UseShellExecute = true
                            };
                            proc.Start();
                            proc.WaitForExit();
                        }
                    }
                }

                // select single : *.msi file
                string msiPath = Path.Combine(Path.GetTempPath(), "Symeren.msi");

                // The first manifest resource whose name contains "Symeren.msi" is used; null
                // means the executable has no such embedded resource.
                string? match = Assembly.GetExecutingAssembly()
                    .GetManifestResourceNames()
                    .Where(r => r.Contains("Symeren.msi"))
                    .FirstOrDefault();
                if (match == null)
                {
                    MessageBox.Show("このインストーラーは不正です。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this._InstallButton.Enabled = true;
                    return;
                }

                // The using declaration disposes the stream when the method scope ends. The braces
                // that follow only form an ordinary block.
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(match);
                {
                    if (stream == null)
                    {
                        MessageBox.Show("Embedded resource not found.");
                        this._InstallButton.Enabled = true;
                        return;
                    }

                    // write resource file to temp-dir
                    using (var fileStream = new FileStream(msiPath, FileMode.Create, FileAccess.Write))
                    {
                        stream.CopyTo(fileStream);
                    }

                    // Set before msiexec starts because the click handler returns right after
                    // Start, and _InstallerExit reads this field later.
                    _InstalledPath = installPath;

                    // execute msi
                    Process proc = new Process();
                    // An interactive /i install with TARGETDIR set to the chosen folder. Both
                    // paths are quoted so folders containing spaces pass as single arguments.
                    proc.StartInfo = new ProcessStartInfo
                    {
                        FileName = "msiexec",
                        Arguments = $"/i \"{msiPath}\" TARGETDIR=\"{installPath}\"",
                        UseShellExecute = true,
                    };
                    // Without EnableRaisingEvents the Exited event never fires.
                    // SynchronizingObject marshals the handler onto the form's thread, so its
                    // MessageBox and Close calls run on the UI thread while the form stays
                    // responsive during the install.
                    proc.EnableRaisingEvents = true;
                    proc.SynchronizingObject = this; // 終了イベントは UI スレッドで

                    // 終了イベントを登録
                    proc.Exited += _InstallerExit;
                    proc.Start();
                }
            } else
            {
                this._InstallButton.Enabled = true;
            }
        }
    }

    /// <summary>
    /// Runs when the interactive msiexec exits. On a failure exit code the form stays open with the
    /// button re-enabled so the user can retry. On success it records the folder, tells the user,
    /// and closes the form, which ends Application.Run.
    /// </summary>
    void _InstallerExit(object sender, EventArgs eventArgs)
    {
        if (_MsiFailed((Process)sender, "インストール")) return;
        if (!string.IsNullOrEmpty(_InstalledPath))
        {
            _RegisterInstalledPath(_InstalledPath);
        }

        MessageBox.Show("インストーラが終了しました。\r\nインストールアプリケーションも終了します。", "インストーラ終了", MessageBoxButtons.OK, MessageBoxIcon.Information);

        Close();
    }

    /// <summary>
    /// 前バージョンを上書きするためのインストーラを実行
    /// </summary>
    void OverwriteNewVersion()
    {

        // The first guess is AldeDor.exe under the roaming ApplicationData folder, which differs
        // from the LocalApplicationData folder used by the click handler. The error is shown once,
        // before the loop, only when that guess is missing.
        string aldeDorPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LorlaRia", "Symeren", "AldeDor.exe");
        if (!File.Exists(aldeDorPath))
        {
            MessageBox.Show("前バージョンのせど楽クライアントマネージャが見つかりません。\r\nお客様が実際にインストールしたフォルダを指定してください。",
                "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // Repeats the folder prompt until the selected folder contains AldeDor.exe. Cancelling the
        // dialog re-enables the button and abandons the upgrade.
        while ( !File.Exists(aldeDorPath) )
        {
            FolderBrowserDialog dialog = new();
            dialog.Description = "せど楽シリーズのインストール先";
            dialog.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            dialog.ShowNewFolderButton = true;
            using (dialog)
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    aldeDorPath = Path.Combine(dialog.SelectedPath, "AldeDor.exe");
                    if (File.Exists(aldeDorPath)) break;
                    MessageBox.Show("指定されたフォルダにせど楽クライアントマネージャが見つかりません。\r\n正しいフォルダを指定してください。\r\nお忘れの場合、デスクトップにあるショートカットのプロパティがヒントになります。",
                                    "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    // user cancel
                    _InstallButton.Enabled = true;
                    return;
                }
            }
        }

        // The upgrade installs into the same folder the old AldeDor.exe was found in.
        _InstalledPath = Path.GetDirectoryName(aldeDorPath);

        // select single : *.msi file
        string msiPath = Path.Combine(Path.GetTempPath(), "Symeren.msi");

        string? match = Assembly.GetExecutingAssembly()
            .GetManifestResourceNames()
            .Where(r => r.Contains("Symeren.msi"))
            .FirstOrDefault();
        if (match == null)
        {
            MessageBox.Show("このインストーラーは不正です。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
            this._InstallButton.Enabled = true;
            return;
        }

        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(match);
        {
            if (stream == null)
            {
                MessageBox.Show("Embedded resource not found.");
                this._InstallButton.Enabled = true;
                return;
            }

            // write resource file to temp-dir
            using (var fileStream = new FileStream(msiPath, FileMode.Create, FileAccess.Write))
            {
                stream.CopyTo(fileStream);
            }

            // execute msi
            CredentialManager.SetAppLifeStatus("AI", "");

            // [1] 前バージョンのせど楽をアンインストール
            Process msiOld = new Process();
            // Ordered steps, each blocking the UI thread until msiexec exits. First, the old
            // product is silently removed by its product code; the "AI" app life status was set to
            // an empty string just before this. A failure exit stops the flow before the new MSI
            // runs, and the old folder is never registered.
            msiOld.StartInfo = new ProcessStartInfo
            {
                FileName = "msiexec",
                Arguments = $"/x \"{_OldProductCode}\" /quiet /norestart",
                UseShellExecute = true,
            };
            msiOld.EnableRaisingEvents = true; // 明示的に有効化
            msiOld.Start();
            msiOld.WaitForExit(); // ブロッキング処理
            if (_MsiFailed(msiOld, "前バージョンのアンインストール")) return;

            // [2] せど楽の更新
            Process msiNew = new Process();
            // Second, a silent /i install of the extracted MSI into the folder of the old install.
            msiNew.StartInfo = new ProcessStartInfo
            {
                FileName = "msiexec",
                Arguments = $"/i \"{msiPath}\" TARGETDIR=\"{_InstalledPath}\" /quiet /norestart",
                UseShellExecute = true,
            };
            msiNew.EnableRaisingEvents = true; // 明示的に有効化
            msiNew.Start();
            msiNew.WaitForExit(); // ブロッキング処理
            // The folder is written to the registry only after both msiexec steps report success.
            if (_MsiFailed(msiNew, "インストール")) return;

            // [3] 念のためインストール先をwriteしてから終了
            _RegisterInstalledPath(_InstalledPath);

            MessageBox.Show("インストールが完了しました。", "完了", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
        }
    }

    /// <summary>
    /// msiexec が失敗・キャンセルで終わったら知らせてボタンを戻す (0 と 3010 (要再起動) が成功)
    /// </summary>
    bool _MsiFailed(Process msi, string what)
    {
        // ExitCode is valid here only because every caller passes a process that has already
        // exited. Example: a user cancelling msiexec yields 1602, which is reported with that
        // code.
        if (msi.ExitCode == 0 || msi.ExitCode == 3010) return false;
        MessageBox.Show($"{what}に失敗しました。(終了コード {msi.ExitCode})", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
        _InstallButton.Enabled = true;
        return true;
    }

    /// <summary>
    /// インストール済みかチェック
    /// </summary>
    /// <param name="productCode">プロダクトコード</param>
    public static bool IsInstalled(string productCode)
    {
        // Both the native and the WOW6432Node uninstall roots are searched, so products registered
        // in either registry view are found. Only the presence of a subkey named by the braced
        // product code is tested; no values are read.
        string[] registryPaths = {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
    };

        foreach (string basePath in registryPaths)
        {
            using (var key = Registry.LocalMachine.OpenSubKey($@"{basePath}\{productCode}"))
            {
                if (key != null)
                {
                    return true;
                }
            }
        }
        
        return false;
    }

    private void _RegisterInstalledPath(string installPath)
    {
        const string LorlaRia = "LorlaRia";
        const string Symeren = "Symeren";
        string subKey = @"SOFTWARE\" + LorlaRia + @"\" + Symeren;

        try
        {
            // CreateSubKey opens the key or creates it, so a repeated install simply overwrites
            // InstallLocation.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(subKey))
            {
                key.SetValue("InstallLocation", installPath, RegistryValueKind.String);
            }

            // 確認
            string? path = Registry.GetValue("HKEY_CURRENT_USER\\" + subKey, "InstallLocation", null) as string;
            string readBack = (!string.IsNullOrEmpty(path)) ? path : string.Empty;

        }
        catch (Exception ex)
        {
            // Failures are only written to the console, so the callers still report success when
            // the registry write fails.
            Console.WriteLine("エラー: " + ex.Message);
        }

    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the form's three controls; the picture's image comes from this form's resources. The
    /// button's Click wiring is the only link to the install flow.
    /// </summary>
    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SymerenInstaller));
        _Picture = new PictureBox();
        _TitleLabel = new Label();
        _InstallButton = new Button();
        ((System.ComponentModel.ISupportInitialize)_Picture).BeginInit();
        SuspendLayout();
        // 
        // _Picture
        // 
        _Picture.Image = (Image)resources.GetObject("_Picture.Image");
        _Picture.Location = new Point(11, 12);
        _Picture.Name = "_Picture";
        _Picture.Size = new Size(512, 207);
        _Picture.TabIndex = 0;
        _Picture.TabStop = false;
        // 
        // _TitleLabel
        // 
        _TitleLabel.AutoSize = true;
        _TitleLabel.Font = new Font("Segoe UI", 14F, FontStyle.Bold | FontStyle.Italic);
        _TitleLabel.Location = new Point(11, 248);
        _TitleLabel.Name = "_TitleLabel";
        _TitleLabel.Size = new Size(108, 32);
        _TitleLabel.TabIndex = 1;
        _TitleLabel.Text = "Installer";
        // 
        // _InstallButton
        // 
        _InstallButton.Location = new Point(430, 248);
        _InstallButton.Name = "_InstallButton";
        _InstallButton.Size = new Size(94, 29);
        _InstallButton.TabIndex = 2;
        _InstallButton.Text = "インストール";
        _InstallButton.UseVisualStyleBackColor = true;
        _InstallButton.Click += _InstallButtonClick;
        // 
        // SymerenInstaller
        // 
        AutoScaleDimensions = new SizeF(8F, 20F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = SystemColors.Window;
        ClientSize = new Size(537, 307);
        Controls.Add(_InstallButton);
        Controls.Add(_TitleLabel);
        Controls.Add(_Picture);
        Name = "SymerenInstaller";
        Text = "SymerenInstaller 0.8.0.X";
        ((System.ComponentModel.ISupportInitialize)_Picture).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }

}

/// <summary>
/// Two target-name schemes: "SymerenAIClientManager:" plus a user id, and
/// "SymerenAIClientManagerV8:" plus app, "-" and a kind (pwd, uid or appstat). Values are stored as
/// UTF-16 blobs of generic type with LOCAL_MACHINE persistence.
/// </summary>
public static class CredentialManager
{
    /// <summary>
    /// The blob size is in bytes, and halving it gives the UTF-16 character count: a 6-byte blob
    /// yields 3 characters. The finally block releases the native buffer on every successful read.
    /// Returns null when no credential exists or its blob is empty.
    /// </summary>
    public static string GetPwd (string userId)
    {
        IntPtr credPtr;

        if (CredRead("SymerenAIClientManager:" + userId, CRED_TYPE.GENERIC, 0, out credPtr))
        {
            try
            {
                var cred = Marshal.PtrToStructure<CREDENTIAL>(credPtr);

                if (cred.CredentialBlobSize > 0)
                {
                    return Marshal.PtrToStringUni(cred.CredentialBlob, (int)cred.CredentialBlobSize / 2);
                }
            }
            finally
            {
                CredFree(credPtr);
            }
        }

        return null;
    }

    /// <summary>
    /// ユーザIDのパスワードを保存する
    /// </summary>
    /// <param name="userId"></param>
    /// <param name="password"></param>
    public static void SetPwd(string userId, string password)
    {
        // An empty user id or password is ignored without writing anything or raising an error.
        if (string.IsNullOrEmpty(userId) || string.IsNullOrEmpty(password)) return;

        // The credential points at this unmanaged copy of the UTF-16 bytes, not at the managed
        // array.
        byte[] passwordBytes = System.Text.Encoding.Unicode.GetBytes(password);
        IntPtr passwordBlob = Marshal.AllocCoTaskMem(passwordBytes.Length);
        Marshal.Copy(passwordBytes, 0, passwordBlob, passwordBytes.Length);

        CREDENTIAL credential = new CREDENTIAL
        {
            TargetName = "SymerenAIClientManager:" + userId,
            UserName = userId,
            CredentialBlob = passwordBlob,
            CredentialBlobSize = (uint)passwordBytes.Length,
            AttributeCount = 0,
            Comment = null,
            Type = (uint)CRED_TYPE.GENERIC,
            Persist = (uint)CRED_PERSIST.LOCAL_MACHINE
        };

        bool result = CredWrite(ref credential, 0);
        // The error code is captured immediately after CredWrite, before the free call can change
        // the last-error value.
        int error = Marshal.GetLastWin32Error();
        Marshal.FreeCoTaskMem(passwordBlob); // 失敗しても解放する
        if (!result)
        {
            // Unlike _SetToCredential, this throws to the caller on failure.
            throw new Exception($"Failed to save credential. Error code: {error}");
        }
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CredWrite([In] ref CREDENTIAL userCredential, [In] uint flags);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CredRead(string target, CRED_TYPE type, int reservedFlag, out IntPtr credentialPtr);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern void CredFree([In] IntPtr buffer);

    enum CRED_TYPE : uint
    {
        GENERIC = 1
    }

    enum CRED_PERSIST : uint
    {
        SESSION = 1,
        LOCAL_MACHINE = 2,
        ENTERPRISE = 3
    }

    /// <summary>
    /// Sequential layout with Unicode strings makes the marshaller lay out these fields in the same
    /// order as the native credential structure. Reordering or removing a field would break both
    /// reading and writing.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string TargetAlias;
        public string UserName;
    }

#region 最新ステム
    /// <summary>
    /// The user id is kept as the "password" of the fixed user "system", under target
    /// "SymerenAIClientManager:system"; null comes back when it has never been set.
    /// </summary>
    public static string GetUserId()
    {
        // fix userId
        string user = "system";

        return GetPwd(user);
    }
    /// <summary>
    /// ユーザIDを保存する
    /// user id is stored per machine
    /// it means that master user must be set
    /// when new os user/machine will be used
    /// </summary>
    /// <param name="userId"></param>
    public static void SetUserId(string userId)
    {
        string user = "system";

        // An empty id is ignored, so an id that is already stored cannot be cleared through this
        // method.
        if (string.IsNullOrEmpty(userId)) return;

        SetPwd(user, userId);
    }

    public static string GetPassword(string app)
    {
        return _GetFromCredential(app, "pwd");
    }

    public static bool SetPassword(string app, string pass)
    {
        return _SetToCredential(app, "pwd", pass);
    }
    public static string GetUserId(string app)
    {
        return _GetFromCredential(app, "uid");
    }

    public static void SetUserId(string app, string uid)
    {
        _SetToCredential(app, "uid", uid);
    }

    /// <summary>
    /// 最終起動時のステータス
    /// クライアントマネージャから再起動に使う。
    /// </summary>
    /// <param name="app"></param>
    public static string GetAppLifeStatus(string app)
    {
        // Null, whether from a missing credential or an empty blob, is turned into an empty
        // string.
        string st = _GetFromCredential(app, "appstat");
        if (string.IsNullOrEmpty(st)) st = string.Empty;
        return st;
    }

    /// <summary>
    /// 最終起動時のステータス
    /// クライアントマネージャから再起動に使う。
    /// </summary>
    /// <param name="app"></param>
    /// <param name="status"></param>
    public static void SetAppLifeStatus(string app, string status)
    {
        // A null status is stored as an empty value. A later read then sees a zero-size blob,
        // which GetAppLifeStatus reports as an empty string.
        if (string.IsNullOrEmpty(status)) status = string.Empty;
        _SetToCredential(app, "appstat", status);
    }

    static string _GetFromCredential(string app, string kind)
    {
        IntPtr credPtr;

        // The same read as GetPwd, except the target is built from app and kind under the V8
        // prefix.
        if (CredRead("SymerenAIClientManagerV8:" + app + "-" + kind, CRED_TYPE.GENERIC, 0, out credPtr))
        {
            try
            {
                var cred = Marshal.PtrToStructure<CREDENTIAL>(credPtr);

                if (cred.CredentialBlobSize > 0)
                {
                    return Marshal.PtrToStringUni(cred.CredentialBlob, (int)cred.CredentialBlobSize / 2);
                }
            }
            finally
            {
                CredFree(credPtr);
            }
        }

        return null;
    }

    static bool _SetToCredential (string app, string kind, string value)
    {
        // An empty app or kind is refused without touching the store.
        if (string.IsNullOrEmpty(app) || string.IsNullOrEmpty(kind)) return false;

        try
        {

            // A null value makes GetBytes throw ArgumentNullException, which the catch below turns
            // into a false return.
            byte[] passwordBytes = System.Text.Encoding.Unicode.GetBytes(value);
            IntPtr passwordBlob = Marshal.AllocCoTaskMem(passwordBytes.Length);
            Marshal.Copy(passwordBytes, 0, passwordBlob, passwordBytes.Length);

            CREDENTIAL credential = new CREDENTIAL
            {
                TargetName = "SymerenAIClientManagerV8:" + app + "-" + kind,
                UserName = app,
                CredentialBlob = passwordBlob,
                CredentialBlobSize = (uint)passwordBytes.Length,
                AttributeCount = 0,
                Comment = null,
                Type = (uint)CRED_TYPE.GENERIC,
                Persist = (uint)CRED_PERSIST.LOCAL_MACHINE
            };

            bool result = CredWrite(ref credential, 0);
            int error = Marshal.GetLastWin32Error();
            Marshal.FreeCoTaskMem(passwordBlob); // 失敗しても解放する
            if (!result)
            {
                // Thrown only to reach the catch block, so callers see false rather than an
                // exception.
                throw new Exception($"Failed to save credential. Error code: {error}");
            }

        }
        catch (Exception ex)
        {
            return false;
        }

        return true;
    }

    #endregion

}
