/*
 * Starts the main program, which sits either in an "app" subfolder or beside the launcher, on a
 * .NET 10 runtime found on this machine. It checks a per-user private folder, the per-user and
 * machine dotnet folders, and DOTNET_ROOT. A candidate folder counts only if it has dotnet.exe and
 * a 10.* version of the desktop, ASP.NET Core and core shared frameworks. If no folder qualifies,
 * a modal window downloads two runtime archives on a worker thread and extracts them into the
 * private folder. Main then reads the folder the window reports. The program starts with
 * DOTNET_ROOT set to that folder and the folder added to the front of PATH.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxveRo.Launcher
{
    internal static class Program
    {
        /// <summary>
        /// The download URLs repeat this version in their own text, so this constant only changes
        /// the progress labels.
        /// </summary>
        private const string DotNetVersion = "10.0.15";
        /// <summary>
        /// Both archives are extracted into the same private folder. That folder must then pass
        /// IsValidDotNet10Root, which also requires dotnet.exe and Microsoft.NETCore.App, or the
        /// bootstrap reports a failure.
        /// </summary>
        private const string DesktopRuntimeUrl = "https://builds.dotnet.microsoft.com/dotnet/WindowsDesktop/10.0.15/windowsdesktop-runtime-10.0.15-win-x64.zip";
        private const string AspNetRuntimeUrl = "https://builds.dotnet.microsoft.com/dotnet/aspnetcore/Runtime/10.0.15/aspnetcore-runtime-10.0.15-win-x64.zip";

        [STAThread]
        private static int Main(string[] args)
        {
            // Sets the protocols HttpWebRequest may use for the runtime downloads, and must run
            // before any request is created.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls13 | SecurityProtocolType.Tls12;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // The launcher's own folder is used rather than the working directory, so starting it
            // from a shortcut with another working directory still finds the program.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var target = ResolveAppExecutable(baseDir);
            if (target == null)
            {
                MessageBox.Show(
                    "ไม่พบไฟล์โปรแกรมหลัก IxveRoMultiManager.exe กรุณาแตกไฟล์ให้ครบหรือติดตั้งใหม่อีกครั้ง",
                    "IxveRo Multi Manager",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                // Exit codes: 0 means the program was started or the check passed, 1 means failure
                // or cancel, and 2 means check-only found no runtime.
                return 1;
            }

            // Check-only mode prints the resolved paths and returns. It never downloads a runtime
            // or starts the program.
            if (args.Any(a => string.Equals(a, "--check-only", StringComparison.OrdinalIgnoreCase)))
            {
                var checkRoot = FindValidDotNet10Root();
                Console.WriteLine("TARGET=" + target);
                Console.WriteLine("DOTNET_ROOT=" + (checkRoot ?? "(missing)"));
                return checkRoot == null ? 2 : 0;
            }

            var dotnetRoot = FindValidDotNet10Root();
            if (dotnetRoot == null)
            {
                // Download the .NET 10 runtime on first run when no suitable one is installed.
                using (var bootstrap = new RuntimeBootstrapForm())
                {
                    // Cancel, closing the window, or an OK without a recorded folder all end the
                    // launcher with exit code 1.
                    if (bootstrap.ShowDialog() != DialogResult.OK || string.IsNullOrEmpty(bootstrap.InstalledDotNetRoot))
                    {
                        return 1;
                    }
                    dotnetRoot = bootstrap.InstalledDotNetRoot;
                }
            }

            try
            {
                // EnvironmentVariables only reaches the child process when UseShellExecute is
                // false.
                var psi = new ProcessStartInfo
                {
                    FileName = target,
                    WorkingDirectory = Path.GetDirectoryName(target) ?? baseDir,
                    Arguments = BuildArgsString(args),
                    UseShellExecute = false
                };
                // DOTNET_ROOT points the program's host at the chosen runtime. Putting the folder
                // first in PATH makes it win over any other dotnet.exe, so a root of C:\R gives
                // "C:\R;<old PATH>".
                psi.EnvironmentVariables["DOTNET_ROOT"] = dotnetRoot;
                var existingPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
                psi.EnvironmentVariables["PATH"] = dotnetRoot + ";" + existingPath;
                // The launcher does not wait for the program and returns 0 as soon as the start
                // call succeeds.
                Process.Start(psi);
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "ไม่สามารถเปิด IxveRo Multi Manager ได้:\n\n" + ex.Message,
                    "IxveRo Multi Manager",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// The "app" subfolder is tried first, then the launcher's own folder. Null means neither
        /// file exists.
        /// </summary>
        private static string ResolveAppExecutable(string baseDir)
        {
            string[] candidates = {
                Path.Combine(baseDir, "app", "IxveRoMultiManager.exe"),
                Path.Combine(baseDir, "IxveRoMultiManager.exe")
            };
            foreach (var c in candidates)
            {
                if (File.Exists(c)) return c;
            }
            return null;
        }

        /// <summary>
        /// FindValidDotNet10Root and the bootstrap window both use this per-user folder, so a
        /// runtime downloaded once is found on later runs.
        /// </summary>
        internal static string GetPrivateDotNetDir()
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(local, "DrameNex", "dotnet");
        }

        /// <summary>
        /// Candidates are tried in order and the first valid one wins. An unset DOTNET_ROOT becomes
        /// an empty string, which the validity check rejects. Null means no candidate qualified.
        /// </summary>
        internal static string FindValidDotNet10Root()
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            // The launcher's private runtime is checked first.
            string[] candidates =
            {
                GetPrivateDotNetDir(),
                Path.Combine(local, "Microsoft", "dotnet"),
                Path.Combine(programFiles, "dotnet"),
                Environment.GetEnvironmentVariable("DOTNET_ROOT") ?? string.Empty
            };

            foreach (var root in candidates)
            {
                if (IsValidDotNet10Root(root))
                    return root;
            }
            return null;
        }

        /// <summary>
        /// Any 10.x version folder is accepted for each framework, for example 10.0.3. A root with
        /// only 9.0 folders for any one framework fails.
        /// </summary>
        internal static bool IsValidDotNet10Root(string root)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return false;
            if (!File.Exists(Path.Combine(root, "dotnet.exe"))) return false;

            var desktop = Path.Combine(root, "shared", "Microsoft.WindowsDesktop.App");
            var aspnet = Path.Combine(root, "shared", "Microsoft.AspNetCore.App");
            var core = Path.Combine(root, "shared", "Microsoft.NETCore.App");

            return HasMajorVersion10(desktop)
                && HasMajorVersion10(aspnet)
                && HasMajorVersion10(core);
        }

        /// <summary>
        /// Only the existence of a matching version folder is checked, not its contents. An access
        /// or IO error counts as missing.
        /// </summary>
        private static bool HasMajorVersion10(string sharedDir)
        {
            if (!Directory.Exists(sharedDir)) return false;
            try
            {
                return Directory.GetDirectories(sharedDir, "10.*").Length > 0;
            }
            catch { return false; }
        }

        private static string BuildArgsString(string[] args)
        {
            // Arguments with a space, tab or quote are wrapped in quotes, with inner quotes
            // escaped and the backslashes before a quote or the closing quote doubled. For
            // example, a b"c becomes "a b\"c", and C:\my dir\ becomes "C:\my dir\\". Other
            // arguments pass through unchanged.
            if (args == null || args.Length == 0) return string.Empty;
            // Backslashes that are not followed by a quote stay single, so C:\a b\c becomes "C:\a
            // b\c".
            return string.Join(" ", args.Select(a =>
                a.IndexOfAny(new[] { ' ', '\t', '"' }) >= 0
                    ? "\"" + Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"(\\+)\z", "$1$1") + "\""
                    : a));
        }

        // ===== In-launcher .NET 10 auto-install window =====
        private sealed class RuntimeBootstrapForm : Form
        {
            private readonly Label _titleLabel;
            private readonly Label _statusLabel;
            private readonly ProgressBar _progress;
            private readonly Button _retryBtn;
            private readonly Button _cancelBtn;

            /// <summary>
            /// Set only after the extracted folder passes validation, and before the window closes
            /// with OK. Main reads it after ShowDialog returns.
            /// </summary>
            public string InstalledDotNetRoot { get; private set; }

            public RuntimeBootstrapForm()
            {
                Text = "IxveRo Multi Manager — เตรียมระบบครั้งแรก";
                Width = 520;
                Height = 230;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                StartPosition = FormStartPosition.CenterScreen;
                BackColor = Color.FromArgb(14, 24, 43);
                ForeColor = Color.FromArgb(241, 246, 255);
                Font = new Font("Segoe UI", 9.5f);

                // If the icon can't be read, the window keeps its default icon.
                try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

                _titleLabel = new Label
                {
                    Text = "กำลังติดตั้ง Microsoft .NET 10 Runtime อัตโนมัติ (ทำครั้งเดียว)",
                    Left = 22, Top = 20, Width = 460, Height = 26,
                    Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(103, 232, 249)
                };

                _statusLabel = new Label
                {
                    Text = "กำลังเชื่อมต่อเซิร์ฟเวอร์ Microsoft เพื่อดาวน์โหลดส่วนประกอบที่จำเป็น...",
                    Left = 22, Top = 54, Width = 460, Height = 42,
                    ForeColor = Color.FromArgb(203, 213, 225)
                };

                _progress = new ProgressBar
                {
                    Left = 22, Top = 104, Width = 460, Height = 22,
                    Minimum = 0, Maximum = 100
                };

                _retryBtn = new Button
                {
                    Text = "ลองใหม่", Left = 290, Top = 144, Width = 92, Height = 32,
                    Visible = false, FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(14, 165, 233), ForeColor = Color.FromArgb(3, 21, 36)
                };
                _retryBtn.FlatAppearance.BorderSize = 0;
                // Retry reruns the whole bootstrap: both archives are downloaded again into a
                // fresh temp folder.
                _retryBtn.Click += (s, e) => BeginBootstrap();

                _cancelBtn = new Button
                {
                    Text = "ยกเลิก", Left = 390, Top = 144, Width = 92, Height = 32,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(30, 41, 59), ForeColor = Color.FromArgb(226, 232, 240)
                };
                _cancelBtn.FlatAppearance.BorderColor = Color.FromArgb(71, 85, 105);
                // Cancel gives the result that Main treats as failure.
                _cancelBtn.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

                Controls.Add(_titleLabel);
                Controls.Add(_statusLabel);
                Controls.Add(_progress);
                Controls.Add(_retryBtn);
                Controls.Add(_cancelBtn);

                // Starting on Shown rather than in the constructor means the window handle exists
                // before the worker calls BeginInvoke.
                Shown += (s, e) => BeginBootstrap();
            }

            private void BeginBootstrap()
            {
                _retryBtn.Visible = false;
                // A small nonzero value shows activity at once, before the first download report
                // arrives.
                _progress.Value = 2;
                // The downloads run off the UI thread so the window stays responsive. Every
                // control change from the worker goes through BeginInvoke.
                Task.Run(() => RunBootstrap());
            }

            private void UpdateUi(string text, int pct)
            {
                // Updates are dropped once the form is disposed. The value is clamped to 0–100
                // because ProgressBar rejects values outside Minimum and Maximum.
                if (IsDisposed) return;
                BeginInvoke((Action)(() =>
                {
                    _statusLabel.Text = text;
                    _progress.Value = Math.Max(0, Math.Min(100, pct));
                }));
            }

            private void RunBootstrap()
            {
                var privateDir = GetPrivateDotNetDir();
                // Each attempt gets its own temp folder named with 32 hex digits, so a retry never
                // meets files left by an earlier attempt.
                var tempRoot = Path.Combine(Path.GetTempPath(), "IxveRoDotNet-" + Guid.NewGuid().ToString("N"));

                try
                {
                    Directory.CreateDirectory(tempRoot);
                    Directory.CreateDirectory(privateDir);

                    var desktopZip = Path.Combine(tempRoot, "windowsdesktop.zip");
                    var aspnetZip = Path.Combine(tempRoot, "aspnetcore.zip");

                    // The progress bar is split into stages: desktop download 0–42, its extraction
                    // 46, ASP.NET Core download 50–92, its extraction 95, and done 100.
                    DownloadFile(DesktopRuntimeUrl, desktopZip, "ดาวน์โหลด .NET " + DotNetVersion + " Desktop Runtime (1/2)", 0, 42);
                    UpdateUi("กำลังแตกไฟล์ .NET Desktop Runtime (1/2)...", 46);
                    // Extraction overwrites existing files, so files left by an interrupted
                    // earlier attempt are replaced.
                    ExtractOverwrite(desktopZip, privateDir);

                    DownloadFile(AspNetRuntimeUrl, aspnetZip, "ดาวน์โหลด ASP.NET Core " + DotNetVersion + " Runtime (2/2)", 50, 92);
                    UpdateUi("กำลังแตกไฟล์ ASP.NET Core Runtime (2/2)...", 95);
                    ExtractOverwrite(aspnetZip, privateDir);

                    if (!IsValidDotNet10Root(privateDir))
                    {
                        throw new InvalidOperationException("ไฟล์ .NET 10 Runtime ไม่สมบูรณ์หลังแตกไฟล์");
                    }

                    InstalledDotNetRoot = privateDir;
                    UpdateUi("เตรียมระบบเรียบร้อย! กำลังเปิด IxveRo Multi Manager...", 100);
                    // Sets OK and closes on the UI thread, which ends ShowDialog in Main.
                    BeginInvoke((Action)(() =>
                    {
                        DialogResult = DialogResult.OK;
                        Close();
                    }));
                }
                catch (Exception ex)
                {
                    // On any failure the window stays open with the error text and a retry button.
                    // It stays open until the user retries or cancels.
                    if (!IsDisposed)
                    {
                        BeginInvoke((Action)(() =>
                        {
                            _statusLabel.Text = "ดาวน์โหลดไม่สำเร็จ: " + ex.Message;
                            _retryBtn.Visible = true;
                        }));
                    }
                }
                finally
                {
                    try
                    {
                        // Runs after success or failure. A cleanup error is ignored so it cannot
                        // hide the real outcome.
                        if (Directory.Exists(tempRoot)) Directory.Delete(tempRoot, true);
                    }
                    catch { }
                }
            }

            /// <summary>
            /// Timeout limits the wait for the response to 30 s, and ReadWriteTimeout limits each
            /// read to 60 s. HTTP errors and timeouts throw to RunBootstrap, which shows them.
            /// </summary>
            private void DownloadFile(string url, string destPath, string label, int startPct, int endPct)
            {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.UserAgent = "IxveRoMultiManager-Setup/1.0";
                req.Timeout = 30000;
                req.ReadWriteTimeout = 60000;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var stream = resp.GetResponseStream())
                using (var fs = File.Create(destPath))
                {
                    // ContentLength is -1 when the server sends no length. In that case progress
                    // stays fixed at startPct + 5 and only the megabytes read are shown.
                    var total = resp.ContentLength;
                    var buffer = new byte[65536];
                    long done = 0;
                    int read;
                    var lastTick = DateTime.MinValue;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        fs.Write(buffer, 0, read);
                        done += read;
                        // Reports are limited to one per 120 ms. Because lastTick starts at
                        // MinValue, the first chunk always reports.
                        if ((DateTime.UtcNow - lastTick).TotalMilliseconds >= 120)
                        {
                            lastTick = DateTime.UtcNow;
                            // Example: with startPct 50, endPct 92 and half the bytes read, pct =
                            // 50 + (int)(42 × 0.5) = 71.
                            int pct = total > 0 ? startPct + (int)((endPct - startPct) * ((double)done / total)) : startPct + 5;
                            string info = total > 0
                                ? string.Format("{0:F1} / {1:F1} MB", done / 1048576.0, total / 1048576.0)
                                : string.Format("{0:F1} MB", done / 1048576.0);
                            UpdateUi(label + " — " + info, pct);
                        }
                    }
                }
            }

            private static void ExtractOverwrite(string zipPath, string destDir)
            {
                // The trailing separator keeps the prefix check from accepting a sibling folder
                // whose name only starts with the same text, such as "dotnet2" next to "dotnet".
                var destFull = Path.GetFullPath(destDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                using (var archive = ZipFile.OpenRead(zipPath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // An entry with an empty Name is a directory entry. Folders are instead
                        // created on demand for the files inside them.
                        if (string.IsNullOrEmpty(entry.Name)) continue;
                        // GetFullPath resolves any ".." segments in the entry path, so the prefix
                        // check sees where the file would really land.
                        var target = Path.GetFullPath(Path.Combine(destDir, entry.FullName));
                        if (!target.StartsWith(destFull, StringComparison.OrdinalIgnoreCase))
                            continue; // zip-slip guard
                        var targetDir = Path.GetDirectoryName(target);
                        if (!string.IsNullOrEmpty(targetDir)) Directory.CreateDirectory(targetDir);
                        // Existing files are overwritten, so extracting the second archive
                        // replaces any file it shares with the first.
                        entry.ExtractToFile(target, true);
                    }
                }
            }
        }
    }
}
