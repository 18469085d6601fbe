/*
 * Opens the dashboard and quick-switch pages, and closes them again when asked. Each open call
 * picks a profile directory, then checks the command-line and environment setting. It then tries
 * Chrome and then Edge through OpenOrFocusStandaloneWindow. That method brings forward a running
 * window already showing the same endpoint in that profile, or closes it and starts a fresh one.
 * Anything else falls back to the shell-registered default browser. Results are reported as short
 * status strings rather than exceptions, and the close methods find browsers by profile directory
 * under both process names.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using IxveRo.Manager.Configuration;

namespace IxveRo.Manager.Services;

/// <summary>
/// Opens dashboard/switcher UIs as standalone browser app windows (`--app`) with their own
/// user-data-dir. Chrome is preferred, Edge is the second choice, and the default browser
/// is the fallback when neither can be used.
/// </summary>
public static class DashboardAppLauncher
{
    /// <summary>
    /// Environment variable read by ShouldUseStandaloneAppWindow when no override is passed.
    /// </summary>
    public const string AppWindowEnvVar = "IXVERO_DASHBOARD_APP_WINDOW";

    /// <summary>
    /// A "--default-browser" argument, matched case-insensitively, always wins and returns false.
    /// Otherwise only the values 0, false, no and off turn app windows off, after trimming and
    /// lower-casing. For example, " OFF " gives false, while "2" or an unset variable gives true.
    /// </summary>
    public static bool ShouldUseStandaloneAppWindow(string[]? args = null, string? envOverride = null)
    {
        if (args is not null && args.Any(a => string.Equals(a, "--default-browser", StringComparison.OrdinalIgnoreCase)))
            return false;

        // A non-null override replaces the environment lookup even when it is empty, so an empty
        // override yields true without reading the variable.
        var raw = envOverride ?? Environment.GetEnvironmentVariable(AppWindowEnvVar);
        if (string.IsNullOrWhiteSpace(raw))
            return true;

        var v = raw.Trim().ToLowerInvariant();
        return !(v is "0" or "false" or "no" or "off");
    }

    /// <summary>
    /// Browser flags for app windows that keep memory use low — extensions and background
    /// networking off, small caches, a memory-frugal V8.
    /// </summary>
    internal static readonly string[] ControllerLowMemFlags =
    {
        "--no-first-run",
        "--no-default-browser-check",
        "--disable-extensions",
        "--disable-sync",
        "--disable-background-networking",
        "--disable-default-apps",
        "--disable-component-update",
        "--disable-domain-reliability",
        "--disable-breakpad",
        "--no-pings",
        "--disk-cache-size=33554432",
        "--media-cache-size=8388608",
        "--disable-features=SpareRendererForSitePerProcess,BackForwardCache,Translate,OptimizationHints,OptimizationGuideModelDownloading,MediaRouter,DialMediaRouteProvider,AutofillServerCommunication,InterestFeedContentSuggestions,LensOverlay,OmniboxZeroSuggestPrefetching",
        "--enable-low-end-device-mode",
        "--js-flags=--max-semi-space-size=8",
        "--window-size=1280,820",
    };

    /// <summary>
    /// Build standalone-app arguments with the given profile directory as user-data-dir.
    /// </summary>
    public static string BuildStandaloneAppArguments(string dashboardUrl, string profileDir, int width = 1280, int height = 820)
    {
        // The normalized path is placed inside quotes in the argument string, so directories with
        // spaces stay one argument.
        var userDir = ChromeProcessInspector.NormalizeDirectoryPath(profileDir);
        // Replace the default window size with the caller's requested geometry.
        var flags = ControllerLowMemFlags
            .Where(f => !f.StartsWith("--window-size=", StringComparison.OrdinalIgnoreCase))
            .Append($"--window-size={Math.Max(320, width)},{Math.Max(240, height)}");
        // Argument order is user-data-dir, then the low-memory flags with the caller's size, then
        // --app last. Sizes are clamped to at least 320x240, so a 200x100 request becomes
        // --window-size=320,240.
        return $"--user-data-dir=\"{userDir}\" {string.Join(' ', flags)} --app=\"{dashboardUrl}\"";
    }

    public static bool IsSameDashboardEndpoint(string? existingAppUrl, string? targetDashboardUrl)
    {
        if (string.IsNullOrWhiteSpace(existingAppUrl) || string.IsNullOrWhiteSpace(targetDashboardUrl))
            return false;
        if (!Uri.TryCreate(existingAppUrl.Trim(), UriKind.Absolute, out var current)
            || !Uri.TryCreate(targetDashboardUrl.Trim(), UriKind.Absolute, out var target))
        {
            return false;
        }
        return string.Equals(current.Scheme, target.Scheme, StringComparison.OrdinalIgnoreCase)
               && string.Equals(current.Host, target.Host, StringComparison.OrdinalIgnoreCase)
               && current.Port == target.Port;
    }

    /// <summary>
    /// Returns "skipped", "chrome_app", "edge_app", "focused_existing_app", "default_browser" or
    /// "failed".
    /// </summary>
    public static string OpenDashboard(string dashboardUrl, string? controllerProfileDir = null, string[]? args = null)
    {
        if (string.IsNullOrWhiteSpace(dashboardUrl))
            return "skipped";

        // A blank or null directory falls back to the configured controller profile, so callers
        // can pass null.
        var profileDir = string.IsNullOrWhiteSpace(controllerProfileDir)
            ? AppSettings.ControllerProfileDirectory
            : controllerProfileDir;

        if (ShouldUseStandaloneAppWindow(args))
        {
            var chromeExe = ChromeProcessInspector.FindChromeExecutable(null);
            if (!string.IsNullOrWhiteSpace(chromeExe))
                return OpenOrFocusStandaloneWindow(chromeExe, "chrome", dashboardUrl, profileDir, "chrome_app", 1280, 820);

            var edgeExe = ChromeProcessInspector.FindEdgeExecutable(null);
            if (!string.IsNullOrWhiteSpace(edgeExe))
                return OpenOrFocusStandaloneWindow(edgeExe, "msedge", dashboardUrl, profileDir, "edge_app", 1280, 820);
        }

        // Reached when app windows are turned off or neither browser path is found; shell
        // execution hands the URL to the registered default browser.
        try
        {
            Process.Start(new ProcessStartInfo(dashboardUrl) { UseShellExecute = true });
            return "default_browser";
        }
        catch
        {
            return "failed";
        }
    }

    /// <summary>
    /// Same flow as OpenDashboard, but with the switcher profile and a small 370x500 window.
    /// </summary>
    public static string OpenQuickSwitcher(string dashboardUrl, string? switcherProfileDir = null, string[]? args = null)
    {
        if (string.IsNullOrWhiteSpace(dashboardUrl))
            return "skipped";

        var url = dashboardUrl.TrimEnd('/') + "/quick-switch";
        var profileDir = string.IsNullOrWhiteSpace(switcherProfileDir)
            ? AppSettings.SwitcherProfileDirectory
            : switcherProfileDir;

        if (ShouldUseStandaloneAppWindow(args))
        {
            var chromeExe = ChromeProcessInspector.FindChromeExecutable(null);
            if (!string.IsNullOrWhiteSpace(chromeExe))
                return OpenOrFocusStandaloneWindow(chromeExe, "chrome", url, profileDir, "chrome_app", 370, 500);

            var edgeExe = ChromeProcessInspector.FindEdgeExecutable(null);
            if (!string.IsNullOrWhiteSpace(edgeExe))
                return OpenOrFocusStandaloneWindow(edgeExe, "msedge", url, profileDir, "edge_app", 370, 500);
        }

        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return "default_browser";
        }
        catch
        {
            return "failed";
        }
    }

    /// <summary>Close the main dashboard app window (best-effort WM_CLOSE).</summary>
    public static void CloseDashboardWindow(string? controllerProfileDir = null)
        => CloseProfileWindows(string.IsNullOrWhiteSpace(controllerProfileDir)
            ? AppSettings.ControllerProfileDirectory
            : controllerProfileDir);

    /// <summary>Close the quick-switch flyout app window (best-effort WM_CLOSE).</summary>
    public static void CloseQuickSwitcherWindow(string? switcherProfileDir = null)
        => CloseProfileWindows(string.IsNullOrWhiteSpace(switcherProfileDir)
            ? AppSettings.SwitcherProfileDirectory
            : switcherProfileDir);

    /// <summary>
    /// Both process names are tried. Each try has its own catch, so a failure while closing Chrome
    /// windows does not stop the Edge pass.
    /// </summary>
    private static void CloseProfileWindows(string profileDir)
    {
        foreach (var processName in new[] { "chrome", "msedge" })
        {
            try
            {
                var standalone = ChromeProcessInspector.FindStandaloneBrowserByUserDataDir(profileDir, processName);
                if (standalone is null)
                    continue;
                CloseStandaloneBrowserWindows(standalone);
            }
            catch
            {
                // best-effort cleanup
            }
        }
    }

    /// <summary>
    /// Creates the profile directory and looks for a browser already using it. If that browser has
    /// a main window on the same endpoint, it is focused; otherwise its windows are closed and a
    /// new app window is launched. Any exception along the way falls back to the default browser.
    /// </summary>
    private static string OpenOrFocusStandaloneWindow(
        string browserExe,
        string processName,
        string dashboardUrl,
        string profileDir,
        string launchKind,
        int width = 1280,
        int height = 820)
    {
        try
        {
            // The directory must exist before it is searched for or handed to the browser as
            // user-data-dir.
            Directory.CreateDirectory(profileDir);
            var existing = ChromeProcessInspector.FindStandaloneBrowserByUserDataDir(profileDir, processName);
            if (existing is not null)
            {
                var existingAppUrl = ChromeProcessInspector.TryExtractAppUrl(existing.CommandLine);
                // A window is reused only if it has a main window handle to focus and its --app
                // URL matches the target's scheme, host and port.
                if (existing.MainHwnd != IntPtr.Zero && IsSameDashboardEndpoint(existingAppUrl, dashboardUrl))
                {
                    ChromeProcessInspector.FocusWindow(existing.MainHwnd);
                    return "focused_existing_app";
                }

                // The profile is held by another endpoint or a window-less process: close it first.
                CloseStandaloneBrowserWindows(existing);
                // Gives the old browser up to 1.5 seconds to exit before a new one is started on
                // the same user-data-dir; the wait ends early if the process is already gone.
                WaitForProcessExitBestEffort(existing.BrowserPid, 1500);
            }

            // UseShellExecute is false so the executable is started directly with the built
            // arguments. Disposing the Process object only releases the handle; the browser keeps
            // running.
            using var appProcess = Process.Start(new ProcessStartInfo
            {
                FileName = browserExe,
                Arguments = BuildStandaloneAppArguments(dashboardUrl, profileDir, width, height),
                WorkingDirectory = Directory.Exists(AppSettings.DataDirectory)
                    ? AppSettings.DataDirectory
                    : profileDir,
                UseShellExecute = false,
            });
            // Process.Start can return null without throwing; that case is reported as "failed",
            // not as a fallback.
            return appProcess is null ? "failed" : launchKind;
        }
        catch
        {
            // Any exception above, including from directory creation or process lookup, gets one
            // retry through the default browser with the same URL.
            try
            {
                Process.Start(new ProcessStartInfo(dashboardUrl) { UseShellExecute = true });
                return "default_browser";
            }
            catch
            {
                return "failed";
            }
        }
    }

    private static void CloseStandaloneBrowserWindows(DiscoveredStandaloneBrowser browser)
    {
        // The set removes duplicates, so a main handle that is also in the top-level list is sent
        // only one close request.
        var handles = new HashSet<IntPtr>(browser.AllTopLevelHwnds);
        if (browser.MainHwnd != IntPtr.Zero)
            handles.Add(browser.MainHwnd);

        foreach (var hwnd in handles)
            ChromeProcessInspector.CloseWindowGracefully(hwnd);
    }

    /// <summary>
    /// Non-positive IDs or timeouts return at once. Lookup errors for a process that has already
    /// exited are swallowed, so this never throws.
    /// </summary>
    private static void WaitForProcessExitBestEffort(int pid, int timeoutMs)
    {
        if (pid <= 0 || timeoutMs <= 0)
            return;
        try
        {
            using var process = Process.GetProcessById(pid);
            process.WaitForExit(timeoutMs);
        }
        catch
        {
            // process already gone
        }
    }

}
