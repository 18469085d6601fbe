/*
 * Exercises the Chrome process inspector's scanning rules with hand-built process lists, and with
 * command-line and window lookups passed as delegates. BuildManagedProfiles is checked for how it
 * keys profiles, collects process trees and resolves duplicates. The single command-line parsers
 * are then checked one rule at a time. The last test covers the standalone lookup, which finds one
 * browser by its normalized profile directory.
 */
using IxveRo.Manager.Services;
using Xunit;
using static IxveRo.Manager.Services.ChromeProcessInspector;

namespace IxveRo.Tests;

/// <summary>
/// The command-line rules of the Chrome scan, which run without Win32. Paths are Unix paths here;
/// on Windows the same rules see backslashes.
/// </summary>
public class ChromeProcessInspectorTests
{
    private const string Root = "/tmp/ixv/ChromeProfiles";
    private const string Chrome = "\"/opt/chrome/chrome.exe\" ";

    [Fact]
    public void Scan_keys_managed_browsers_by_profile_and_collects_their_process_trees()
    {
        // Process 100 is a managed browser with children and one grandchild, 105 under renderer
        // 101. Process 200 has no profile, 300 uses upper-case names, 400 points outside the root,
        // and 107 is not Chrome.
        var processes = new ProcessEntry[]
        {
            new(100, 1, "chrome.exe"), new(101, 100, "chrome.exe"), new(102, 100, "chrome.exe"),
            new(103, 100, "chrome.exe"), new(104, 100, "chrome.exe"), new(105, 101, "chrome.exe"),
            new(106, 100, "chrome.exe"), new(107, 100, "notepad.exe"),
            new(200, 1, "chrome.exe"), new(201, 200, "chrome.exe"),
            new(300, 1, "CHROME.EXE"), new(400, 1, "chrome.exe"),
        };
        var commandLines = new Dictionary<int, string?>
        {
            [100] = Chrome + $"--user-data-dir=\"{Root}/nc-02\" --remote-debugging-address=127.0.0.1 --remote-debugging-port=19222 " +
                    "--proxy-server=http://127.0.0.1:18002 --proxy-bypass-list=\"127.0.0.1;localhost;[::1]\" --app=\"http://g/?a=%22\" --new-window",
            [101] = Chrome + "--type=renderer --renderer-client-id=5",
            [102] = Chrome + "--type=gpu-process",
            [103] = Chrome + "--type=utility --utility-sub-type=audio.mojom.AudioService",
            [104] = Chrome + "--type=crashpad-handler",
            [105] = Chrome + "--type=renderer",
            [106] = null,
            [200] = Chrome + "--no-startup-window",
            [201] = Chrome + "--type=renderer",
            [300] = Chrome + $"--user-data-dir={Root}/NC-05",
            [400] = Chrome + "--user-data-dir=\"/tmp/ixv/controller-profile\" --app=\"http://127.0.0.1:5000\"",
        };
        var windows = new Dictionary<int, BrowserWindows>
        {
            [100] = new((IntPtr)0x10, new IntPtr[] { 0x10, 0x11 }, true),
            [300] = new(IntPtr.Zero, Array.Empty<IntPtr>(), false),
        };

        // The window lookup falls back to an empty, non-minimized BrowserWindows for any pid
        // missing from the table.
        var found = BuildManagedProfiles(processes, pid => commandLines.GetValueOrDefault(pid),
            pid => windows.GetValueOrDefault(pid, new BrowserWindows(IntPtr.Zero, Array.Empty<IntPtr>(), false)), Root);

        // Only 100 and 300 become profiles: 200 has no user-data-dir and 400 points outside Root.
        // The lower-case nc-02 directory is keyed as NC-02, and the next line's lookup by nc-02
        // shows that keys compare without case.
        Assert.Equal(new[] { "NC-02", "NC-05" }, found.Keys.Order().ToArray());
        var nc02 = found["nc-02"];
        Assert.Equal((100, 19222, "http://127.0.0.1:18002", (IntPtr)0x10, true), (nc02.BrowserPid, nc02.DebugPort, nc02.ProxyServerArg, nc02.MainHwnd, nc02.IsMinimized));
        Assert.Equal(new IntPtr[] { 0x10, 0x11 }, nc02.AllTopLevelHwnds);
        // The tree lists the direct children of 100 before the grandchild 105 and leaves out
        // notepad 107. The crashpad handler and the pid whose command line is null both land in
        // Other.
        Assert.Equal(
            new TrackedProcessDescriptor[]
            {
                new(100, ProcessKindBucket.Browser), new(101, ProcessKindBucket.Renderer), new(102, ProcessKindBucket.Gpu),
                new(103, ProcessKindBucket.Utility), new(104, ProcessKindBucket.Other), new(106, ProcessKindBucket.Other),
                new(105, ProcessKindBucket.Renderer),
            },
            nc02.ProcessTree);
        var nc05 = found["NC-05"];
        // With no debugging-port or proxy switch, the port is 0 and the proxy is null.
        Assert.Equal((300, 0, (string?)null, IntPtr.Zero), (nc05.BrowserPid, nc05.DebugPort, nc05.ProxyServerArg, nc05.MainHwnd));
        Assert.Equal(new[] { new TrackedProcessDescriptor(300, ProcessKindBucket.Browser) }, nc05.ProcessTree);
    }

    [Fact]
    public void Scan_keeps_the_browser_with_a_window_when_two_claim_one_profile()
    {
        var processes = new ProcessEntry[] { new(10, 1, "chrome.exe"), new(20, 1, "chrome.exe"), new(30, 1, "chrome.exe") };
        string line = Chrome + $"--user-data-dir={Root}/NC-01";
        // All three browsers claim NC-01 through one shared command line, and only pid 20 has a
        // main window, so pid 20 is the one kept.
        var found = BuildManagedProfiles(processes, _ => line,
            pid => new BrowserWindows(pid == 20 ? (IntPtr)0x20 : IntPtr.Zero, Array.Empty<IntPtr>(), false), Root);

        Assert.Equal(20, Assert.Single(found).Value.BrowserPid);
    }

    /// <summary>
    /// Both rows expect null: NC-13 isn't accepted as a profile id, and a user-data-dir placed
    /// after --single-argument isn't read as a switch.
    /// </summary>
    [Theory]
    [InlineData("--user-data-dir=" + Root + "/NC-13", null)]
    [InlineData("--single-argument http://x/ --user-data-dir=" + Root + "/NC-05", null)]
    public void Profile_id_is_the_managed_leaf_under_the_profiles_root(string args, string? expected)
        => Assert.Equal(expected, ProfileIdFromCommandLine(Chrome + args, Root));

    [Theory]
    [InlineData("--remote-debugging-port=70000", 0)]
    public void Debug_port_is_zero_unless_a_valid_port_is_given(string args, int expected)
        => Assert.Equal(expected, ParseDebugPort(Chrome + args));

    [Theory]
    [InlineData("--proxy-server=\\\"http://127.0.0.1:18003\\\"", "http://127.0.0.1:18003")]
    public void Proxy_argument_is_the_bare_value(string args, string? expected)
        => Assert.Equal(expected, ParseProxyServerArg(Chrome + args));

    [Theory]
    [InlineData("--app=\"http://h/?name=%22a b%22\" --new-window", "http://h/?name=%22a b%22")]
    [InlineData("--user-data-dir=/d --new-window", null)]
    public void App_url_is_read_quoted_or_bare(string args, string? expected)
        => Assert.Equal(expected, TryExtractAppUrl(Chrome + args));

    [Fact]
    public void Standalone_lookup_matches_the_normalized_user_data_dir_of_a_browser_process()
    {
        // Only 60 is expected, even though 50 (under msedge.exe) and 61 (with --type=renderer)
        // name the same directory.
        var processes = new ProcessEntry[]
        {
            new(50, 1, "msedge.exe"), new(60, 1, "chrome.exe"), new(61, 60, "chrome.exe"), new(70, 1, "chrome.exe"),
        };
        var commandLines = new Dictionary<int, string?>
        {
            [50] = "msedge.exe --user-data-dir=\"/tmp/ixv/controller-profile\"",
            [60] = Chrome + "--user-data-dir=\"/tmp/ixv/controller-profile\" --app=\"http://127.0.0.1:5000\"",
            [61] = Chrome + "--type=renderer --user-data-dir=\"/tmp/ixv/controller-profile\"",
            [70] = Chrome + "--user-data-dir=\"/tmp/ixv/switcher-profile\"",
        };
        // Gives each pid a window handle equal to its pid, so the MainHwnd that comes back shows
        // which process was chosen.
        BrowserWindows Windows(int pid) => new((IntPtr)pid, new[] { (IntPtr)pid }, false);

        var found = FindStandaloneBrowser(processes, pid => commandLines[pid], Windows,
            NormalizeDirectoryPath("/tmp/ixv/controller-profile/"), "chrome");

        Assert.NotNull(found);
        Assert.Equal((60, (IntPtr)60), (found.BrowserPid, found.MainHwnd));
        Assert.Equal("http://127.0.0.1:5000", TryExtractAppUrl(found.CommandLine));
        Assert.Null(FindStandaloneBrowser(processes, pid => commandLines[pid], Windows, "/tmp/ixv/other", "chrome"));
    }
}
