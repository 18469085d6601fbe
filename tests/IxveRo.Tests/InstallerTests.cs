/*
 * Exercises the built installer under Mono in four ways. It runs --verify on the built output, and
 * --verify on builds of its source with no payload or an undersized one. It clicks close while an
 * install is held waiting on a proxy that never answers, and it runs a full install through the
 * window that fails once and then succeeds. Controls are found by their visible captions and
 * clicked. The last test then inspects the installed files, the uninstall script and Mono's
 * registry store, and runs the installed launcher. The MonoApp collection keeps these tests from
 * running in parallel with others in that collection.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace IxveRo.Tests;

/// <summary>The built installer run under Mono: --verify, and the install window driven with xdotool.</summary>
[Collection("MonoApp")]
public class InstallerTests
{
    private const string Setup = "002_IxveRoSetup";

    [Fact]
    public void VerifyFindsPayloadAndIcon()
    {
        using var mono = new MonoApp();
        var dir = mono.CopyBuilt(Setup, "setup");

        var (exitCode, output) = mono.Run(Path.Combine(dir, "IxveRoSetup.exe"), "--verify");

        Assert.Equal(0, exitCode);
        // Multiline lets ^ and $ match a single line of the output. Group 1 is the payload size
        // and group 2 the icon size.
        var match = Regex.Match(output, @"^VERIFY_OK: version=1\.0\.0 payloadBytes=(\d+) iconBytes=(\d+)$", RegexOptions.Multiline);
        Assert.True(match.Success, output);
        // The embedded payload must be at least 100000 bytes; the theory below checks that 99999
        // is rejected.
        Assert.True(long.Parse(match.Groups[1].Value) >= 100000);
        // The reported icon size must equal the length of the repository's icon file.
        Assert.Equal(new FileInfo(MonoApp.RepoPath(Setup, "IxveRoIcon.ico")).Length, long.Parse(match.Groups[2].Value));
    }

    /// <summary>The installer's own source, built with Mono's compiler without its payload or with one too small.</summary>
    [Theory]
    [InlineData(0)]
    [InlineData(99999)]
    public void VerifyFailsWithoutFullPayload(int payloadBytes)
    {
        using var mono = new MonoApp();
        var exe = Path.Combine(mono.Root, "IxveRoSetup.exe");
        // The icon is embedded under the resource name IxveRoIcon.ico. A payload resource named
        // IxveRoPayload.zip, a file of zeros, is added only for a nonzero size.
        var args = new List<string> { "-out:" + exe, "-target:winexe", "-r:System.Windows.Forms.dll", "-r:System.Drawing.dll",
            "-r:System.IO.Compression.dll", "-r:System.IO.Compression.FileSystem.dll",
            "-resource:" + MonoApp.RepoPath(Setup, "IxveRoIcon.ico") + ",IxveRoIcon.ico", MonoApp.RepoPath(Setup, "src", "Program.cs") };
        if (payloadBytes > 0)
        {
            File.WriteAllBytes(Path.Combine(mono.Root, "payload.zip"), new byte[payloadBytes]);
            args.Add("-resource:" + Path.Combine(mono.Root, "payload.zip") + ",IxveRoPayload.zip");
        }
        using (var mcs = Process.Start(new ProcessStartInfo("mcs", args) { RedirectStandardOutput = true })!)
        {
            // Output is drained before waiting, so mcs cannot block on a full pipe; the build must
            // succeed within 60 s.
            mcs.StandardOutput.ReadToEnd();
            Assert.True(mcs.WaitForExit(60000) && mcs.ExitCode == 0);
        }

        var (exitCode, output) = mono.Run(exe, "--verify");

        // Exit code 2 is expected for both rows: no payload at all, and one a byte short of
        // 100000.
        Assert.Equal(2, exitCode);
        Assert.DoesNotContain("VERIFY_OK", output);
    }

    [Fact]
    public void CloseDuringTheInstallKeepsTheWindowOpen()
    {
        // The runtime download goes through a proxy that never answers, so the install stays running.
        var silentProxy = new TcpListener(IPAddress.Loopback, 0);
        silentProxy.Start();
        try
        {
            using var mono = new MonoApp { HttpProxy = "http://127.0.0.1:" + ((IPEndPoint)silentProxy.LocalEndpoint).Port };
            var installer = mono.StartOnDisplay(Path.Combine(mono.CopyBuilt(Setup, "setup"), "IxveRoSetup.exe"));
            mono.Click(mono.WaitWindow(name => name == "ติดตั้งเลย (ฟรี)"));
            mono.WaitWindow(name => name == "กำลังแตกไฟล์โปรแกรม DrameNex...");

            mono.Click(mono.WaitWindow(name => name == "ปิด"));

            // The installer must still be running 3 s after the close click, since WaitForExit
            // returns false on timeout.
            Assert.False(installer.WaitForExit(3000));
        }
        finally
        {
            silentProxy.Stop();
        }
    }

    [Fact]
    public void InstallWindowInstallsAppAfterAFailedAttempt()
    {
        using var mono = new MonoApp();
        var setup = Path.Combine(mono.CopyBuilt(Setup, "setup"), "IxveRoSetup.exe");
        // A private runtime root is made so the installed launcher finds it when run with
        // --check-only at the end.
        MonoApp.MakeDotNetRoot(mono.PrivateDotNet);
        var appDir = Path.Combine(mono.LocalAppData, "DrameNex", "App");
        Directory.CreateDirectory(appDir);
        // A file already in the app folder must come through both install attempts unchanged.
        File.WriteAllText(Path.Combine(appDir, "keep.txt"), "user data");
        // A folder where the launcher goes makes the first attempt fail.
        var launcherPath = Path.Combine(appDir, "IxveRoLauncher.exe");
        Directory.CreateDirectory(launcherPath);

        var installer = mono.StartOnDisplay(setup);
        mono.Click(mono.WaitWindow(name => name == "เปิดโปรแกรมทันทีหลังจากติดตั้งเสร็จ"));
        var install = mono.WaitWindow(name => name == "ติดตั้งเลย (ฟรี)");
        mono.Click(install);
        mono.WaitWindow(name => name.StartsWith("ติดตั้งไม่สำเร็จ: "));
        mono.Click(mono.WaitWindow(name => name == "OK"));

        // The folder is replaced by a file with other contents, so the second attempt has to
        // overwrite an existing launcher.
        Directory.Delete(launcherPath);
        File.WriteAllText(launcherPath, "an earlier version");
        // The same install button handle is clicked again, since the window stays open after the
        // failure.
        mono.Click(install);
        // Up to 60 s is allowed for the completion caption. The last button must then end the
        // installer with exit code 0 within 15 s.
        mono.WaitWindow(name => name == "ติดตั้งเสร็จสมบูรณ์พร้อมใช้งาน!", 60000);
        mono.Click(mono.WaitWindow(name => name == "เสร็จสิ้น"));
        Assert.Equal(0, MonoApp.WaitExit(installer, 15000));

        var built = MonoApp.BuiltDir("003_IxveRoLauncher");
        // The launcher and its config must be byte-identical to the launcher project's build
        // output.
        Assert.Equal(File.ReadAllBytes(Path.Combine(built, "IxveRoLauncher.exe")), File.ReadAllBytes(launcherPath));
        Assert.Equal(File.ReadAllBytes(Path.Combine(built, "IxveRoLauncher.exe.config")), File.ReadAllBytes(launcherPath + ".config"));
        Assert.True(File.Exists(Path.Combine(appDir, "app", "IxveRoMultiManager.dll")));
        Assert.Equal("user data", File.ReadAllText(Path.Combine(appDir, "keep.txt")));
        var icon = Path.Combine(appDir, "ixvero.ico");
        Assert.Equal(File.ReadAllBytes(MonoApp.RepoPath(Setup, "IxveRoIcon.ico")), File.ReadAllBytes(icon));

        var uninstall = Path.Combine(appDir, "Uninstall-IxveRo.cmd");
        var script = File.ReadAllText(uninstall);
        Assert.StartsWith("@echo off\r\n", script);
        Assert.Contains("taskkill /F /IM IxveRoMultiManager.exe ", script);
        Assert.Contains("reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\DrameNex\" /f", script);
        // cmd takes no backslash escapes: the inner cmd strips the outer quotes and keeps the path's own.
        Assert.Contains("start \"\" /b cmd /c \"timeout /t 2 /nobreak >nul && rmdir /s /q \"" + appDir + "\"\"\r\n", script);

        // Mono keeps HKCU as one values.xml per key, under lower-cased key names.
        var key = Path.Combine(mono.Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "uninstall", "dramenex", "values.xml");
        var values = XDocument.Load(key).Root!.Elements("value").ToDictionary(v => (string)v.Attribute("name")!, v => v.Value);
        Assert.Equal("DrameNex", values["DisplayName"]);
        Assert.Equal("1.0.0", values["DisplayVersion"]);
        Assert.Equal(appDir, values["InstallLocation"]);
        Assert.Equal(icon, values["DisplayIcon"]);
        Assert.Equal("cmd.exe /c \"" + uninstall + "\"", values["UninstallString"]);
        Assert.Equal(("1", "1"), (values["NoModify"], values["NoRepair"]));

        // The manager's apphost exists only once the manager project is an exe (WinExe).
        var manager = Path.Combine(appDir, "app", "IxveRoMultiManager.exe");
        Assert.True(File.Exists(manager), "the payload has no app/IxveRoMultiManager.exe");
        var (exitCode, output) = mono.Run(launcherPath, "--check-only");
        Assert.Equal(0, exitCode);
        // The trailing newline makes the whole path match, not just a prefix of a longer one.
        Assert.Contains("TARGET=" + manager + "\n", output);
        Assert.Contains("DOTNET_ROOT=" + mono.PrivateDotNet + "\n", output);
    }
}
