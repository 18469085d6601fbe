/*
 * Launches a dedicated Chrome window for one profile slot, or reattaches to one that is already
 * running, and then manages that window until it closes. Each slot gets its own user-data
 * directory under the profiles root. The session learns the browser PID, debug port, window
 * handles and process tree from ChromeProcessInspector scans. It uses them to place the window in
 * grid or preset bounds, to run Screen-Rest (minimize or compact, curtain, throttling, mute) and
 * to close or detach. InitializeWindowAsync must run before the window-driven methods do anything,
 * because until then the main handle is zero. UpdateFromDiscovery refreshes the handles and can
 * end a hide-render rest when the window has been restored.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using IxveRo.Manager.Configuration;
using IxveRo.Manager.Services;
using IxveRo.Manager.Windows;

namespace IxveRo.Manager.Services;

/// <summary>
/// The closed and detached flags are one-way. Once either is set, almost every public method
/// returns early, so a session object is never reused for a second window.
/// </summary>
public sealed class ChromeGameWindowSession : IGameWindowSession, IDetachableGameWindowSession
{
    /// <summary>
    /// Every session stamps this same AppUserModelID on its main window when taskbar grouping is
    /// enabled, so all game windows share one taskbar group.
    /// </summary>
    public const string GameWindowsAppUserModelId = "IxveRo.GameWindows";

    /// <summary>
    /// These flags are appended, space-joined, to the end of every fresh launch command line, so no
    /// entry may contain a space. The cache sizes are in bytes (32 MiB disk, 8 MiB media). The last
    /// three flags keep timers and rendering running while the window is hidden or occluded.
    /// </summary>
    public static readonly string[] GameLowMemoryFlags =
    [
        "--no-first-run",
        "--no-default-browser-check",
        "--disable-session-crashed-bubble",
        "--disable-extensions",
        "--disable-background-networking",
        "--disable-component-update",
        "--disable-sync",
        "--disable-default-apps",
        "--disable-domain-reliability",
        "--disable-breakpad",
        "--no-pings",
        "--disk-cache-size=33554432",
        "--media-cache-size=8388608",
        "--disable-features=SpareRendererForSitePerProcess,BackForwardCache,Translate,OptimizationHints,OptimizationGuideModelDownloading,MediaRouter,DialMediaRouteProvider,AutofillServerCommunication,InterestFeedContentSuggestions,LensOverlay,OmniboxZeroSuggestPrefetching",
        "--disable-background-timer-throttling",
        "--disable-renderer-backgrounding",
        "--disable-backgrounding-occluded-windows"
    ];

    private readonly string _chromeExePath;
    private readonly string _chromeProfilesRoot;
    private readonly string _profileDir;
    private readonly string _url;
    private readonly string _initialPreset;
    /// <summary>
    /// The five report callbacks only receive strings or flags pushed out by the session. Nothing
    /// in this class reads state back through them.
    /// </summary>
    private readonly Action<string> _reportStatus;
    private readonly Action<string> _reportEvent;
    private readonly Action<string> _reportVerifiedProfile;
    private readonly Action<string> _reportRendererStatus;
    private readonly Action<bool, string> _reportRestChanged;

    /// <summary>
    /// Zero means the browser PID is unknown. WaitForBrowserExitAfterCloseAsync skips polling in
    /// that case, and the mute helpers fall back to this PID only when the process tree is empty.
    /// </summary>
    private int _browserPid;
    /// <summary>
    /// Zero means no CDP endpoint is known. The value is set when launching with the HUD monitor
    /// on, or from discovery, but only when the discovered port is positive.
    /// </summary>
    private int _debugPort;
    private IntPtr _mainHwnd;
    /// <summary>
    /// Holds every top-level window from the last discovery. CloseWindow sends a close to each of
    /// them as well as to the main handle.
    /// </summary>
    private IntPtr[] _allHwnds = Array.Empty<IntPtr>();
    /// <summary>
    /// The process tree is the set that rest efficiency, working-set trimming and audio muting act
    /// on. It is replaced wholesale on each discovery.
    /// </summary>
    private TrackedProcessDescriptor[] _processTree = Array.Empty<TrackedProcessDescriptor>();
    private readonly ProcessEfficiencyController _efficiency = new();
    /// <summary>
    /// Physical-pixel bounds from TryGetRect, captured only when rest is entered from an awake,
    /// non-minimized window. ExitScreenRest uses them as-is, while the curtain divides them by the
    /// DPI scale.
    /// </summary>
    private Win32Rect? _savedRectBeforeRest;
    /// <summary>
    /// Exists only during a non-compact rest while ShowCurtainWhenResting is true. Every exit path
    /// clears it through CloseCurtainSilently.
    /// </summary>
    private RestCurtainWindow? _restCurtain;
    private string _displayName;
    /// <summary>
    /// Set only when this session muted the profile. Every wake, close, external-exit and detach
    /// path checks it so audio is unmuted exactly once.
    /// </summary>
    private bool _mutedByRest;
    private bool _isResting;
    private string? _restMode;
    private bool _isClosed;
    private bool _isDetached;
    /// <summary>
    /// Holds the normalized window behavior of the latest rest. ExitScreenRest reads it to decide
    /// whether to wake into the 1600x900 preset.
    /// </summary>
    private string _lastRestWindowBehavior = "keep";
    /// <summary>
    /// Stays at MinValue until EnterScreenRest runs. A session reconnected to a minimized window
    /// therefore counts its 2.5 s grace period as already elapsed.
    /// </summary>
    private DateTime _restEnteredUtc = DateTime.MinValue;

    public string ProfileName { get; }
    public int SlotIndex { get; }

    public bool ShowCurtainWhenResting { get; set; } = true;
    public string RestWindowBehavior { get; set; } = "keep";
    public bool EnableWindowsEcoQos { get; set; } = true;
    public bool EnableHudMonitor { get; set; } = true;
    public bool EnableTaskbarGrouping { get; set; } = true;
    public int RestCpuCapBasisPoints { get; set; }
    public string? LocalProxyServerUrl { get; set; }
    /// <summary>
    /// PlaceInGridSlot and ApplyPreset overwrite this with the normalized count they are given.
    /// </summary>
    public int TotalProfileSlots { get; set; } = 6;

    public bool IsResting => _isResting;
    public string? RestMode => _restMode;
    public int BrowserPid => _browserPid;
    public int DebugPort => _debugPort;
    public IntPtr MainHwnd => _mainHwnd;

    /// <summary>
    /// Set only in the constructor, from a non-null discovered profile. It switches
    /// InitializeWindowAsync onto the reattach path that skips scanning and launching.
    /// </summary>
    private bool _reconnectedOnAttach;
    public bool IsReconnected => _reconnectedOnAttach;

    /// <summary>
    /// Validates <paramref name="localProxyServerUrl"/> before it is embedded in the
    /// Chrome command line. Accepts only credential-free loopback HTTP proxy URLs
    /// (<c>http://127.0.0.1:&lt;port&gt;</c>). Anything else throws <see cref="ArgumentException"/>,
    /// because Chrome's <c>--proxy-server</c> switch is whitespace-delimited and would
    /// otherwise let an attacker-controlled value inject additional command-line switches.
    /// Returned flags include loopback bypass and a WebRTC guard against non-proxied UDP.
    /// </summary>
    public static string[] BuildSafeLocalProxyArgs(string? localProxyServerUrl)
    {
        // A null, empty or blank URL means no proxy. It returns no flags and is not treated as an
        // error.
        if (string.IsNullOrWhiteSpace(localProxyServerUrl))
        {
            return Array.Empty<string>();
        }

        string trimmed = localProxyServerUrl.Trim();
        Uri? uri = null;
        bool unsafeShape = trimmed.Contains('@')
            || !Uri.TryCreate(trimmed, UriKind.Absolute, out uri)
            || !string.Equals(uri.Scheme, "http", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(uri.Host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || uri.Port is < 1 or > 65535;

        if (unsafeShape)
        {
            throw new ArgumentException(
                "Chrome --proxy-server must be a credential-free loopback URL http://127.0.0.1:<port>.");
        }

        // force-webrtc-ip-handling-policy=disable_non_proxied_udp:
        //   prevent direct UDP bypass of the HTTP proxy (STUN/TURN/RTP).
        return new[]
        {
            $"--proxy-server=http://127.0.0.1:{uri!.Port}",
            "--proxy-bypass-list=\"127.0.0.1;localhost;[::1]\"",
            "--force-webrtc-ip-handling-policy=disable_non_proxied_udp"
        };
    }

    public event EventHandler? Closed;

    public ChromeGameWindowSession(
        string chromeExePath,
        string chromeProfilesRoot,
        int slotIndex,
        string profileName,
        string url,
        string initialPreset,
        Action<string> reportStatus,
        Action<string> reportEvent,
        Action<string> reportVerifiedProfile,
        Action<string> reportRendererStatus,
        Action<bool, string> reportRestChanged,
        DiscoveredChromeProfile? existingDiscovered = null)
    {
        _chromeExePath = chromeExePath;
        _chromeProfilesRoot = chromeProfilesRoot;
        SlotIndex = slotIndex;
        ProfileName = profileName;
        _displayName = profileName;
        _profileDir = Path.Combine(chromeProfilesRoot, profileName);
        _url = url;
        _initialPreset = initialPreset;
        _reportStatus = reportStatus;
        _reportEvent = reportEvent;
        _reportVerifiedProfile = reportVerifiedProfile;
        _reportRendererStatus = reportRendererStatus;
        _reportRestChanged = reportRestChanged;

        // A discovered profile means the constructor adopts the running browser's state directly.
        // A minimized window is taken to be in hide-render rest, so the wake-on-restore check in
        // UpdateFromDiscovery applies to it.
        if (existingDiscovered is not null)
        {
            _reconnectedOnAttach = true;
            _browserPid = existingDiscovered.BrowserPid;
            _debugPort = existingDiscovered.DebugPort;
            _mainHwnd = existingDiscovered.MainHwnd;
            _allHwnds = existingDiscovered.AllTopLevelHwnds.ToArray();
            _processTree = existingDiscovered.ProcessTree;
            if (existingDiscovered.IsMinimized)
            {
                _isResting = true;
                _restMode = "hide-render";
            }
        }
    }

    /// <summary>
    /// Attaches to an existing Chrome process or spawns a dedicated, isolated-profile window.
    /// </summary>
    public async Task InitializeWindowAsync(CancellationToken cancellationToken)
    {
        // Cancellation here returns quietly instead of throwing, and so does a session that is
        // already closed or detached.
        if (_isClosed || _isDetached || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // The reattach path never launches Chrome. A new session owns no curtain and no
        // throttling, so for a minimized window it rebuilds both from the current settings.
        if (_reconnectedOnAttach)
        {
            // Reconnected from a prior Manager session.
            if (EnableTaskbarGrouping && _mainHwnd != IntPtr.Zero)
            {
                ChromeProcessInspector.TrySetWindowAppUserModelId(_mainHwnd, GameWindowsAppUserModelId);
            }
            _reportVerifiedProfile($"{ProfileName} (Chrome)");
            _reportRendererStatus("Active (Chrome)");
            if (_isResting)
            {
                // The rest behavior comes from the current setting, because the behavior used
                // before the reattach is not known.
                _lastRestWindowBehavior = AppSettings.NormalizeScreenRestWindowBehavior(RestWindowBehavior);
                if (ShowCurtainWhenResting)
                {
                    ShowOrPositionCurtain(_lastRestWindowBehavior);
                }
                else
                {
                    CloseCurtainSilently();
                }
                _efficiency.ApplyRestEfficiency(_processTree, EnableWindowsEcoQos, RestCpuCapBasisPoints, false);
                _reportStatus("Resting (Chrome Minimized)");
                _reportRestChanged(true, _restMode);
            }
            else
            {
                _reportStatus("Reconnected to running Chrome window");
            }

            _reportEvent($"[{ProfileName}] Reconnected to running Chrome window (PID {_browserPid}).");
            return;
        }

        // Re-discover on a worker so the UI thread is not blocked by the process scan.
        var existing = await Task
            .Run(() => ChromeProcessInspector.ScanManagedChromeProfiles(_chromeProfilesRoot), cancellationToken);

        // A scanned match is adopted only if it has a main window. A match without a window falls
        // through to launching a new Chrome against the same profile directory.
        if (existing.TryGetValue(ProfileName, out DiscoveredChromeProfile? found) && found.MainHwnd != IntPtr.Zero)
        {
            UpdateFromDiscovery(found);
            _reportVerifiedProfile($"{ProfileName} (Chrome)");
            _reportRendererStatus("Active (Chrome)");
            _reportStatus("Reconnected to running Chrome window");
            _reportEvent($"[{ProfileName}] Attached to existing Chrome window (PID {_browserPid}).");
            ActivateWindow();
            return;
        }

        // CreateDirectory does nothing if the directory exists, so an existing profile keeps its
        // data.
        Directory.CreateDirectory(_profileDir);

        (int x, int y, int width, int height) = ComputeInitialPixelRect(SlotIndex, _initialPreset, TotalProfileSlots);

        _reportRendererStatus("Initializing");
        _reportStatus("Starting Chrome...");

        // When the HUD monitor is off, no debug flags are passed and _debugPort keeps its value,
        // which is zero for a fresh session.
        string debugArgs = string.Empty;
        if (EnableHudMonitor)
        {
            // Bind CDP to loopback only and prefer a fixed port per slot.
            int desired = 19221 + Math.Clamp(SlotIndex, 0, 11);
            // Each slot prefers its own port: slot 3 asks for 19224, and any slot above 11 shares
            // 19232. A busy port falls back to one chosen by the OS.
            _debugPort = PickAvailableLoopbackPort(desired);
            debugArgs = $"--remote-debugging-address=127.0.0.1 --remote-debugging-port={_debugPort} ";
        }

        // Optional: route this profile's traffic through a loopback HTTP proxy.
        // Validated by BuildSafeLocalProxyArgs so no extra switches can be injected.
        string[] proxyArgs = BuildSafeLocalProxyArgs(LocalProxyServerUrl);
        // Each optional segment carries its own trailing space, so an empty segment leaves no
        // double space in the command line.
        string proxyArgSegment = proxyArgs.Length > 0
            ? string.Join(' ', proxyArgs) + " "
            : string.Empty;

        // --app for minimal Chrome UI, --new-window for a true OS window, --user-data-dir for isolation.
        string args =
            $"--user-data-dir=\"{_profileDir}\" " +
            debugArgs +
            proxyArgSegment +
            $"--app=\"{_url.Replace("\"", "%22")}\" --new-window " +
            $"--window-position={x},{y} " +
            $"--window-size={width},{height} " +
            string.Join(' ', GameLowMemoryFlags);

        // The profile path and the URL are wrapped in quotes. Quotes inside the URL are replaced
        // with %22 so they cannot end the --app value early.
        var startInfo = new ProcessStartInfo
        {
            FileName = _chromeExePath,
            Arguments = args,
            UseShellExecute = false
        };

        // Process.Start returns null when no new process was started, which becomes an exception
        // here. The handle is disposed at once because the window is found by scanning the
        // profiles root, not through this object.
        Process process = Process.Start(startInfo)
                          ?? throw new InvalidOperationException($"Unable to start Google Chrome from '{_chromeExePath}'.");
        process.Dispose();

        // Poll briefly for the new browser-process window to appear.
        var sw = Stopwatch.StartNew();
        DiscoveredChromeProfile? discovered = null;
        // Scans every 200 ms for up to 10 s. A session that is closed or detached while waiting
        // stops the loop.
        while (sw.Elapsed < TimeSpan.FromSeconds(10) && !cancellationToken.IsCancellationRequested && !_isClosed && !_isDetached)
        {
            var scanned = await Task
                .Run(() => ChromeProcessInspector.ScanManagedChromeProfiles(_chromeProfilesRoot), cancellationToken);

            if (scanned.TryGetValue(ProfileName, out DiscoveredChromeProfile? launched) && launched.MainHwnd != IntPtr.Zero)
            {
                discovered = launched;
                break;
            }

            // Passing the token means a cancellation during this delay ends the method with an
            // OperationCanceledException, not through the quiet return below.
            await Task.Delay(200, cancellationToken);
        }

        // A close, detach or cancel during the wait returns without error, even if the window
        // never appeared.
        if (_isClosed || _isDetached || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Reaching this point uncancelled with no window found means the full 10 s passed.
        if (discovered is null)
        {
            throw new TimeoutException($"Google Chrome window for '{ProfileName}' did not appear within 10 seconds.");
        }

        UpdateFromDiscovery(discovered);

        if (EnableTaskbarGrouping && _mainHwnd != IntPtr.Zero)
        {
            ChromeProcessInspector.TrySetWindowAppUserModelId(_mainHwnd, GameWindowsAppUserModelId);
        }
        // Passing no character name gives a title of the form "ProfileName · DisplayName".
        SyncWindowTitle(null);

        _reportVerifiedProfile($"{ProfileName} (Chrome)");
        _reportRendererStatus("Active (Chrome)");
        _reportStatus("Chrome window ready");
        _reportEvent($"[{ProfileName}] Launched Chrome window (PID {_browserPid}, isolated profile '{ProfileName}').");

        // The initial preset is applied again after discovery, with focus. This re-places the
        // window even if Chrome ignored the position and size flags.
        ApplyPreset(_initialPreset, activate: true, totalProfiles: TotalProfileSlots);
    }

    public void UpdateDisplayName(string displayName)
    {
        // A blank display name falls back to ProfileName, so labels and titles are never empty.
        _displayName = string.IsNullOrWhiteSpace(displayName) ? ProfileName : displayName;
        _restCurtain?.UpdateProfileLabel(ProfileName, _displayName);
    }

    public void SyncWindowTitle(string? characterName)
    {
        if (_isClosed || _isDetached || _mainHwnd == IntPtr.Zero)
        {
            return;
        }

        // For example, profile P1 with display name Main and character Hero gives the title "P1 ·
        // Main · Hero".
        string title = string.IsNullOrWhiteSpace(characterName)
            ? $"{ProfileName} · {_displayName}"
            : $"{ProfileName} · {_displayName} · {characterName}";
        ChromeProcessInspector.TrySyncWindowTitle(_mainHwnd, title);
    }

    public void EnsureTaskbarGrouped(bool enabled)
    {
        // The setting is stored even when there is no window yet, so a later launch applies it.
        // Passing false only stops future stamping and does not remove an ID already set.
        EnableTaskbarGrouping = enabled;
        if (enabled && !_isClosed && !_isDetached && _mainHwnd != IntPtr.Zero)
        {
            ChromeProcessInspector.TrySetWindowAppUserModelId(_mainHwnd, GameWindowsAppUserModelId);
        }
    }

    /// <summary>
    /// Periodic working-set trim for rested profiles.
    /// </summary>
    public void TriggerPeriodicWorkingSetTrim()
    {
        // Only resting sessions are trimmed, so an awake game window keeps its working set.
        if (_isResting && !_isClosed && !_isDetached)
        {
            _efficiency.TrimWorkingSetNow(_processTree);
        }
    }

    public void UpdateCurtainMetrics(string ramLabel, string cpuLabel, GameHudSnapshot? hud = null)
    {
        // Does nothing when no curtain is shown, for example in compact-visible rest or while
        // awake.
        _restCurtain?.UpdateLiveMetrics(
            ramLabel,
            cpuLabel,
            _mutedByRest,
            _efficiency.ActiveCpuRateBasisPoints,
            hud);
    }

    /// <summary>
    /// When the resting-CPU settings change, re-apply rest efficiency to the profile's
    /// process tree so the change is immediate rather than waiting for the next rest transition.
    /// </summary>
    public void UpdateRestEfficiencyLive(bool enableEcoQos, int cpuCapBasisPoints)
    {
        // New values are always stored. They take effect now only while resting, otherwise at the
        // next EnterScreenRest.
        EnableWindowsEcoQos = enableEcoQos;
        RestCpuCapBasisPoints = cpuCapBasisPoints;
        if (_isResting && !_isClosed && !_isDetached)
        {
            _efficiency.ApplyRestEfficiency(_processTree, EnableWindowsEcoQos, RestCpuCapBasisPoints, false);
        }
    }

    /// <summary>
    /// Live window-behavior switch while this profile is already resting
    /// so changing the dropdown mid-siesta doesn’t need a manual wake.
    /// </summary>
    public void UpdateRestCurtainLive(bool showCurtain, string windowBehavior)
    {
        ShowCurtainWhenResting = showCurtain;
        RestWindowBehavior = AppSettings.NormalizeScreenRestWindowBehavior(windowBehavior);
        // Compact-visible rest never shows a curtain, so behavior changes there are stored but
        // applied only at the next rest.
        if (_isResting && !_isClosed && !_isDetached && _restMode != "compact-visible")
        {
            _lastRestWindowBehavior = RestWindowBehavior;
            if (ShowCurtainWhenResting)
            {
                ShowOrPositionCurtain(_lastRestWindowBehavior);
            }
            else
            {
                CloseCurtainSilently();
            }
        }
    }

    /// <summary>
    /// The PID and process tree are always overwritten. The port and main handle change only when
    /// the scan found them, so a partial scan keeps the last known values.
    /// </summary>
    public void UpdateFromDiscovery(DiscoveredChromeProfile discovered)
    {
        if (_isClosed || _isDetached)
        {
            return;
        }

        _browserPid = discovered.BrowserPid;
        if (discovered.DebugPort > 0)
        {
            _debugPort = discovered.DebugPort;
        }
        if (discovered.MainHwnd != IntPtr.Zero)
        {
            _mainHwnd = discovered.MainHwnd;
        }
        _allHwnds = discovered.AllTopLevelHwnds.ToArray();
        _processTree = discovered.ProcessTree;

        // A hide-render window that is no longer minimized (restored from the taskbar)
        // ends Screen-Rest. The 2.5 s grace period after entering rest keeps our own
        // minimize from being mistaken for a restore.
        if (_isResting && _restMode == "hide-render"
            && _mainHwnd != IntPtr.Zero
            && DateTime.UtcNow - _restEnteredUtc >= TimeSpan.FromSeconds(2.5)
            && !ChromeProcessInspector.IsWindowMinimized(_mainHwnd))
        {
            // This wake mirrors ExitScreenRest but does not move or focus the window, because the
            // user already restored it. The saved rect is dropped so a later rest captures fresh
            // bounds.
            _isResting = false;
            _restMode = null;
            _savedRectBeforeRest = null;
            _efficiency.RestoreNormal();
            CloseCurtainSilently();

            if (_mutedByRest)
            {
                _mutedByRest = false;
                UnmuteProfileAudioAsync();
            }

            _reportRestChanged(false, null);
            _reportEvent($"[{ProfileName}] Woke from Screen-Rest (Chrome restored from taskbar).");
            return;
        }

        // Pick up newly spawned subprocesses (network service, etc.) so their mode flips too.
        if (_isResting)
        {
            // Newly spawned subprocesses join the tree, so they also receive the resting
            // efficiency mode.
            _efficiency.RefreshSubprocesses(_processTree);
        }
    }

    /// <summary>
    /// Handles a browser that went away on its own. It cleans up local state and raises Closed, but
    /// sends nothing to Chrome.
    /// </summary>
    public void NotifyExternalExit()
    {
        if (_isClosed || _isDetached)
        {
            return;
        }

        // Marking the session closed first makes any later calls, including a repeat of this one,
        // return at the guard.
        _isClosed = true;
        _isResting = false;
        _restMode = null;
        _efficiency.Dispose();
        CloseCurtainSilently();

        if (_mutedByRest)
        {
            _mutedByRest = false;
            UnmuteProfileAudioAsync();
        }

        _reportEvent($"[{ProfileName}] Chrome window was closed externally.");
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Leaves Chrome running and raises no Closed event. The session simply stops managing the
    /// window.
    /// </summary>
    public void DetachWithoutClosing()
    {
        if (_isDetached)
        {
            return;
        }

        _isDetached = true;
        _efficiency.Dispose();
        CloseCurtainSilently();

        if (_mutedByRest)
        {
            _mutedByRest = false;
            // The synchronous unmute finishes before this method returns, unlike the pool-thread
            // unmute used on the other paths.
            UnmuteProfileAudioSync();
        }
    }

    public void ActivateWindow()
    {
        if (_isClosed || _isDetached)
        {
            return;
        }

        if (_mainHwnd != IntPtr.Zero)
        {
            ChromeProcessInspector.FocusWindow(_mainHwnd);
        }
    }

    /// <summary>
    /// Grid slots are in logical units and are scaled by the primary monitor's DPI. For example, a
    /// 640x360 slot at 1.5 scale becomes 960x540 pixels.
    /// </summary>
    public GridLayoutResult PlaceInGridSlot(int totalProfiles = 6, bool activate = true)
    {
        TotalProfileSlots = AppSettings.NormalizeProfileCount(totalProfiles);
        GridLayoutResult layout = WindowLayoutService.CalculatePrimaryGrid(TotalProfileSlots);
        // If the slot index is outside the grid or there is no window, nothing moves, but the
        // count is still stored and the layout returned.
        if (SlotIndex >= 0 && SlotIndex < layout.Slots.Count && _mainHwnd != IntPtr.Zero)
        {
            LayoutRect rect = layout.Slots[SlotIndex];
            double scale = ChromeProcessInspector.GetPrimaryDpiScale();
            int left = (int)Math.Round(rect.Left * scale);
            int top = (int)Math.Round(rect.Top * scale);
            int width = (int)Math.Round(rect.Width * scale);
            int height = (int)Math.Round(rect.Height * scale);
            ChromeProcessInspector.MoveAndResizeWindow(_mainHwnd, left, top, width, height, activate);
        }

        return layout;
    }

    /// <summary>
    /// The computed grid layout is returned whatever the preset is. Only the window's bounds depend
    /// on the preset.
    /// </summary>
    public GridLayoutResult ApplyPreset(string preset, bool activate = true, int totalProfiles = 6)
    {
        TotalProfileSlots = AppSettings.NormalizeProfileCount(totalProfiles);
        GridLayoutResult layout = WindowLayoutService.CalculatePrimaryGrid(TotalProfileSlots);
        string normalized = AppSettings.NormalizeWindowSizePreset(preset);

        // With "keep" or no window, the bounds are left alone. At most the window is focused.
        if (normalized == "keep" || _mainHwnd == IntPtr.Zero)
        {
            if (activate && _mainHwnd != IntPtr.Zero)
            {
                ChromeProcessInspector.FocusWindow(_mainHwnd);
            }

            return layout;
        }

        if (normalized == "tile-3x2")
        {
            return PlaceInGridSlot(TotalProfileSlots, activate);
        }

        (int x, int y, int width, int height) = ComputeInitialPixelRect(SlotIndex, normalized, TotalProfileSlots);
        // Fixed-size presets are cascaded by slot through ComputeInitialPixelRect, not placed in
        // grid cells.
        ChromeProcessInspector.MoveAndResizeWindow(_mainHwnd, x, y, width, height, activate);
        return layout;
    }

    /// <summary>
    /// Calling this again while resting switches the mode and behavior. The pre-rest bounds are not
    /// recaptured, so wake still returns to the original placement.
    /// </summary>
    public void EnterScreenRest(string mode, string windowBehavior, bool muteAudio, bool lowMemoryHint)
    {
        if (_isClosed || _isDetached || _mainHwnd == IntPtr.Zero)
        {
            return;
        }

        string normalizedMode = AppSettings.NormalizeScreenRestMode(mode);
        string normalizedBehavior = AppSettings.NormalizeScreenRestWindowBehavior(windowBehavior);
        _lastRestWindowBehavior = normalizedBehavior;

        // Only an awake, visible window is measured. A minimized window's rect would not be a
        // useful place to restore to.
        if (!_isResting && !ChromeProcessInspector.IsWindowMinimized(_mainHwnd))
        {
            if (ChromeProcessInspector.TryGetRect(_mainHwnd, out Win32Rect rect))
            {
                _savedRectBeforeRest = rect;
            }
        }

        // The timestamp starts the 2.5 s grace period, so UpdateFromDiscovery does not read this
        // session's own minimize as a user restore.
        _isResting = true;
        _restEnteredUtc = DateTime.UtcNow;
        _restMode = normalizedMode;

        // A later call with muteAudio false does not clear an earlier mute. _mutedByRest stays set
        // until a wake or close.
        if (muteAudio)
        {
            _mutedByRest = true;
            MuteProfileAudioAsync();
        }

        if (normalizedMode == "compact-visible")
        {
            CloseCurtainSilently();
            // Eco and compact behaviors map to a 960x540 compact window, and every other behavior
            // maps to 480x270.
            string compactBehavior = normalizedBehavior == "eco-960-1600" || normalizedBehavior == "compact-960x540"
                ? "compact-960x540"
                : "mini-480x270";
            ApplyRestCompactPixelBounds(compactBehavior);
        }
        else
        {
            // Minimize happens before the curtain is shown, so the curtain takes the window's
            // place on screen.
            ChromeProcessInspector.MinimizeWindow(_mainHwnd);
            if (ShowCurtainWhenResting)
            {
                ShowOrPositionCurtain(normalizedBehavior);
            }
            else
            {
                CloseCurtainSilently();
            }
        }

        // Throttling is applied last, after the window state changes, and then the rest is
        // reported.
        _efficiency.ApplyRestEfficiency(_processTree, EnableWindowsEcoQos, RestCpuCapBasisPoints, true);
        _reportRestChanged(true, normalizedMode);
    }

    public void ExitScreenRest(bool activateWindow = true)
    {
        if (_isClosed || _isDetached)
        {
            return;
        }

        // Wake runs even for a session that is not resting, so this can act as a plain focus. The
        // rest-change report at the end only fires for a real wake.
        bool wasResting = _isResting;
        _isResting = false;
        _restMode = null;
        _efficiency.RestoreNormal();
        CloseCurtainSilently();

        if (_mutedByRest)
        {
            _mutedByRest = false;
            UnmuteProfileAudioAsync();
        }

        if (_mainHwnd != IntPtr.Zero)
        {
            // Eco rest always wakes to the 1600x900 preset for this slot, even when a placement
            // was saved before rest, and the saved rect is dropped. An awake window stays put.
            if (wasResting && _lastRestWindowBehavior == "eco-960-1600")
            {
                // Eco wake always uses the 1600x900 preset for this slot, so the saved rect is
                // discarded, not left for a later wake.
                _savedRectBeforeRest = null;
                (int ex, int ey, int ew, int eh) = ComputeInitialPixelRect(
                    SlotIndex,
                    "1600x900",
                    TotalProfileSlots);
                ChromeProcessInspector.MoveAndResizeWindow(_mainHwnd, ex, ey, ew, eh, activateWindow);
            }
            else if (_savedRectBeforeRest.HasValue
                     && _savedRectBeforeRest.Value.Width >= 200
                     && _savedRectBeforeRest.Value.Height >= 150)
            {
                // Restores the exact physical-pixel bounds captured before rest, but only if they
                // are at least 200x150. Smaller rects fall through to a plain focus.
                Win32Rect prior = _savedRectBeforeRest.Value;
                _savedRectBeforeRest = null;
                ChromeProcessInspector.MoveAndResizeWindow(
                    _mainHwnd,
                    prior.Left,
                    prior.Top,
                    prior.Width,
                    prior.Height,
                    activateWindow);
            }
            else if (activateWindow)
            {
                ChromeProcessInspector.FocusWindow(_mainHwnd);
            }
        }

        if (wasResting)
        {
            _reportRestChanged(false, null);
        }
    }

    /// <summary>
    /// The order is: local state first, then a CDP close, then a close message to every known
    /// window. Later calls and discovery updates are no-ops as soon as the flag is set.
    /// </summary>
    public void CloseWindow()
    {
        if (_isClosed || _isDetached)
        {
            return;
        }

        _isClosed = true;
        _isResting = false;
        _restMode = null;
        _efficiency.Dispose();
        CloseCurtainSilently();

        if (_mutedByRest)
        {
            _mutedByRest = false;
            UnmuteProfileAudioAsync();
        }

        // Graceful browser.close via CDP first — gives Chrome a chance to flush history
        // and tear down its child processes cleanly.
        if (_debugPort > 0)
        {
            // Fire-and-forget, so this method does not wait for the browser. Callers that need it
            // gone can await WaitForBrowserExitAfterCloseAsync.
            _ = ChromeCdpHudClient.TryCloseBrowserGracefullyAsync(_debugPort);
        }

        // Top-level WM_CLOSE for any Chrome AppWindow HWNDs we still know about. This is a
        // belt-and-braces fallback when CDP is unavailable or unresponsive.
        var seen = new HashSet<IntPtr>(_allHwnds);
        // Adding the main handle to the set covers the case where it is missing from the last
        // scan, while the set keeps it from being closed twice.
        if (_mainHwnd != IntPtr.Zero)
        {
            seen.Add(_mainHwnd);
        }
        foreach (IntPtr hwnd in seen)
        {
            ChromeProcessInspector.CloseWindowGracefully(hwnd);
        }

        // Closed is raised right away, before the Chrome process has necessarily exited.
        Closed?.Invoke(this, EventArgs.Empty);
    }

    public async Task WaitForBrowserExitAfterCloseAsync(int timeoutMs = 4000, CancellationToken cancellationToken = default)
    {
        // The PID and port are copied up front, so the wait is unaffected if discovery changes the
        // fields meanwhile.
        int pid = _browserPid;
        int debugPort = _debugPort;
        // Sends the CDP close again, this time awaited. Any failure is ignored because the browser
        // may already be shutting down.
        if (debugPort > 0)
        {
            try
            {
                await ChromeCdpHudClient.TryCloseBrowserGracefullyAsync(debugPort, cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Browser may already be closing.
            }
        }

        // With no known PID there is nothing to poll, so only the CDP attempt above happens.
        if (pid <= 0)
        {
            return;
        }

        // Polls every 120 ms until the process is gone or the timeout runs out. Running out of
        // time returns normally, without an error.
        await Task.Run(async () =>
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs && !cancellationToken.IsCancellationRequested)
            {
                bool alive = false;
                try
                {
                    using Process process = Process.GetProcessById(pid);
                    alive = !process.HasExited;
                }
                catch
                {
                    // GetProcessById throws when no process has that ID, so an exception counts as
                    // exited.
                    alive = false;
                }

                if (!alive)
                {
                    return;
                }

                await Task.Delay(120, cancellationToken).ConfigureAwait(false);
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Curtain bounds are WPF device-independent units, matching SystemParameters.WorkArea. The one
    /// exception is the saved-rect branch, which converts back from physical pixels. Any failure
    /// here is swallowed.
    /// </summary>
    private void ShowOrPositionCurtain(string behavior)
    {
        try
        {
            if (_restCurtain is null)
            {
                // The curtain is created once per rest. Its wake callback runs the full
                // ExitScreenRest with focus and then logs how the wake happened.
                _restCurtain = new RestCurtainWindow(ProfileName, _displayName, () =>
                {
                    ExitScreenRest(activateWindow: true);
                    _reportEvent($"[{ProfileName}] Woke from Screen-Rest via curtain window.");
                });
            }
            else
            {
                _restCurtain.UpdateProfileLabel(ProfileName, _displayName);
            }

            double dpiScale = ChromeProcessInspector.GetPrimaryDpiScale();
            Rect work = SystemParameters.WorkArea;

            bool isEcoOrCompact = behavior == "eco-960-1600" || behavior == "compact-960x540";
            if (isEcoOrCompact)
            {
                // Eco and compact curtains cascade by 32 units per slot, capped at slot 11. For
                // example, slot 2 sits at an offset of 64 from the work-area corner and is kept
                // inside the work area.
                double width = Math.Min(960d, work.Width);
                double height = Math.Min(540d, work.Height);
                double offset = Math.Clamp(SlotIndex, 0, 11) * 32d;
                double left = Math.Min(work.Left + offset, Math.Max(work.Left, work.Right - width));
                double top = Math.Min(work.Top + offset, Math.Max(work.Top, work.Bottom - height));
                _restCurtain.Left = left;
                _restCurtain.Top = top;
                _restCurtain.Width = Math.Max(320d, width);
                _restCurtain.Height = Math.Max(220d, height);
            }
            else if (behavior == "mini-480x270")
            {
                double width = Math.Min(480d, work.Width);
                double height = Math.Min(270d, work.Height);
                (int cols, _) = WindowLayoutService.GetGridDimensionsForCount(TotalProfileSlots);
                // Mini curtains tile by grid column and row. For example, with 3 columns, slot 4
                // is column 1, row 1, so left is work.Left + 480 + gap.
                int col = SlotIndex % cols;
                int row = SlotIndex / cols;
                double gap = WindowLayoutService.DefaultGap;
                double left = Math.Min(work.Left + (width + gap) * col, Math.Max(work.Left, work.Right - width));
                double top = Math.Min(work.Top + (height + gap) * row, Math.Max(work.Top, work.Bottom - height));
                _restCurtain.Left = left;
                _restCurtain.Top = top;
                _restCurtain.Width = Math.Max(320d, width);
                _restCurtain.Height = Math.Max(220d, height);
            }
            else if (_savedRectBeforeRest.HasValue && _savedRectBeforeRest.Value.Width >= 250 && _savedRectBeforeRest.Value.Height >= 180)
            {
                // The saved rect is in physical pixels, so it is divided by the DPI scale here.
                // This branch needs at least 250x180, a stricter threshold than the 200x150
                // ExitScreenRest uses.
                Win32Rect prior = _savedRectBeforeRest.Value;
                double left = prior.Left / dpiScale;
                double top = prior.Top / dpiScale;
                double width = Math.Min(prior.Width / dpiScale, work.Width);
                double height = Math.Min(prior.Height / dpiScale, work.Height);
                _restCurtain.Left = left;
                _restCurtain.Top = top;
                _restCurtain.Width = Math.Max(320d, width);
                _restCurtain.Height = Math.Max(220d, height);
            }
            else
            {
                // Fallback: last known grid slot.
                GridLayoutResult grid = WindowLayoutService.CalculatePrimaryGrid(TotalProfileSlots);
                // The clamp keeps an out-of-range slot on the last grid cell rather than indexing
                // past the list.
                LayoutRect fallback = grid.Slots[Math.Clamp(SlotIndex, 0, Math.Max(0, grid.Slots.Count - 1))];
                _restCurtain.Left = fallback.Left;
                _restCurtain.Top = fallback.Top;
                _restCurtain.Width = Math.Max(320d, fallback.Width);
                _restCurtain.Height = Math.Max(220d, fallback.Height);
            }

            // Show is called only when the curtain is not yet visible. A curtain that is already
            // shown just gets its new bounds.
            if (!_restCurtain.IsVisible)
            {
                _restCurtain.Show();
            }
        }
        catch
        {
            // Curtain presence is non-essential; the Chrome window itself still minimizes.
        }
    }

    /// <summary>
    /// The field is cleared before CloseSilently runs, so any re-entrant call during the close sees
    /// no curtain.
    /// </summary>
    private void CloseCurtainSilently()
    {
        if (_restCurtain is null)
        {
            return;
        }

        RestCurtainWindow curtain = _restCurtain;
        _restCurtain = null;
        curtain.CloseSilently();
    }

    /// <summary>
    /// Places the live window, not a curtain, in a compact grid tile, using the same column and row
    /// math as the mini curtain. The size is floored at the minimum playable size, and the result
    /// is converted to pixels without focusing the window.
    /// </summary>
    private void ApplyRestCompactPixelBounds(string behavior)
    {
        double dpiScale = ChromeProcessInspector.GetPrimaryDpiScale();
        Rect work = SystemParameters.WorkArea;
        double logicalWidth = behavior == "compact-960x540" ? 960d : 480d;
        double logicalHeight = behavior == "compact-960x540" ? 540d : 270d;
        double width = Math.Max(WindowLayoutService.MinPlayableWidth, Math.Min(logicalWidth, work.Width));
        double height = Math.Max(WindowLayoutService.MinPlayableHeight, Math.Min(logicalHeight, work.Height));
        (int cols, _) = WindowLayoutService.GetGridDimensionsForCount(TotalProfileSlots);
        int col = SlotIndex % cols;
        int row = SlotIndex / cols;
        double gap = WindowLayoutService.DefaultGap;
        double left = Math.Min(work.Left + (width + gap) * col, Math.Max(work.Left, work.Right - width));
        double top = Math.Min(work.Top + (height + gap) * row, Math.Max(work.Top, work.Bottom - height));

        ChromeProcessInspector.MoveAndResizeWindow(
            _mainHwnd,
            (int)Math.Round(left * dpiScale),
            (int)Math.Round(top * dpiScale),
            (int)Math.Round(width * dpiScale),
            (int)Math.Round(height * dpiScale),
            activate: false);
    }

    /// <summary>
    /// Returns physical pixels. "keep" is treated like "tile-3x2" so a fresh launch always gets a
    /// grid cell. Unrecognized presets fall back to 1280x720.
    /// </summary>
    private static (int x, int y, int width, int height) ComputeInitialPixelRect(
        int slotIndex,
        string preset,
        int totalProfiles = 6)
    {
        double dpiScale = ChromeProcessInspector.GetPrimaryDpiScale();
        string normalized = AppSettings.NormalizeWindowSizePreset(preset);
        GridLayoutResult grid = WindowLayoutService.CalculatePrimaryGrid(totalProfiles);

        if (normalized == "tile-3x2" || normalized == "keep")
        {
            // The clamp keeps slot indices outside the grid on a valid cell.
            int safeIndex = Math.Clamp(slotIndex, 0, Math.Max(0, grid.Slots.Count - 1));
            LayoutRect rect = grid.Slots[safeIndex];
            return (
                (int)Math.Round(rect.Left * dpiScale),
                (int)Math.Round(rect.Top * dpiScale),
                (int)Math.Round(rect.Width * dpiScale),
                (int)Math.Round(rect.Height * dpiScale));
        }

        (double width, double height) = normalized switch
        {
            "960x540" => (960d, 540d),
            "1280x720" => (1280d, 720d),
            "1600x900" => (1600d, 900d),
            _ => (1280d, 720d)
        };

        Rect work = SystemParameters.WorkArea;
        double clampedWidth = Math.Min(width, work.Width);
        double clampedHeight = Math.Min(height, work.Height);
        // Fixed presets cascade by 28 units per slot, capped at slot 11. For example, slot 2 with
        // 1600x900 in a 1920x1040 work area at scale 1.0 gives (56, 56, 1600, 900), or (84, 84,
        // 2400, 1350) at scale 1.5.
        double offset = Math.Clamp(slotIndex, 0, 11) * 28d;
        double left = Math.Min(work.Left + offset, Math.Max(work.Left, work.Right - clampedWidth));
        double top = Math.Min(work.Top + offset, Math.Max(work.Top, work.Bottom - clampedHeight));

        return (
            (int)Math.Round(left * dpiScale),
            (int)Math.Round(top * dpiScale),
            (int)Math.Round(clampedWidth * dpiScale),
            (int)Math.Round(clampedHeight * dpiScale));
    }

    /// <summary>
    /// Pick a free loopback port for Chrome's CDP endpoint starting at <paramref name="preferredPort"/>.
    /// If the preferred port is taken, let the OS pick a free port.
    /// </summary>
    private static int PickAvailableLoopbackPort(int preferredPort)
    {
        try
        {
            // Binding and releasing a listener checks whether the preferred port is free. The port
            // is then handed to Chrome unbound.
            using var probe = new TcpListener(System.Net.IPAddress.Loopback, preferredPort);
            probe.Start();
            probe.Stop();
            return preferredPort;
        }
        catch
        {
            // Preferred port busy; let the OS allocate any free port.
            using var probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
            // Binding to port 0 makes the OS assign a free ephemeral port, which is read back from
            // the local endpoint.
            probe.Start();
            int chosen = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return chosen;
        }
    }

    /// <summary>
    /// The PID list is captured when this is called. When the process tree is empty, only the
    /// browser PID is used, and with no PID at all an empty list is sent.
    /// </summary>
    private void MuteProfileAudioAsync()
    {
        int[] pids = _processTree.Select(p => p.ProcessId).ToArray();
        if (pids.Length == 0 && _browserPid > 0)
        {
            pids = new[] { _browserPid };
        }

        // The mute runs on a pool thread and is not awaited, so callers do not block on the audio
        // session work.
        _ = Task.Run(() => ProcessAudioMuter.SetProcessesMuted(pids, true));
    }

    private void UnmuteProfileAudioAsync()
    {
        int[] pids = _processTree.Select(p => p.ProcessId).ToArray();
        if (pids.Length == 0 && _browserPid > 0)
        {
            pids = new[] { _browserPid };
        }

        _ = Task.Run(() => ProcessAudioMuter.SetProcessesMuted(pids, false));
    }

    /// <summary>
    /// Uses the same PID selection as the helpers above, but runs inline so it finishes before a
    /// detach returns.
    /// </summary>
    private void UnmuteProfileAudioSync()
    {
        int[] pids = _processTree.Select(p => p.ProcessId).ToArray();
        if (pids.Length == 0 && _browserPid > 0)
        {
            pids = new[] { _browserPid };
        }

        // Any error from the audio call is ignored, so a failed unmute cannot stop the detach.
        try
        {
            ProcessAudioMuter.SetProcessesMuted(pids, false);
        }
        catch
        {
        }
    }
}
