/*
 * Runs the built launcher under Mono with a shell script placed where the manager executable goes.
 * The script writes its arguments, DOTNET_ROOT and PATH to started.txt in the test home. The tests
 * check the --check-only report for several manager folders and runtime setups, a real start of
 * the script, and the error windows for a missing manager or runtime. A missing started.txt shows
 * the manager was never started.
 */
using Xunit;

namespace IxveRo.Tests;

/// <summary>The built launcher run under Mono: --check-only, starting the manager, and its two windows.</summary>
[Collection("MonoApp")]
public class LauncherTests
{
    private const string Launcher = "003_IxveRoLauncher";

    // Stands in for the manager: records its arguments and the runtime environment it was given.
    private const string StandIn = "#!/bin/sh\n{ for a in \"$@\"; do echo \"ARG=$a\"; done; echo \"DOTNET_ROOT=$DOTNET_ROOT\"; echo \"PATH=$PATH\"; } > \"$HOME/started.txt\"\n";

    private static string PlaceStandIn(string dir)
    {
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "IxveRoMultiManager.exe");
        File.WriteAllText(path, StandIn);
        // Mode 0b111_101_101 is 0755 (rwxr-xr-x), so the script can run through its shebang line
        // despite its .exe name.
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
        return path;
    }

    /// <summary>
    /// A manager in app gives exit 0, and when the launcher's own folder also has one, app still
    /// wins. Only the own folder with no runtime gives exit 2 and DOTNET_ROOT=(missing). A runtime
    /// root holding only the first two shared frameworks also counts as missing.
    /// </summary>
    [Theory]
    [InlineData(new[] { "app" }, 3, "app", 0)]
    [InlineData(new[] { "app", "" }, 3, "app", 0)]
    [InlineData(new[] { "" }, 0, "", 2)]
    [InlineData(new[] { "app" }, 2, "app", 2)]
    public void CheckOnlyPrintsManagerAndRuntime(string[] managerDirs, int frameworks, string expectedDir, int expectedExit)
    {
        using var mono = new MonoApp();
        var dir = mono.CopyBuilt(Launcher, "launcher");
        foreach (var sub in managerDirs) PlaceStandIn(Path.Combine(dir, sub));
        // With zero frameworks no runtime root is made at all.
        if (frameworks > 0)
            MonoApp.MakeDotNetRoot(mono.PrivateDotNet, MonoApp.SharedFrameworks.Take(frameworks).ToArray());

        var (exitCode, output) = mono.Run(Path.Combine(dir, "IxveRoLauncher.exe"), "--check-only");

        Assert.Equal(expectedExit, exitCode);
        Assert.Contains("TARGET=" + Path.Combine(dir, expectedDir, "IxveRoMultiManager.exe") + "\n", output);
        Assert.Contains("DOTNET_ROOT=" + (expectedExit == 0 ? mono.PrivateDotNet : "(missing)") + "\n", output);
        // --check-only must report without starting the manager.
        Assert.False(File.Exists(Path.Combine(mono.Home, "started.txt")));
    }

    [Fact]
    public void StartsManagerWithRuntimeAndArguments()
    {
        using var mono = new MonoApp();
        var dir = mono.CopyBuilt(Launcher, "launcher");
        PlaceStandIn(Path.Combine(dir, "app"));
        MonoApp.MakeDotNetRoot(mono.PrivateDotNet);

        // A path with a space and an argument with quotes check that each reaches the manager as
        // one unchanged argument.
        var (exitCode, _) = mono.Run(Path.Combine(dir, "IxveRoLauncher.exe"), "--port", "5123", "--udf", "/tmp/a b", "say \"hi\"");

        Assert.Equal(0, exitCode);
        var record = Path.Combine(mono.Home, "started.txt");
        // The launcher can exit before the script writes its record, so the file is polled for up
        // to 10 s (100 × 100 ms).
        for (var i = 0; i < 100 && !File.Exists(record); i++) Thread.Sleep(100);
        var lines = File.ReadAllLines(record);
        Assert.Equal(new[] { "ARG=--port", "ARG=5123", "ARG=--udf", "ARG=/tmp/a b", "ARG=say \"hi\"" }, lines.Where(l => l.StartsWith("ARG=")));
        Assert.Contains("DOTNET_ROOT=" + mono.PrivateDotNet, lines);
        // The private runtime goes in front of the inherited PATH, joined with a semicolon.
        Assert.Contains("PATH=" + mono.PrivateDotNet + ";" + Environment.GetEnvironmentVariable("PATH"), lines);
    }

    [Fact]
    public void NoManagerShowsErrorAndExits1()
    {
        using var mono = new MonoApp();
        var dir = mono.CopyBuilt(Launcher, "launcher");
        MonoApp.MakeDotNetRoot(mono.PrivateDotNet);
        var launcher = mono.StartOnDisplay(Path.Combine(dir, "IxveRoLauncher.exe"));

        mono.WaitWindow(name => name == "IxveRo Multi Manager");
        // The launcher stays running while its error window is up, and exits with 1 only after OK
        // is clicked.
        Assert.False(launcher.HasExited);
        mono.Click(mono.WaitWindow(name => name == "OK"));

        Assert.Equal(1, MonoApp.WaitExit(launcher, 15000));
    }

    [Fact]
    public void NoRuntimeDownloadFailureOffersRetryAndCancelExits1()
    {
        using var mono = new MonoApp { HttpProxy = "http://127.0.0.1:1" };
        var dir = mono.CopyBuilt(Launcher, "launcher");
        PlaceStandIn(Path.Combine(dir, "app"));
        var launcher = mono.StartOnDisplay(Path.Combine(dir, "IxveRoLauncher.exe"));

        // Mono sends https through http_proxy as well, and nothing listens on port 1: the first download fails at once and the window shows why.
        mono.WaitWindow(name => name.StartsWith("IxveRo Multi Manager — "));
        mono.WaitWindow(name => name.StartsWith("ดาวน์โหลดไม่สำเร็จ: "), 60000);
        mono.WaitWindow(name => name == "ลองใหม่");
        Assert.False(launcher.HasExited);
        mono.Click(mono.WaitWindow(name => name == "ยกเลิก"));

        Assert.Equal(1, MonoApp.WaitExit(launcher, 15000));
        Assert.False(File.Exists(Path.Combine(mono.Home, "started.txt")));
    }
}
