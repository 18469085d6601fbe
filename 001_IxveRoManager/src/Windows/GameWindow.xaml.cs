using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using IxveRo.Manager.Configuration;
using IxveRo.Manager.Services;
using Microsoft.Web.WebView2.Core;

namespace IxveRo.Manager.Windows;

/// <summary>
/// The WebView2 engine's game window. All windows share one CoreWebView2Environment, and each
/// profile runs in its own WebView2 profile named after the profile id. The caller shows the
/// window first, because the WebView2 control needs an HWND, then calls InitializeWindowAsync.
/// </summary>
public partial class GameWindow : Window, IGameWindowSession
{
    private readonly CoreWebView2Environment _environment;
    private readonly string _url;
    private readonly Action<string> _reportStatus;
    private readonly Action<string> _reportEvent;
    private readonly Action<string> _reportVerifiedProfile;
    private readonly Action<string> _reportRendererStatus;
    private readonly Action<bool, string?>? _reportRestChanged;

    private CoreWebView2? _core;
    private nint _hwnd;
    private string _displayName;
    private bool _isClosed;
    private bool _isResting;
    private string? _restMode;
    private string _lastRestWindowBehavior = "keep";
    private Rect? _boundsBeforeRest;
    private WindowState _stateBeforeRest = WindowState.Normal;
    private bool _mutedByRest;
    private bool _lowMemoryByRest;

    public string ProfileName { get; }
    public int SlotIndex { get; }
    public int TotalProfileSlots { get; set; } = 6;

    public bool IsResting => _isResting;
    /// <summary>Empty while awake.</summary>
    public string RestMode => _restMode ?? string.Empty;

    /// <summary>The HWND is cached when the window is created, so it can be read from any thread; 0 until shown and after close.</summary>
    public nint WindowHandle => _hwnd;

    public GameWindow(
        CoreWebView2Environment environment,
        int slotIndex,
        string profileName,
        string url,
        Action<string> reportStatus,
        Action<string> reportEvent,
        Action<string> reportVerifiedProfile,
        Action<string> reportRendererStatus,
        Action<bool, string?>? reportRestChanged = null)
    {
        InitializeComponent();
        _environment = environment;
        SlotIndex = slotIndex;
        ProfileName = profileName;
        _displayName = profileName;
        _url = url;
        _reportStatus = reportStatus;
        _reportEvent = reportEvent;
        _reportVerifiedProfile = reportVerifiedProfile;
        _reportRendererStatus = reportRendererStatus;
        _reportRestChanged = reportRestChanged;
        Title = $"{ProfileName} · {_displayName}";
    }

    /// <summary>
    /// Creates the WebView2 in this profile's own WebView2 profile and navigates to the game URL.
    /// Failures throw to the caller; a window closed meanwhile returns quietly.
    /// </summary>
    public async Task InitializeWindowAsync(CancellationToken cancellationToken)
    {
        if (_isClosed || cancellationToken.IsCancellationRequested)
        {
            return;
        }

        _reportStatus("Preparing WebView2 profile...");
        CoreWebView2ControllerOptions options = _environment.CreateCoreWebView2ControllerOptions();
        options.ProfileName = ProfileName;
        try
        {
            await GameView.EnsureCoreWebView2Async(_environment, options).WaitAsync(cancellationToken);
        }
        catch (Exception) when (_isClosed)
        {
            return;
        }

        if (_isClosed)
        {
            return;
        }

        CoreWebView2 core = GameView.CoreWebView2;
        // Profile names are ASCII case-insensitive in WebView2. A different profile would share
        // another slot's cookies, so the window refuses to load the game.
        string actualProfile = core.Profile.ProfileName;
        if (!string.Equals(actualProfile, ProfileName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"WebView2 opened profile '{actualProfile}' instead of '{ProfileName}'.");
        }

        _core = core;
        core.NavigationStarting += (_, _) => _reportStatus("Navigating...");
        core.ContentLoading += (_, _) => _reportStatus("Loading...");
        core.NavigationCompleted += Core_NavigationCompleted;
        core.ProcessFailed += Core_ProcessFailed;

        _reportVerifiedProfile($"{ProfileName} (WebView2)");
        _reportEvent($"[{ProfileName}] WebView2 ready in isolated profile '{actualProfile}'.");
        core.Navigate(_url);
    }

    public void UpdateDisplayName(string displayName)
    {
        // A blank display name falls back to the profile name.
        _displayName = string.IsNullOrWhiteSpace(displayName) ? ProfileName : displayName;
        Title = $"{ProfileName} · {_displayName}";
    }

    /// <summary>False when the WebView2 is not ready yet, its browser process has exited, or the window is closed.</summary>
    public bool ReloadPage()
    {
        if (_isClosed || _core is null)
        {
            return false;
        }

        _core.Reload();
        return true;
    }

    public void ActivateWindow()
    {
        if (_isClosed)
        {
            return;
        }

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        GameView.Focus();
    }

    public void CloseWindow()
    {
        if (_isClosed)
        {
            return;
        }

        Close();
    }

    /// <summary>
    /// hide-render minimizes the window and hides the WebView2, so the page is truly not rendered
    /// (no suspend, no visibility spoofing). compact-visible keeps the page rendering in a small
    /// window at this slot's cell: 960x540 for the two 960-wide behaviors, else 480x270.
    /// </summary>
    public void EnterScreenRest(string mode, string windowBehavior, bool muteAudio, bool lowMemoryHint)
    {
        if (_isClosed || _hwnd == 0)
        {
            return;
        }

        string normalizedMode = AppSettings.NormalizeScreenRestMode(mode);
        string normalizedBehavior = AppSettings.NormalizeScreenRestWindowBehavior(windowBehavior);
        _lastRestWindowBehavior = normalizedBehavior;

        // Only the first entry saves the placement, so a second entry keeps the bounds from
        // before rest instead of the compact or minimized ones.
        if (!_isResting)
        {
            _stateBeforeRest = WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
            _boundsBeforeRest = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        }

        // Set before the window state changes, so OnStateChanged does not read our own restore
        // or minimize as a wake.
        _isResting = true;
        _restMode = normalizedMode;

        if (muteAudio && _core is not null)
        {
            _core.IsMuted = true;
            _mutedByRest = true;
        }

        if (lowMemoryHint && _core is not null)
        {
            _core.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Low;
            _lowMemoryByRest = true;
        }

        if (normalizedMode == "compact-visible")
        {
            GameView.Visibility = Visibility.Visible;
            bool wide = normalizedBehavior == "eco-960-1600" || normalizedBehavior == "compact-960x540";
            PlaceCompact(wide ? 960d : 480d, wide ? 540d : 270d);
        }
        else
        {
            GameView.Visibility = Visibility.Hidden;
            WindowState = WindowState.Minimized;
        }

        _reportRestChanged?.Invoke(true, normalizedMode);
    }

    public void ExitScreenRest(bool activateWindow = true)
    {
        if (_isClosed)
        {
            return;
        }

        bool wasResting = EndRest();
        if (wasResting)
        {
            Rect? prior = _boundsBeforeRest;
            _boundsBeforeRest = null;
            // Eco rest always wakes to this slot's 1600x900 preset.
            if (_lastRestWindowBehavior == "eco-960-1600")
            {
                WindowLayoutService.ApplyWindowPreset(this, SlotIndex, "1600x900", TotalProfileSlots);
            }
            else if (prior is { Width: >= 200, Height: >= 150 } bounds)
            {
                WindowState = WindowState.Normal;
                Left = bounds.Left;
                Top = bounds.Top;
                Width = bounds.Width;
                Height = bounds.Height;
                WindowState = _stateBeforeRest;
            }
            else if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
        }

        if (activateWindow)
        {
            ActivateWindow();
        }

        if (wasResting)
        {
            _reportRestChanged?.Invoke(false, null);
        }
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _hwnd = new WindowInteropHelper(this).Handle;
    }

    /// <summary>
    /// Restoring a hide-render window from the taskbar ends the rest where the user put it.
    /// </summary>
    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (_isResting && _restMode == "hide-render" && WindowState != WindowState.Minimized)
        {
            _boundsBeforeRest = null;
            EndRest();
            _reportRestChanged?.Invoke(false, null);
            _reportEvent($"[{ProfileName}] Woke from Screen-Rest (window restored from taskbar).");
        }
    }

    /// <summary>
    /// Closed handlers run before the "Closed" status, so the controller still sees the profile
    /// as open and can tell an unexpected close.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _isClosed = true;
        _isResting = false;
        _restMode = null;
        _core = null;
        _hwnd = 0;
        GameView.Dispose();
        base.OnClosed(e);
        _reportStatus("Closed");
    }

    /// <summary>Clears the rest state and undoes its effects on the page; true if the window was resting.</summary>
    private bool EndRest()
    {
        bool wasResting = _isResting;
        _isResting = false;
        _restMode = null;
        GameView.Visibility = Visibility.Visible;

        if (_mutedByRest)
        {
            _mutedByRest = false;
            if (_core is not null)
            {
                _core.IsMuted = false;
            }
        }

        if (_lowMemoryByRest)
        {
            _lowMemoryByRest = false;
            if (_core is not null)
            {
                _core.MemoryUsageTargetLevel = CoreWebView2MemoryUsageTargetLevel.Normal;
            }
        }

        return wasResting;
    }

    /// <summary>
    /// Places the window in this slot's cell of a grid of compact cells, kept inside the work area
    /// and no smaller than the playable minimum.
    /// </summary>
    private void PlaceCompact(double logicalWidth, double logicalHeight)
    {
        Rect work = SystemParameters.WorkArea;
        double width = Math.Max(WindowLayoutService.MinPlayableWidth, Math.Min(logicalWidth, work.Width));
        double height = Math.Max(WindowLayoutService.MinPlayableHeight, Math.Min(logicalHeight, work.Height));
        (int cols, _) = WindowLayoutService.GetGridDimensionsForCount(TotalProfileSlots);
        int col = Math.Max(0, SlotIndex) % cols;
        int row = Math.Max(0, SlotIndex) / cols;
        double gap = WindowLayoutService.DefaultGap;
        WindowState = WindowState.Normal;
        Left = Math.Min(work.Left + (width + gap) * col, Math.Max(work.Left, work.Right - width));
        Top = Math.Min(work.Top + (height + gap) * row, Math.Max(work.Top, work.Bottom - height));
        Width = width;
        Height = height;
    }

    private void Core_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (e.IsSuccess)
        {
            _reportRendererStatus("Active");
            _reportStatus("Page loaded (gameplay unverified)");
            return;
        }

        // A navigation replaced by a newer one (a reload during loading) is not an error; the
        // newer one reports its own result.
        if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
        {
            return;
        }

        _reportStatus($"Navigation error: {e.WebErrorStatus}");
        _reportEvent($"[{ProfileName}] Navigation failed: {e.WebErrorStatus} (HTTP {e.HttpStatusCode}).");
    }

    /// <summary>
    /// Only failures that take the page down are reported as failed; GPU, utility and subframe
    /// processes are restarted by the runtime and are only logged.
    /// </summary>
    private void Core_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        CoreWebView2ProcessFailedKind kind = e.ProcessFailedKind;
        _reportEvent($"[{ProfileName}] WebView2 process failed: {kind} ({e.Reason}, exit code {e.ExitCode}).");
        if (kind != CoreWebView2ProcessFailedKind.BrowserProcessExited
            && kind != CoreWebView2ProcessFailedKind.RenderProcessExited
            && kind != CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
        {
            return;
        }

        // With the browser process gone this CoreWebView2 is dead, so ReloadPage reports false
        // and the profile needs a restart.
        if (kind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
        {
            _core = null;
        }

        _reportRendererStatus($"Crashed: {kind}"); // the status below raises the one processFailed alert
        _reportStatus($"ProcessFailed: {kind}");
    }
}
