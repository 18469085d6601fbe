/*
 * Installs a Windows desktop application for the current user without admin rights. Main either
 * checks the embedded resources and exits (--verify) or shows SetupForm. The install button starts
 * RunInstall on a thread-pool thread. It stops running copies of the installed manager, unpacks
 * the embedded payload zip into the App folder, writes the icon, finds or downloads a .NET 10
 * runtime, creates shortcuts, writes an uninstall script and registry entry, and can then launch
 * the app. The worker reports progress through UpdateProgress, and the _installing and _completed
 * flags shared with the UI thread decide what clicking and closing do.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IxveRo.Setup
{
    /// <summary>
    /// Holds the constants, path helpers, runtime detection and shortcut creation that Main and
    /// SetupForm share.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// AppName supplies the registry DisplayName and the error box caption, and AppVersion
        /// appears in --verify output and DisplayVersion. DotNetVersion only feeds download labels,
        /// and the two URLs carry their own version text, so changing one does not change the
        /// others.
        /// </summary>
        internal const string AppName         = "DrameNex";
        internal const string AppVersion      = "1.0.0";
        internal const string DotNetVersion   = "10.0.15";
        // Official Microsoft .NET 10.0.15 Windows x64 runtime archives
        internal const string DesktopRuntimeUrl  = "https://builds.dotnet.microsoft.com/dotnet/WindowsDesktop/10.0.15/windowsdesktop-runtime-10.0.15-win-x64.zip";
        internal const string AspNetRuntimeUrl   = "https://builds.dotnet.microsoft.com/dotnet/aspnetcore/Runtime/10.0.15/aspnetcore-runtime-10.0.15-win-x64.zip";

        /// <summary>
        /// Windows Forms requires the UI thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // HttpWebRequest in DownloadFile uses this process-wide setting, so it has to be set
            // before any request is created.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The --verify switch is a headless check, matched case-insensitively anywhere in
            // args. It exits with 0 when both resources look present and 2 otherwise, without ever
            // showing a window.
            if (args.Any(a => string.Equals(a, "--verify", StringComparison.OrdinalIgnoreCase)))
            {
                var asm = Assembly.GetExecutingAssembly();
                using (Stream payload = asm.GetManifestResourceStream("IxveRoPayload.zip"))
                using (Stream ico = asm.GetManifestResourceStream("IxveRoIcon.ico"))
                {
                    // GetManifestResourceStream returns null for an unknown resource name. A
                    // payload under 100000 bytes or an icon under 1000 bytes is also treated as
                    // missing.
                    if (payload == null || payload.Length < 100000 || ico == null || ico.Length < 1000)
                    {
                        Console.Error.WriteLine("VERIFY_FAIL: missing embedded payload or icon.");
                        return 2;
                    }
                    Console.WriteLine("VERIFY_OK: version=" + AppVersion + " payloadBytes=" + payload.Length + " iconBytes=" + ico.Length);
                    return 0;
                }
            }

            // Run blocks until the form closes, and the exit code is 0 whether or not the install
            // succeeded.
            Application.Run(new SetupForm());
            return 0;
        }

        /// <summary>
        /// Both the App folder and the private runtime folder hang off this per-user
        /// LocalApplicationData root, so no step needs admin rights.
        /// </summary>
        internal static string GetInstallRoot()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(local, "DrameNex");
        }

        internal static string GetAppDir() { return Path.Combine(GetInstallRoot(), "App"); }
        internal static string GetPrivateDotNetDir() { return Path.Combine(GetInstallRoot(), "dotnet"); }

        /// <summary>
        /// The candidates are tried in order: the private runtime first, then the per-user install,
        /// then the machine-wide Program Files install. The first that passes IsValidDotNet10Root
        /// wins, and null makes RunInstall download a private runtime.
        /// </summary>
        internal static string FindValidDotNet10Root()
        {
            string localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string progFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string[] candidates = new[]
            {
                GetPrivateDotNetDir(),
                Path.Combine(localApp, "Microsoft", "dotnet"),
                Path.Combine(progFiles, "dotnet")
            };
            foreach (string c in candidates)
            {
                if (IsValidDotNet10Root(c)) return c;
            }
            return null;
        }

        /// <summary>
        /// A root qualifies only if dotnet.exe exists and all three shared frameworks have a 10.x
        /// folder. A machine with only the base runtime therefore still triggers the download.
        /// </summary>
        internal static bool IsValidDotNet10Root(string root)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return false;
            if (!File.Exists(Path.Combine(root, "dotnet.exe"))) return false;
            return HasMajor10(Path.Combine(root, "shared", "Microsoft.WindowsDesktop.App"))
                && HasMajor10(Path.Combine(root, "shared", "Microsoft.AspNetCore.App"))
                && HasMajor10(Path.Combine(root, "shared", "Microsoft.NETCore.App"));
        }

        /// <summary>
        /// Any subfolder starting with "10." counts, so "10.0.2" and "10.0.15" both match, and only
        /// the major version is checked. An error while listing the folder, such as access denied,
        /// counts as no match.
        /// </summary>
        private static bool HasMajor10(string dir)
        {
            if (!Directory.Exists(dir)) return false;
            try
            {
                return Directory.GetDirectories(dir, "10.*").Length > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds a .lnk through the WScript.Shell COM object by late binding, so no interop
        /// assembly is needed. When the ProgID is unavailable it returns without creating anything.
        /// The ",0" suffix picks the first icon in the file, and the icon is set only if that file
        /// exists. Both COM objects are released in finally blocks, while any exception still
        /// reaches the caller.
        /// </summary>
        internal static void CreateShortcut(string shortcutPath, string targetPath, string workingDir, string iconPath, string description)
        {
            Type shellType;
            // Mono has no COM activation: there GetTypeFromProgID throws instead of returning null.
            try { shellType = Type.GetTypeFromProgID("WScript.Shell"); } catch (NotImplementedException) { return; }
            if (shellType == null) return;
            object shell = Activator.CreateInstance(shellType);
            try
            {
                object lnk = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcutPath });
                try
                {
                    Type lnkType = lnk.GetType();
                    lnkType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { targetPath });
                    lnkType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { workingDir });
                    lnkType.InvokeMember("Description", BindingFlags.SetProperty, null, lnk, new object[] { description });
                    if (File.Exists(iconPath))
                    {
                        lnkType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, lnk, new object[] { iconPath + ",0" });
                    }
                    lnkType.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
                }
                finally
                {
                    Marshal.FinalReleaseComObject(lnk);
                }
            }
            finally
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }
    }

    /// <summary>
    /// A fixed-size dialog whose controls are placed at absolute pixel positions inside a 560 by
    /// 420 window.
    /// </summary>
    internal sealed class SetupForm : Form
    {
        private readonly Label _statusLabel;
        private readonly ProgressBar _progress;
        private readonly CheckBox _chkDesktop;
        private readonly CheckBox _chkLaunch;
        private readonly Button _btnInstall;
        private readonly Button _btnClose;
        /// <summary>
        /// _installing is true from StartInstall until the worker posts its result, and it blocks a
        /// second start and a user close. _completed is set by the worker after success and turns
        /// the next button click into a close.
        /// </summary>
        private bool _installing;
        private bool _completed;

        public SetupForm()
        {
            Text = "DrameNex v1.0.0 — ตัวติดตั้งสำหรับ Windows";
            Width = 560;
            Height = 420;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.FromArgb(10, 17, 30);
            ForeColor = Color.FromArgb(241, 246, 255);
            Font = new Font("Segoe UI", 9.5f);
            try
            {
                this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            }
            catch { }

            // The header panel spans the full 560-pixel form width, and the tag, title and
            // subtitle labels are stacked inside it at tops 14, 40 and 69.
            var header = new Panel { Left = 0, Top = 0, Width = 560, Height = 96, BackColor = Color.FromArgb(14, 26, 46) };

            var lblTag = new Label
            {
                Text = "  ฟรี 100% · ไม่ต้องใช้คีย์ · เปิดได้สูงสุด 12 จอ  ",
                Left = 24,
                Top = 14,
                AutoSize = true,
                BackColor = Color.FromArgb(6, 78, 59),
                ForeColor = Color.FromArgb(134, 239, 172),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Bold),
                Padding = new Padding(4, 2, 4, 2)
            };
            var lblTitle = new Label
            {
                Text = "DrameNex  v1.0.0",
                Left = 24,
                Top = 40,
                Width = 500,
                Height = 28,
                Font = new Font("Segoe UI", 14f, FontStyle.Bold),
                ForeColor = Color.White
            };
            var lblSub = new Label
            {
                Text = "จัดการหลายจอ · พักจอประหยัดพลังงาน · อ่าน HUD สด · แจ้งเตือน · Proxy แยกรายจอ",
                Left = 24,
                Top = 69,
                Width = 510,
                Height = 20,
                Font = new Font("Segoe UI", 8.8f),
                ForeColor = Color.FromArgb(147, 167, 199)
            };

            header.Controls.Add(lblTag);
            header.Controls.Add(lblTitle);
            header.Controls.Add(lblSub);

            // The install path is computed once, when the form is constructed.
            var lblInfo = new Label
            {
                Left = 24,
                Top = 112,
                Width = 496,
                Height = 104,
                BackColor = Color.FromArgb(15, 25, 43),
                ForeColor = Color.FromArgb(203, 213, 225),
                Padding = new Padding(12, 10, 12, 10),
                Text =
                    "โฟลเดอร์ติดตั้ง:  " + Program.GetAppDir() + "\n" +
                    "• ไม่ต้องใช้สิทธิ์แอดมิน (ติดตั้งเฉพาะผู้ใช้ปัจจุบัน ปลอดภัย 100%)\n" +
                    "• หากอัปเดตทับเวอร์ชันเดิม ข้อมูลล็อกอิน Chrome และค่า Proxy จะไม่ถูกลบ\n" +
                    "• หากเครื่องยังไม่มี .NET 10 ตัวติดตั้งจะดาวน์โหลดจาก Microsoft ให้อัตโนมัติ"
            };

            _chkDesktop = new CheckBox
            {
                Text = "สร้างไอคอน DrameNex บนหน้าจอ Desktop",
                Left = 24, Top = 228, Width = 490, Checked = true,
                ForeColor = Color.FromArgb(226, 232, 240)
            };
            _chkLaunch = new CheckBox
            {
                Text = "เปิดโปรแกรมทันทีหลังจากติดตั้งเสร็จ",
                Left = 24, Top = 254, Width = 490, Checked = true,
                ForeColor = Color.FromArgb(226, 232, 240)
            };
            _statusLabel = new Label
            {
                Text = "พร้อมติดตั้ง — กดปุ่ม 'ติดตั้งเลย' เพื่อเริ่มต้น",
                Left = 24, Top = 286, Width = 496, Height = 22,
                ForeColor = Color.FromArgb(125, 211, 252)
            };
            _progress = new ProgressBar
            {
                Left = 24, Top = 312, Width = 496, Height = 18,
                Minimum = 0, Maximum = 100
            };
            _btnInstall = new Button
            {
                Text = "ติดตั้งเลย (ฟรี)", Left = 284, Top = 342, Width = 140, Height = 34,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(34, 197, 94), ForeColor = Color.FromArgb(5, 34, 16),
                Font = new Font("Segoe UI", 9.8f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnInstall.FlatAppearance.BorderSize = 0;
            // The handler runs StartInstall on the UI thread.
            _btnInstall.Click += (s, e) => StartInstall();

            _btnClose = new Button
            {
                Text = "ปิด", Left = 432, Top = 342, Width = 88, Height = 34,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(30, 41, 59), ForeColor = Color.FromArgb(226, 232, 240),
                Cursor = Cursors.Hand
            };
            _btnClose.FlatAppearance.BorderColor = Color.FromArgb(71, 85, 105);
            _btnClose.Click += (s, e) => { this.Close(); };
            // Closing ends the process and the install running in the background with it, so the
            // user cannot close the window until the install has ended.
            FormClosing += (s, e) => { if (_installing && e.CloseReason == CloseReason.UserClosing) e.Cancel = true; };

            Controls.Add(header);
            Controls.Add(lblInfo);
            Controls.Add(_chkDesktop);
            Controls.Add(_chkLaunch);
            Controls.Add(_statusLabel);
            Controls.Add(_progress);
            Controls.Add(_btnInstall);
            Controls.Add(_btnClose);
        }

        /// <summary>
        /// The checkbox values are read here on the UI thread, so the worker never has to touch
        /// controls directly. A click after a finished install closes the form instead of starting
        /// again.
        /// </summary>
        private void StartInstall()
        {
            if (_installing) return;
            if (_completed)
            {
                this.Close();
                return;
            }
            _installing = true;
            _btnInstall.Enabled = false;
            _chkDesktop.Enabled = false;
            _chkLaunch.Enabled = false;

            bool createDesktop = _chkDesktop.Checked;
            bool launchAfter = _chkLaunch.Checked;

            // RunInstall catches its own failures and reports them to the UI, so the returned task
            // is not observed.
            Task.Run(() =>
            {
                RunInstall(createDesktop, launchAfter);
            });
        }

        /// <summary>
        /// BeginInvoke posts the update to the UI thread without blocking the worker. The
        /// percentage is clamped to the bar's 0–100 range, so 105 would show as 100.
        /// </summary>
        private void UpdateProgress(string status, int pct)
        {
            if (this.IsDisposed) return;
            this.BeginInvoke(new Action(() =>
            {
                _statusLabel.Text = status;
                _progress.Value = Math.Max(0, Math.Min(100, pct));
            }));
        }

        /// <summary>
        /// Progress runs in this order: 6 while stopping processes, 14 while extracting, 22–54 for
        /// the desktop runtime download, 58 for its extraction, 60–86 for the ASP.NET Core
        /// download, 90 for its extraction (or 88 when a runtime was found), 94 for shortcuts and
        /// 100 when done. Stopping comes before extraction because a running executable is locked
        /// and overwriting it would fail.
        /// </summary>
        private void RunInstall(bool createDesktop, bool launchAfter)
        {
            string installRoot = Program.GetInstallRoot();
            string appDir = Program.GetAppDir();
            // The GUID in "N" format gives each run its own temp folder, and the finally block
            // removes it.
            string temp = Path.Combine(Path.GetTempPath(), "IxveRoSetup-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(installRoot);
                Directory.CreateDirectory(appDir);
                Directory.CreateDirectory(temp);

                UpdateProgress("กำลังตรวจสอบโปรเซสตัวควบคุมเดิมในโฟลเดอร์ติดตั้ง...", 6);
                StopInstalledManagerOnly(appDir);

                UpdateProgress("กำลังแตกไฟล์โปรแกรม DrameNex...", 14);
                // The resource is copied to a file first because ZipFile.OpenRead takes a path.
                string payloadZip = Path.Combine(temp, "payload.zip");
                using (Stream src = Assembly.GetExecutingAssembly().GetManifestResourceStream("IxveRoPayload.zip"))
                {
                    if (src == null) throw new InvalidOperationException("ไม่พบไฟล์โปรแกรมที่ฝังในตัวติดตั้ง");
                    using (FileStream dst = File.Create(payloadZip)) src.CopyTo(dst);
                }
                // Existing files are overwritten, but files missing from the new payload are not
                // deleted, so data left in the App folder survives an update.
                ExtractOverwrite(payloadZip, appDir);

                // The icon is written after extraction, so it replaces any payload file of the
                // same name. If the icon resource is absent, CreateShortcut later skips setting an
                // icon because the file does not exist.
                string iconPath = Path.Combine(appDir, "ixvero.ico");
                using (Stream ico = Assembly.GetExecutingAssembly().GetManifestResourceStream("IxveRoIcon.ico"))
                {
                    if (ico != null)
                    {
                        using (FileStream fs = File.Create(iconPath)) ico.CopyTo(fs);
                    }
                }

                string dotnetRoot = Program.FindValidDotNet10Root();
                if (dotnetRoot == null)
                {
                    string target = Program.GetPrivateDotNetDir();
                    // Both archives are unpacked into the same folder and share the dotnet.exe and
                    // shared\ layout, so files common to both are overwritten by the second.
                    Directory.CreateDirectory(target);
                    string wdZip = Path.Combine(temp, "windowsdesktop.zip");
                    string aspZip = Path.Combine(temp, "aspnetcore.zip");

                    DownloadFile(Program.DesktopRuntimeUrl, wdZip, "ดาวน์โหลด .NET " + Program.DotNetVersion + " Desktop Runtime (1/2)", 22, 54);
                    UpdateProgress("กำลังแตกไฟล์ .NET Desktop Runtime (1/2)...", 58);
                    ExtractOverwrite(wdZip, target);

                    DownloadFile(Program.AspNetRuntimeUrl, aspZip, "ดาวน์โหลด ASP.NET Core " + Program.DotNetVersion + " Runtime (2/2)", 60, 86);
                    UpdateProgress("กำลังแตกไฟล์ ASP.NET Core Runtime (2/2)...", 90);
                    ExtractOverwrite(aspZip, target);

                    // Nothing else writes Microsoft.NETCore.App here, so this check passes only if
                    // one of the two archives supplied it alongside the two frameworks it was
                    // fetched for.
                    if (!Program.IsValidDotNet10Root(target))
                    {
                        throw new InvalidOperationException("ติดตั้ง Microsoft .NET 10 Runtime ไม่สมบูรณ์");
                    }
                }
                else
                {
                    UpdateProgress("พบ Microsoft .NET 10 Runtime ในเครื่องแล้ว — ข้ามการดาวน์โหลด!", 88);
                }

                UpdateProgress("กำลังสร้างทางลัด (Desktop & Start Menu) และลงทะเบียนถอนการติดตั้ง...", 94);
                // The shortcuts point at this launcher path even if the payload lacked it, while
                // launching further down checks that it exists.
                string exePath = Path.Combine(appDir, "IxveRoLauncher.exe");

                if (createDesktop)
                {
                    string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                    Program.CreateShortcut(
                        Path.Combine(desktop, "DrameNex.lnk"),
                        exePath,
                        appDir,
                        iconPath,
                        "DrameNex — ตัวจัดการหลายหน้าจอ"
                    );
                }

                // The Start Menu shortcut is created every time, unlike the optional desktop one,
                // and the uninstall script removes its whole folder.
                string startMenuDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "DrameNex");
                Directory.CreateDirectory(startMenuDir);
                Program.CreateShortcut(
                    Path.Combine(startMenuDir, "DrameNex.lnk"),
                    exePath,
                    appDir,
                    iconPath,
                    "DrameNex — ตัวจัดการหลายหน้าจอ"
                );

                WriteUninstallerAndRegistry(appDir, iconPath, startMenuDir);

                UpdateProgress("ติดตั้งเสร็จสมบูรณ์พร้อมใช้งาน!", 100);
                // This flag is set on the worker thread and read later by StartInstall on the UI
                // thread.
                _completed = true;

                if (launchAfter && File.Exists(exePath))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = exePath,
                        WorkingDirectory = appDir,
                        UseShellExecute = true
                    });
                }

                // After success the install button becomes a finish button. Clearing _installing
                // in this callback is what allows the window to close, and when launchAfter is set
                // the form closes itself.
                this.BeginInvoke(new Action(() =>
                {
                    _btnInstall.Text = "เสร็จสิ้น";
                    _btnInstall.Enabled = true;
                    _installing = false;
                    if (launchAfter) this.Close();
                }));
            }
            catch (Exception ex)
            {
                // On failure the controls are re-enabled so the user can retry, and _completed
                // stays false. Files already written stay in place, and the next run overwrites
                // them.
                this.BeginInvoke(new Action(() =>
                {
                    _installing = false;
                    _btnInstall.Enabled = true;
                    _chkDesktop.Enabled = true;
                    _chkLaunch.Enabled = true;
                    _statusLabel.ForeColor = Color.FromArgb(252, 165, 165);
                    _statusLabel.Text = "ติดตั้งไม่สำเร็จ: " + ex.Message;
                    MessageBox.Show("เกิดข้อผิดพลาดระหว่างติดตั้ง:\n\n" + ex.Message, Program.AppName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
            }
            finally
            {
                // Errors while deleting the temp folder are ignored so they cannot mask the
                // install result.
                try { if (Directory.Exists(temp)) Directory.Delete(temp, true); } catch { }
            }
        }

        /// <summary>
        /// Kills only processes named IxveRoMultiManager whose executable lies inside appDir, so
        /// copies run from elsewhere keep running. The trailing backslash stops a sibling such as
        /// "App2" from matching. Reading MainModule can throw for some processes, such as another
        /// user's, and those are skipped. The method waits up to 3 seconds for each killed process.
        /// </summary>
        private static void StopInstalledManagerOnly(string appDir)
        {
            string full = Path.GetFullPath(appDir).TrimEnd('\\') + "\\";
            foreach (Process p in Process.GetProcessesByName("IxveRoMultiManager"))
            {
                try
                {
                    string path = null;
                    try { path = p.MainModule != null ? p.MainModule.FileName : null; } catch { }
                    if (!string.IsNullOrEmpty(path) && path.StartsWith(full, StringComparison.OrdinalIgnoreCase))
                    {
                        p.Kill();
                        p.WaitForExit(3000);
                    }
                }
                catch { }
                finally { p.Dispose(); }
            }
        }

        /// <summary>
        /// The uninstall script kills the manager, removes the desktop shortcut, the Start Menu
        /// folder and the uninstall registry key, and then deletes appDir. The script itself lives
        /// in appDir and cmd still has it open, so the final rmdir runs in a detached cmd after a
        /// 2-second delay, once the script has exited.
        /// </summary>
        private static void WriteUninstallerAndRegistry(string appDir, string iconPath, string startMenuDir)
        {
            string uninstallCmd = Path.Combine(appDir, "Uninstall-IxveRo.cmd");
            string desktopLnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DrameNex.lnk");
            string script =
                "@echo off\r\n" +
                "chcp 65001 >nul\r\n" +
                "echo Removing DrameNex program files (your Chrome game profiles are preserved)...\r\n" +
                "taskkill /F /IM IxveRoMultiManager.exe >nul 2>&1\r\n" +
                "timeout /t 1 /nobreak >nul\r\n" +
                "del /f /q \"" + desktopLnk + "\" >nul 2>&1\r\n" +
                "rmdir /s /q \"" + startMenuDir + "\" >nul 2>&1\r\n" +
                "reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\DrameNex\" /f >nul 2>&1\r\n" +
                "start \"\" /b cmd /c \"timeout /t 2 /nobreak >nul && rmdir /s /q \"" + appDir + "\"\"\r\n" +
                "exit /b 0\r\n";
            // The file is UTF-8 without a byte order mark because cmd would read the mark as part
            // of "@echo off". The chcp 65001 line then sets the console to UTF-8.
            File.WriteAllText(uninstallCmd, script, new UTF8Encoding(false));

            // CreateSubKey opens the key or creates it, so a reinstall overwrites the same values.
            // Using HKCU keeps the uninstall entry per-user and needs no admin rights.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\DrameNex"))
            {
                if (key == null) return;
                key.SetValue("DisplayName", Program.AppName);
                key.SetValue("DisplayVersion", Program.AppVersion);
                key.SetValue("Publisher", "IxveRo Community (Freeware)");
                key.SetValue("InstallLocation", appDir);
                key.SetValue("DisplayIcon", iconPath);
                // The script path is quoted because the LocalApplicationData path can contain
                // spaces.
                key.SetValue("UninstallString", "cmd.exe /c \"" + uninstallCmd + "\"");
                // NoModify and NoRepair set to 1 hide the modify and repair actions in the Windows
                // installed-apps list.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Streams the response to disk in 64 KB chunks. A failing HTTP status throws a
        /// WebException from GetResponse, and RunInstall reports it. Timeout limits the wait for
        /// the response to 30 seconds, and ReadWriteTimeout limits each read to 60 seconds.
        /// </summary>
        private void DownloadFile(string url, string destPath, string label, int startPct, int endPct)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "DrameNex-Setup/1.0";
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;

            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream stream = resp.GetResponseStream())
            using (FileStream fs = File.Create(destPath))
            {
                long total = resp.ContentLength;
                byte[] buffer = new byte[65536];
                long readTotal = 0;
                int n;
                // Starting at DateTime.MinValue makes the first chunk report at once, and later
                // reports come at most every 120 ms.
                DateTime lastTick = DateTime.MinValue;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fs.Write(buffer, 0, n);
                    readTotal += n;
                    if ((DateTime.UtcNow - lastTick).TotalMilliseconds >= 120)
                    {
                        lastTick = DateTime.UtcNow;
                        // For a 22–54 span with 30 MB of 60 MB read, this gives 22 + (int)(32 ×
                        // 0.5) = 38. When ContentLength is -1 (unknown), the bar stays at startPct
                        // + 5.
                        int pct = total > 0 ? startPct + (int)((endPct - startPct) * ((double)readTotal / total)) : startPct + 5;
                        string mb = total > 0 ? string.Format("{0:F1} / {1:F1} MB", readTotal / 1048576.0, total / 1048576.0) : string.Format("{0:F1} MB", readTotal / 1048576.0);
                        UpdateProgress(label + " — " + mb, pct);
                    }
                }
            }
        }

        /// <summary>
        /// Each entry is written under destDir with overwrite on, creating parent folders as
        /// needed.
        /// </summary>
        private static void ExtractOverwrite(string zipPath, string destDir)
        {
            string fullDest = Path.GetFullPath(destDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    // Directory entries have an empty Name, and their folders are created anyway
                    // when a file inside them is extracted.
                    if (string.IsNullOrEmpty(entry.Name)) continue; // skip directory entries
                    string target = Path.GetFullPath(Path.Combine(destDir, entry.FullName));
                    // Path.GetFullPath resolves any ".." segments first, so an entry whose
                    // resolved path falls outside the destination prefix is skipped silently. The
                    // prefix ends in a separator so that a sibling such as "App2" does not match
                    // "App".
                    if (!target.StartsWith(fullDest, StringComparison.OrdinalIgnoreCase)) continue; // zip-slip guard
                    string parent = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                    entry.ExtractToFile(target, true);
                }
            }
        }
    }
}
