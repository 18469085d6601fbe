using System.Runtime.InteropServices;

namespace IxveRo.Manager.Services;

/// <summary>
/// One running managed Chrome profile as a scan found it. A new instance, with new arrays, is made
/// by every scan. DebugPort is 0 when the switch is absent; MainHwnd is zero while the window is not
/// there yet. ProcessTree starts with the browser process, followed by its descendants.
/// </summary>
public sealed record DiscoveredChromeProfile(
    string ProfileId,
    int BrowserPid,
    int DebugPort,
    string? ProxyServerArg,
    IntPtr MainHwnd,
    IReadOnlyList<IntPtr> AllTopLevelHwnds,
    bool IsMinimized,
    TrackedProcessDescriptor[] ProcessTree);

/// <summary>
/// A browser process (no --type=) found by its --user-data-dir, such as the dashboard app window.
/// </summary>
public sealed record DiscoveredStandaloneBrowser(
    int BrowserPid,
    string CommandLine,
    IntPtr MainHwnd,
    IReadOnlyList<IntPtr> AllTopLevelHwnds);

/// <summary>
/// A window rectangle in physical pixels, laid out as the Win32 RECT.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct Win32Rect
{
    public int Left;
    public int Top;
    public int Right;
    public int Bottom;

    public readonly int Width => Right - Left;
    public readonly int Height => Bottom - Top;
}
