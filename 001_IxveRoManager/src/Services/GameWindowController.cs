/*
 * Runs the game-profile windows behind a web dashboard and a WPF dispatcher. Each profile id owns
 * a ProfileState record kept in _states, and _sync guards those records together with _settings,
 * the log queue and the resource cache. Public actions first normalize the raw id. They then do
 * window work on the UI thread through InvokeOnUiAsync, let ProfileLifecycleCoordinator own the
 * live sessions, and answer with a fresh profile card. Sessions are either external Chrome
 * processes, which have a debug port and an optional local proxy forwarder, or WebView2 GameWindow
 * instances. A 2.5 s timer drives ReconcileChromeSessionsInternalAsync, which rescans Chrome,
 * re-attaches running windows, turns HUD readings into alerts and applies auto-rest.
 * GetResourcesAsync caches its samples for a window that UpdateSamplerCadenceLocked widens when
 * every open window is resting.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.Web.WebView2.Core;
using IxveRo.Manager.Configuration;
using IxveRo.Manager.Models;
using IxveRo.Manager.Windows;
using System.Windows.Threading;

namespace IxveRo.Manager.Services;

public sealed class GameWindowController : IGameWindowController, IDisposable
{
    /// <summary>
    /// Upper bound on the in-memory log queue. AppendLog and RaiseDeathAlertLocked both dequeue the
    /// oldest entries once the count passes 150, so GetStatus never hands out more than the latest
    /// 150 lines.
    /// </summary>
    private const int MaxLogLines = 150;
    /// <summary>
    /// Kept as a double so byte counts divide into fractional mebibytes before rounding. For
    /// example, 157286400 bytes / 1048576 gives exactly 150 MiB.
    /// </summary>
    private const double BytesPerMiB = 1024 * 1024;
    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly BrowserEnvironmentService _browser;
    private readonly ResourceSampler _sampler;
    private readonly AlertSoundService _soundService;
    private readonly TelegramNotifierService _telegram;
    private readonly LocationTrackerService _locationTracker;
    private readonly ProxyConfigService _proxyConfig;
    /// <summary>
    /// Owns the live sessions per profile id. OpenProfileAsync, OpenAllStaggeredAsync,
    /// CloseProfile, CloseAll, AttachExistingSession and TryGetSession all go through it, and
    /// IsProfileActive is how the controller asks whether a session still exists.
    /// </summary>
    private readonly ProfileLifecycleCoordinator _coordinator = new();
    /// <summary>
    /// Local proxy forwarders keyed by profile id. One is started by EnsureStarted when a profile
    /// uses the built-in proxy mode. It is stopped when the proxy is cleared or the slot is
    /// deleted.
    /// </summary>
    private readonly LocalProxyForwarderManager _proxyForwarders = new();
    /// <summary>
    /// Talks to a Chrome profile's debug port. It reads HUD snapshots, reloads the game page,
    /// triggers memory-pressure trims and dumps the HUD structure as JSON.
    /// </summary>
    private readonly ChromeCdpHudClient _hudClient = new();
    /// <summary>
    /// Serializes full resource samples. GetResourcesAsync waits on it, then checks the cache
    /// again, so callers that queued behind a sampler usually reuse the sample it just produced.
    /// </summary>
    private readonly SemaphoreSlim _resourceGate = new(1, 1);
    /// <summary>
    /// Keeps reconcile passes from overlapping. ReconcileChromeSessionsInternalAsync takes it with
    /// WaitAsync(0), so a timer tick or manual reconnect that arrives while a pass is running
    /// returns 0 at once instead of queuing behind it.
    /// </summary>
    private readonly SemaphoreSlim _reconcileGate = new(1, 1);
    /// <summary>
    /// Guards _states, _settings, _logs, _lastSample, _lastSampleTimestamp, _lastChromeScan and
    /// _alertCounter. C# cannot await inside lock, so every critical section here is a short
    /// synchronous block.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Holds one record for every id in AppSettings.AllProfileIds, active or not. It is filled once
    /// in the constructor and never has keys added or removed, so _states[id] lookups for any
    /// normalized id cannot miss. The keys are compared case-insensitively.
    /// </summary>
    private readonly Dictionary<string, ProfileState> _states = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<string> _logs = new();
    /// <summary>
    /// Stopwatch ticks at construction. GetStatus subtracts this from the current timestamp to
    /// report uptime.
    /// </summary>
    private readonly long _startedTimestamp = Stopwatch.GetTimestamp();
    private readonly AppSettings _settings;
    private readonly string? _settingsPathOverride;
    private readonly string _chromeProfilesRoot;
    /// <summary>
    /// Periodic reconcile timer. Dispose stops it first so no new pass starts during shutdown.
    /// </summary>
    private readonly System.Threading.Timer _chromeReconcileTimer;
    /// <summary>
    /// Cached result of the last full resource sample. GetResourcesAsync returns it while it is
    /// younger than _minResourceRefreshMs.
    /// </summary>
    private ResourceSample? _lastSample;
    private long _lastSampleTimestamp;
    /// <summary>
    /// Increases once for every raised alert, of any kind. Each alert gets a distinct AlertSequence
    /// on its card, so two alerts of the same kind still differ.
    /// </summary>
    private long _alertCounter;
    /// <summary>
    /// Latest Chrome process scan. It is replaced by both the reconcile pass and resource sampling,
    /// and each writer swaps in a whole new dictionary under _sync.
    /// </summary>
    private Dictionary<string, DiscoveredChromeProfile> _lastChromeScan = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set once by Dispose. The timer callback and GetResourcesAsync check it to skip work during
    /// shutdown.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Set by the host after the dashboard binds. GetStatus only echoes it and BoundPort back.
    /// </summary>
    public string DashboardUrl { get; set; } = string.Empty;

    public int BoundPort { get; set; }

    /// <summary>
    /// Builds the controller and its helper services, then creates a ProfileState for every known
    /// id. Index is 1-based, and later code turns it into a 0-based slot with Index - 1. The
    /// constructor finishes by starting the reconcile timer.
    /// </summary>
    public GameWindowController(
        System.Windows.Threading.Dispatcher dispatcher, 
        AppSettings? settings = null, 
        string? userDataFolderOverride = null, 
        string? settingsPathOverride = null,
        string? chromeProfilesRootOverride = null,
        string? proxyConfigPathOverride = null)
    {
        // A null dispatcher fails fast, because every window operation is marshalled through it.
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _settingsPathOverride = settingsPathOverride;
        // A caller-supplied settings object is used as is. Otherwise settings are loaded from the
        // override path, or from the default when the override is null.
        _settings = settings ?? AppSettings.Load(settingsPathOverride);
        // Normalize runs on supplied settings as well as loaded ones, so later code can rely on
        // normalized values either way.
        _settings.Normalize();

        _browser = new BrowserEnvironmentService(userDataFolderOverride);
        // A null, empty or whitespace override falls back to AppSettings.ChromeProfilesDirectory.
        // The chosen root is used for scanning, launching and folder deletion.
        _chromeProfilesRoot = string.IsNullOrWhiteSpace(chromeProfilesRootOverride)
            ? AppSettings.ChromeProfilesDirectory
            : chromeProfilesRootOverride!;

        _sampler = new ResourceSampler();
        _soundService = new AlertSoundService();
        _telegram = new TelegramNotifierService();
        _locationTracker = new LocationTrackerService();
        _proxyConfig = new ProxyConfigService(proxyConfigPathOverride);
        // Position in AllProfileIds fixes each profile's slot. The first id gets Index 1 and
        // window slot 0, the second gets Index 2 and slot 1, and so on.
        for (var i = 0; i < AppSettings.AllProfileIds.Length; i++)
        {
            var id = AppSettings.AllProfileIds[i];
            _states[id] = new ProfileState
            {
                Index = i + 1,
                Id = id,
                Engine = _settings.BrowserEngine
            };
        }

        // The Locked suffix means the caller must hold _sync. The constructor honours that before
        // the timer exists and before any other thread can reach the object.
        lock (_sync)
        {
            // Sets the initial sampler cadence before the timer starts.
            UpdateSamplerCadenceLocked();
        }

        // The first tick comes after 2 s and later ticks every 2.5 s. The returned task is
        // discarded, and logIfZero is false, so routine passes write a log line only when they
        // actually reconnect windows. Overlapping ticks are dropped by _reconcileGate.
        _chromeReconcileTimer = new System.Threading.Timer(
            _ => _ = ReconcileChromeSessionsInternalAsync(logIfZero: false),
            null,
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(2.5));

        AppendLog($"Controller initialized (Engine={_settings.BrowserEngine}). Chrome Profiles: {_chromeProfilesRoot}");
    }

    /// <summary>
    /// Builds a status snapshot from the resolved active ids only. An inactive id never counts
    /// toward the open, resting or error totals, even if its state says otherwise.
    /// </summary>
    public ControllerStatusDto GetStatus()
    {
        lock (_sync)
        {
            var activeProfileIds = _settings.GetResolvedActiveProfileIds();
            var totalCount = activeProfileIds.Length;
            var openCount = activeProfileIds.Count(id => _states[id].IsOpen);
            var restingCount = activeProfileIds.Count(id => _states[id].IsOpen && _states[id].IsResting);
            // A profile counts as an error when its State is "Error" or when it has any active
            // alert kind, including death, AUTO, weight or disconnect alerts.
            var errorCount = activeProfileIds.Count(id => _states[id].State == "Error" || _states[id].ActiveAlertKind is not null);
            var mode = string.Equals(_settings.BrowserEngine, "chrome", StringComparison.OrdinalIgnoreCase)
                ? "Google Chrome Isolated Profiles"
                : "Shared WebView2 Environment";
            // Errors outrank everything else, then running windows, then the idle text. For
            // example, 3 active ids with 2 open, 1 of them resting and no alerts give "Healthy •
            // 2/3 running (1 resting)". With nothing resting the engine mode text replaces the
            // resting count.
            var status = errorCount > 0
                ? $"Attention: {errorCount} profile(s) reported an error"
                : openCount > 0
                    ? (restingCount > 0 ? $"Healthy • {openCount}/{totalCount} running ({restingCount} resting)" : $"Healthy • {openCount}/{totalCount} running ({mode})")
                    : "Ready • Waiting to launch game windows";

            // Dividing Stopwatch ticks by Stopwatch.Frequency gives seconds, and the cast
            // truncates toward zero. For example, 7.9 s of ticks reports 7.
            var uptime = (long)((Stopwatch.GetTimestamp() - _startedTimestamp) / (double)Stopwatch.Frequency);

            return new ControllerStatusDto(
                AppName: "DrameNex",
                Version: "1.0.0-aetheria-parity",
                DashboardUrl: DashboardUrl,
                Port: BoundPort,
                ActiveWindows: openCount,
                TotalProfiles: totalCount,
                IsOpeningAll: _coordinator.IsOpenAllRunning,
                GameUrl: _settings.GameUrl,
                StaggerDelayMs: _settings.StaggerDelayMs,
                UserDataFolder: _browser.UserDataFolder,
                UptimeSeconds: Math.Max(0, uptime),
                DiagnosticStatus: status,
                RecentLogs: _logs.ToArray(),
                GridColumns: _settings.GridColumns,
                WindowSizePreset: _settings.WindowSizePreset,
                SoundMode: _settings.SoundMode,
                RestingWindows: restingCount,
                SafeEcoModeEnabled: _settings.SafeEcoModeEnabled,
                ScreenRestMode: _settings.ScreenRestMode,
                ScreenRestWindowBehavior: _settings.ScreenRestWindowBehavior,
                BrowserEngine: _settings.BrowserEngine,
                KeepChromeWindowsOnExit: _settings.KeepChromeWindowsOnExit,
                ChromeProfilesFolder: _chromeProfilesRoot);
        }
    }

    /// <summary>
    /// Returns one card per active id, in the order GetResolvedActiveProfileIds gives. The card
    /// list is built while holding _sync, so all cards come from one consistent moment.
    /// </summary>
    public IReadOnlyList<ProfileCardDto> GetProfiles()
    {
        lock (_sync)
        {
            var activeIds = _settings.GetResolvedActiveProfileIds();
            var cards = new List<ProfileCardDto>(activeIds.Length);
            foreach (var id in activeIds)
            {
                cards.Add(BuildCardDtoLocked(_states[id]));
            }
            return cards;
        }
    }

    /// <summary>
    /// Opens a profile, or brings an already open one forward instead of starting a second session.
    /// A new launch goes through the coordinator with CreateAndShowGameWindowAsync as the factory,
    /// and the configured window preset is applied afterwards. Any exception becomes an Error state
    /// with a processFailed alert and a failed result that still carries the card.
    /// </summary>
    public async Task<ActionResultDto> OpenProfileAsync(string rawProfileId)
    {
        if (!AppSettings.TryNormalizeProfileId(rawProfileId, out var id))
        {
            return new ActionResultDto(false, $"Invalid profile ID '{rawProfileId}'. Expected NC-01 through NC-12.");
        }

        return await InvokeOnUiAsync(async () =>
        {
            // Any stale alert is cleared first, so a user-requested open never shows the previous
            // session's problem.
            ClearAlert(id);

            if (_coordinator.TryGetSession(id, out var active) && active is not null)
            {
                lock (_sync)
                {
                    // Moving LastForegroundUtc forward restarts the auto-rest idle clock. The
                    // reconcile pass compares now - LastForegroundUtc against AutoRestMinutes.
                    _states[id].LastForegroundUtc = DateTime.UtcNow;
                }

                if (active.IsResting)
                {
                    // A resting session is woken and activated rather than re-created. Its status
                    // callback then flips the state back to Running.
                    active.ExitScreenRest(activateWindow: true);
                    AppendLog($"[{id}] Woke from Screen-Rest and focused window.");
                }
                else
                {
                    active.ActivateWindow();
                }
                return new ActionResultDto(true, $"Opened {id}", GetProfileCard(id));
            }

            lock (_sync)
            {
                // Lifts any reconnect suppression left by a recent close or restart, so reconcile
                // passes may again attach this profile's Chrome process if it is found running.
                _states[id].SuppressReconnectUntilUtc = DateTime.MinValue;
            }

            try
            {
                await _coordinator.OpenProfileAsync(
                    id,
                    ct => CreateAndShowGameWindowAsync(id, ct),
                    status => UpdateProfileStatus(id, status));
                // The preset is applied only after the coordinator's open completes, so the window
                // exists and can be sized and placed in its slot.
                ApplyConfiguredPresetToWindow(id);
                return new ActionResultDto(true, $"Opened {id}", GetProfileCard(id));
            }
            catch (Exception ex)
            {
                // UpdateProfileError sets IsOpen from coordinator.IsProfileActive. A session the
                // coordinator still holds keeps showing as open even though the open call failed.
                UpdateProfileError(id, ex.Message, "processFailed");
                AppendLog($"[{id}] Open failed: {ex.Message}");
                return new ActionResultDto(false, $"Failed to open {id}: {ex.Message}", GetProfileCard(id));
            }
        });
    }

    /// <summary>
    /// Brings an open profile to the foreground. A resting session is woken first, and both paths
    /// refresh LastForegroundUtc. When no session exists the call fails but still returns the
    /// current card.
    /// </summary>
    public async Task<ActionResultDto> FocusProfileAsync(string rawProfileId)
    {
        if (!AppSettings.TryNormalizeProfileId(rawProfileId, out var id))
        {
            return new ActionResultDto(false, $"Invalid profile ID '{rawProfileId}'. Expected NC-01 through NC-12.");
        }

        return await InvokeOnUiAsync(() =>
        {
            if (!_coordinator.TryGetSession(id, out var active) || active is null)
            {
                return Task.FromResult(new ActionResultDto(false, $"Profile {id} is not open.", GetProfileCard(id)));
            }

            if (active.IsResting)
            {
                lock (_sync)
                {
                    _states[id].LastForegroundUtc = DateTime.UtcNow;
                }
                active.ExitScreenRest(activateWindow: true);
                AppendLog($"[{id}] Woke from Screen-Rest and focused window.");
                return Task.FromResult(new ActionResultDto(true, $"Restored & focused {id}", GetProfileCard(id)));
            }

            lock (_sync)
            {
                _states[id].LastForegroundUtc = DateTime.UtcNow;
            }
            active.ActivateWindow();
            AppendLog($"[{id}] Focused window.");
            return Task.FromResult(new ActionResultDto(true, $"Focused {id}", GetProfileCard(id)));
        });
    }

    /// <summary>
    /// Reloads the game page. State is copied under the lock first so the checks and the network
    /// call run unlocked. Chrome profiles reload through the debug port without the dispatcher.
    /// WebView2 windows must be reloaded on the UI thread.
    /// </summary>
    public async Task<ActionResultDto> ReloadProfileAsync(string rawProfileId)
    {
        if (!AppSettings.TryNormalizeProfileId(rawProfileId, out var id))
        {
            return new ActionResultDto(false, $"Invalid profile ID '{rawProfileId}'. Expected NC-01 through NC-12.");
        }

        int chromeDebugPort = 0;
        string gameUrl;
        bool isChrome;
        bool isOpen;
        lock (_sync)
        {
            var state = _states[id];
            isOpen = state.IsOpen;
            isChrome = string.Equals(state.Engine, "chrome", StringComparison.OrdinalIgnoreCase);
            chromeDebugPort = state.ChromeDebugPort;
            gameUrl = _settings.GameUrl;
        }

        // IsOpen comes from the cached state, not the coordinator, so a profile whose state
        // already says Closed is refused even if a session object lingers.
        if (!isOpen)
        {
            return new ActionResultDto(false, $"Profile {id} is not open.", GetProfileCard(id));
        }

        if (isChrome)
        {
            var (ok, err) = await _hudClient.ReloadPageAsync(chromeDebugPort, gameUrl);
            if (!ok)
            {
                return new ActionResultDto(false, err ?? $"Failed to reload {id}.", GetProfileCard(id));
            }

            // After a reload the HUD-derived tracking restarts from nothing. Otherwise LastAutoOn
            // true from before the reload, followed by a fresh page reporting AUTO off, would
            // raise an autoStopped alert on the next reconcile pass. Death, weight and health
            // counters are cleared for the same reason.
            lock (_sync)
            {
                var state = _states[id];
                state.LastHud = null;
                state.LastAutoOn = null;
                state.ConsecutiveDeadSamples = 0;
                state.DeathAlertActive = false;
                state.WeightAlertActive = false;
                state.HealthMonitor.Reset();
                state.ActiveAlertKind = null;
                state.ActiveAlertDetail = null;
            }

            AppendLog($"[{id}] Reloaded game page.");
            return new ActionResultDto(true, $"Reloaded {id}", GetProfileCard(id));
        }

        return await InvokeOnUiAsync(() =>
        {
            // Only a GameWindow reaches this branch. Chrome engine profiles were handled above, so
            // a Chrome session under a non-Chrome state engine is reported as not open.
            if (!_coordinator.TryGetSession(id, out var session) || session is not GameWindow window)
            {
                return Task.FromResult(new ActionResultDto(false, $"Profile {id} is not open.", GetProfileCard(id)));
            }

            if (!window.ReloadPage())
            {
                return Task.FromResult(new ActionResultDto(false, $"Unable to reload {id}.", GetProfileCard(id)));
            }

            ClearAlert(id);
            AppendLog($"[{id}] Reloaded game page.");
            return Task.FromResult(new ActionResultDto(true, $"Reloaded {id}", GetProfileCard(id)));
        });
    }

    /// <summary>
    /// Activates the next unused profile id and saves settings inside the lock. The ProfileState
    /// for the new id already exists from the constructor, so the card can be built right away. The
    /// task is already completed because nothing here is asynchronous.
    /// </summary>
    public Task<ActionResultDto> AddProfileSlotAsync()
    {
        int totalCount;
        string nextId;

        lock (_sync)
        {
            // TryAddNextProfileId fails once all ids are active, and the error text names 12 as
            // that limit.
            if (!_settings.TryAddNextProfileId(out nextId))
            {
                return Task.FromResult(new ActionResultDto(false, "Maximum profile count (12) reached."));
            }

            totalCount = _settings.GetResolvedActiveProfileIds().Length;
            _settings.Save(_settingsPathOverride);
        }

        AppendLog($"Added profile slot {nextId} (total {totalCount}).");
        return Task.FromResult(new ActionResultDto(true, $"Added {nextId}", GetProfileCard(nextId)));
    }

    /// <summary>
    /// Removes a profile slot in guarded phases. First, under the lock, it checks that the slot is
    /// active, that it is not the last one and that it is not open. Next it scans Chrome processes
    /// without the lock, then checks again under the lock before changing settings. Proxy cleanup
    /// and the optional data-folder delete run last, outside the lock. Status codes are 400 for a
    /// bad id, the last slot or a removal error, 404 when the id is not active, 409 while a window
    /// or Chrome process is live, and 200 on success.
    /// </summary>
    public async Task<(bool Success, int StatusCode, string Message)> DeleteProfileSlotAsync(string rawProfileId, bool deleteProfileData)
    {
        if (!AppSettings.TryNormalizeProfileId(rawProfileId, out var id))
        {
            return (false, StatusCodes.Status400BadRequest, $"Invalid profile ID '{rawProfileId}'. Expected NC-01 through NC-12.");
        }

        string message;

        lock (_sync)
        {
            var activeIds = _settings.GetResolvedActiveProfileIds();
            if (!activeIds.Any(x => string.Equals(x, id, StringComparison.OrdinalIgnoreCase)))
            {
                return (false, StatusCodes.Status404NotFound, $"Profile {id} is not in the active list.");
            }

            // At least one active slot must survive. With a single active id the request is
            // refused before any other check.
            if (activeIds.Length <= 1)
            {
                return (false, StatusCodes.Status400BadRequest, "Cannot delete the last remaining screen.");
            }

            var state = _states[id];
            if (state.IsOpen || _coordinator.IsProfileActive(id))
            {
                return (false, StatusCodes.Status409Conflict, $"Cannot delete profile {id} while it is open. Please close the screen first.");
            }
        }

        // Scan Chrome processes asynchronously outside the lock window to verify no external Chrome process owns this profile folder
        var discovered = await Task.Run(ScanChromeProfiles);
        // Scan keys are profile ids whose folders are in use by a running Chrome process. A match
        // means Chrome still owns the folder even when this controller has no session for it.
        if (discovered.ContainsKey(id))
        {
            return (false, StatusCodes.Status409Conflict, $"Cannot delete profile {id} while its Chrome process is still running. Please close the screen first.");
        }

        int remainingCount;
        // The lock was released during the scan, so the open check is repeated. A window opened in
        // that gap blocks the delete instead of losing its slot.
        lock (_sync)
        {
            var state = _states[id];
            if (state.IsOpen || _coordinator.IsProfileActive(id))
            {
                return (false, StatusCodes.Status409Conflict, $"Cannot delete profile {id} while it is open. Please close the screen first.");
            }

            if (!_settings.TryRemoveProfileId(id, out var removeError))
            {
                return (false, StatusCodes.Status400BadRequest, removeError ?? $"Unable to delete profile {id}.");
            }

            remainingCount = _settings.GetResolvedActiveProfileIds().Length;
            _settings.Save(_settingsPathOverride);

            // The record goes back to the closed defaults so the slot shows clean if it is added
            // again later. The states dictionary itself keeps the entry.
            state.State = "Closed";
            state.DetailStatus = "Closed";
            state.VerifiedProfile = "—";
            state.RendererStatus = "Stopped";
            state.IsOpen = false;
            state.IsResting = false;
            state.RestMode = null;
            state.ChromeRamMb = null;
            state.ChromeCpuPercent = null;
            state.ChromeDebugPort = 0;
            state.ChromeProxyArg = null;
            state.LastHud = null;
            state.LastAutoOn = null;
            state.ConsecutiveDeadSamples = 0;
            state.DeathAlertActive = false;
            state.WeightAlertActive = false;
            state.ActiveAlertKind = null;
            state.ActiveAlertDetail = null;
            state.HealthMonitor.Reset();
            // Open and resting counts may have changed, so the sampler cadence is recomputed
            // before the lock is released.
            UpdateSamplerCadenceLocked();
        }

        // Stops the forwarder and removes the stored proxy even when the folder is kept, so a
        // re-added slot starts in direct mode.
        _proxyForwarders.Stop(id);
        _proxyConfig.DeleteProxy(id);

        var deletedFolder = false;
        string? folderWarning = null;

        if (deleteProfileData)
        {
            // Delete Chrome physical data folder outside the lock, rooted at the Chrome profiles root
            try
            {
                // Resolves both paths to full form and deletes only a folder whose parent is
                // exactly the profiles root and whose leaf is exactly the id. For example, a root
                // given as D:\Profiles\ trims to D:\Profiles, and the target D:\Profiles\<id>
                // passes. An id that resolves anywhere else, or a folder that does not exist, is
                // left alone and deletedFolder stays false.
                var fullRoot = Path.GetFullPath(_chromeProfilesRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var fullTarget = Path.GetFullPath(Path.Combine(fullRoot, id));

                var parent = Path.GetDirectoryName(fullTarget)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                var leaf = Path.GetFileName(fullTarget);

                if (string.Equals(parent, fullRoot, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(leaf, id, StringComparison.OrdinalIgnoreCase) &&
                    Directory.Exists(fullTarget))
                {
                    // The recursive delete runs on a pool thread so a large profile tree does not
                    // block the caller's context.
                    await Task.Run(() => Directory.Delete(fullTarget, recursive: true));
                    deletedFolder = true;
                }
            }
            catch (Exception ex)
            {
                // A delete failure does not undo the removal. The slot is already gone from saved
                // settings, so the call still returns 200 and the warning becomes the message.
                folderWarning = $"Profile removed, but failed to delete Chrome profile folder: {ex.Message}";
                AppendLog($"[{id}] Warning: {folderWarning}");
            }
        }

        // Three outcomes give the message: folder deleted, folder delete failed (the warning
        // text), or slot removed with the folder untouched or absent.
        message = deletedFolder
            ? $"Deleted profile slot {id} and Chrome profile folder (remaining {remainingCount})."
            : (folderWarning ?? $"Deleted profile slot {id} (remaining {remainingCount}).");

        AppendLog(message);
        return (true, StatusCodes.Status200OK, message);
    }

    /// <summary>
    /// Returns null for an unrecognized id. Otherwise it merges the stored proxy settings, the
    /// forwarder's current status, whether the profile is open, and the proxy argument last seen on
    /// the Chrome process.
    /// </summary>
    public ProfileProxyDto? GetProfileProxy(string rawProfileId)
    {
        if (!AppSettings.TryNormalizeProfileId(rawProfileId, out var id))
        {
            return null;
        }

        lock (_sync)
        {
            var state = _states[id];
            return _proxyConfig.BuildPublicDto(id, _proxyForwarders.GetStatus(id), state.IsOpen, state.ChromeProxyArg);
        }
    }

    /// <summary>
    /// Saves the proxy first. A saved mode other than builtin, or no saved entry, stops the
    /// forwarder and counts as direct mode. For builtin mode the upstream is built and the
    /// forwarder started. When that start fails the saved configuration stays, and the next Chrome
    /// launch retries EnsureStarted. Every result carries the latest proxy DTO.
    /// </summary>
    public (bool Success, string? Message, ProfileProxyDto? Data) UpdateProfileProxy(string rawProfileId, ProxyUpdateRequest request)
    {
        if (!AppSettings.TryNormalizeProfileId(rawProfileId, out var id))
        {
            return (false, $"Invalid profile ID '{rawProfileId}'. Expected NC-01 through NC-12.", null);
        }

        var saved = _proxyConfig.SaveProxy(id, request);
        if (!saved.Ok)
        {
            return (false, saved.Error, GetProfileProxy(id));
        }

        if (saved.Saved is null || !string.Equals(saved.Saved.Mode, "builtin", StringComparison.OrdinalIgnoreCase))
        {
            _proxyForwarders.Stop(id);
            AppendLog($"[{id}] Cleared proxy (Direct mode).");
            return (true, null, GetProfileProxy(id));
        }

        if (!_proxyConfig.TryBuildUpstream(id, out var upstream, out var upstreamError) || upstream is null)
        {
            return (false, upstreamError ?? "Unable to prepare proxy upstream.", GetProfileProxy(id));
        }

        var forwarderStatus = _proxyForwarders.EnsureStarted(id, upstream);
        if (!forwarderStatus.Running)
        {
            return (false, $"Proxy saved, but local forwarder failed to start: {forwarderStatus.LastError}", GetProfileProxy(id));
        }

        AppendLog($"[{id}] Updated proxy ({upstream.Type}://{upstream.Host}:{upstream.Port} via 127.0.0.1:{forwarderStatus.LocalPort}).");
        return (true, null, GetProfileProxy(id));
    }

    /// <summary>
    /// Stops the forwarder and deletes the stored proxy. Any valid id succeeds, whether or not a
    /// proxy was configured.
    /// </summary>
    public (bool Success, string? Message, ProfileProxyDto? Data) DeleteProfileProxy(string rawProfileId)
    {
        if (!AppSettings.TryNormalizeProfileId(rawProfileId, out var id))
        {
            return (false, $"Invalid profile ID '{rawProfileId}'. Expected NC-01 through NC-12.", null);
        }

        _proxyForwarders.Stop(id);
        _proxyConfig.DeleteProxy(id);
        AppendLog($"[{id}] Cleared proxy (Direct mode).");
        return (true, null, GetProfileProxy(id));
    }

    /// <summary>
    /// Tests a proxy built from the draft request through
    /// LocalProxyForwarderManager.TestUpstreamProxyAsync. The outcome is logged and returned in
    /// every case.
    /// </summary>
    public async Task<ProxyTestResultDto> TestProfileProxyAsync(string rawProfileId, ProxyUpdateRequest? draft)
    {
        if (!AppSettings.TryNormalizeProfileId(rawProfileId, out var id))
        {
            return new ProxyTestResultDto(false, null, 0, $"Invalid profile ID '{rawProfileId}'.", null);
        }

        var (success, err, upstream) = _proxyConfig.TryBuildDraftUpstream(id, draft);
        if (!success || upstream is null)
        {
            return new ProxyTestResultDto(false, null, 0, err ?? "Proxy configuration is incomplete.", GetProfileProxy(id));
        }

        var (ok, exitIp, latencyMs, error) = await LocalProxyForwarderManager.TestUpstreamProxyAsync(upstream);

        var existing = _proxyConfig.GetStored(id);
        // The test result is saved only when the tested endpoint matches the stored builtin
        // configuration. Type, host and port are compared case-insensitively, and the username is
        // compared exactly. Testing an unsaved draft that points elsewhere therefore leaves the
        // stored result alone.
        if (existing is not null &&
            string.Equals(existing.Mode, "builtin", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(existing.Type, upstream.Type, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(existing.Host, upstream.Host, StringComparison.OrdinalIgnoreCase) &&
            existing.Port == upstream.Port &&
            string.Equals(existing.Username, upstream.Username, StringComparison.Ordinal))
        {
            _proxyConfig.RecordTestResult(id, ok, exitIp, latencyMs, error);
        }

        AppendLog(ok
            ? $"[{id}] Proxy test OK ({upstream.Type}://{upstream.Host}:{upstream.Port} -> IP {exitIp}, {latencyMs} ms)."
            : $"[{id}] Proxy test failed ({upstream.Type}://{upstream.Host}:{upstream.Port}): {error}");

        return new ProxyTestResultDto(ok, exitIp, latencyMs, error, GetProfileProxy(id));
    }

    /// <summary>
    /// Only raises QuickSwitcherRequested, and subscribers open the window. The call reports
    /// success even when no handler is attached.
    /// </summary>
    public ActionResultDto OpenQuickSwitcher()
    {
        QuickSwitcherRequested?.Invoke(this, EventArgs.Empty);
        AppendLog("Opened Quick Switcher window.");
        return new ActionResultDto(true, "Quick Switcher opened.");
    }

    /// <summary>
    /// Closes and reopens a profile on the UI thread. The close is flagged as user-initiated and
    /// reconnects are held off for 6 s, so the reconcile timer, which ticks every 2.5 s, neither
    /// alerts on the close nor re-attaches the dying Chrome process. The Chrome session is captured
    /// before CloseProfile so the code can wait for the browser to exit before relaunching.
    /// WebView2 windows get a fixed 250 ms pause instead.
    /// </summary>
    public async Task<ActionResultDto> RestartProfileAsync(string rawProfileId)
    {
        if (!AppSettings.TryNormalizeProfileId(rawProfileId, out var id))
        {
            return new ActionResultDto(false, $"Invalid profile ID '{rawProfileId}'. Expected NC-01 through NC-12.");
        }

        return await InvokeOnUiAsync(async () =>
        {
            AppendLog($"[{id}] Restart requested from Web Dashboard.");
            MarkUserInitiatedClose(id);
            lock (_sync)
            {
                _states[id].SuppressReconnectUntilUtc = DateTime.UtcNow.AddSeconds(6);
            }
            ClearAlert(id);

            try
            {
                ChromeGameWindowSession? chromeSession = null;
                if (_coordinator.TryGetSession(id, out var active) && active is ChromeGameWindowSession cs)
                {
                    chromeSession = cs;
                }

                UpdateProfileStatus(id, "Restarting...");
                _coordinator.CloseProfile(id);

                if (chromeSession is not null)
                {
                    await chromeSession.WaitForBrowserExitAfterCloseAsync();
                }
                else
                {
                    await Task.Delay(250);
                }

                lock (_sync)
                {
                    // The hold-off is lifted once the old process is gone, so a later scan can
                    // re-attach the new session if the coordinator ever loses it.
                    _states[id].SuppressReconnectUntilUtc = DateTime.MinValue;
                }

                await _coordinator.OpenProfileAsync(
                    id,
                    ct => CreateAndShowGameWindowAsync(id, ct),
                    status => UpdateProfileStatus(id, status));
                ApplyConfiguredPresetToWindow(id);
                return new ActionResultDto(true, $"Restarted {id}", GetProfileCard(id));
            }
            catch (Exception ex)
            {
                UpdateProfileError(id, ex.Message, "processFailed");
                AppendLog($"[{id}] Restart failed: {ex.Message}");
                return new ActionResultDto(false, $"Failed to restart {id}: {ex.Message}", GetProfileCard(id));
            }
        });
    }

    /// <summary>
    /// Closes one profile on the UI thread and waits for a Chrome browser to exit before reporting.
    /// When CloseProfile closed a session, the profile is marked closed as expected, which clears
    /// alerts instead of raising unexpectedClose. When nothing was open the call still succeeds and
    /// only clears alerts.
    /// </summary>
    public async Task<ActionResultDto> CloseProfileAsync(string rawProfileId)
    {
        if (!AppSettings.TryNormalizeProfileId(rawProfileId, out var id))
        {
            return new ActionResultDto(false, $"Invalid profile ID '{rawProfileId}'. Expected NC-01 through NC-12.");
        }

        return await InvokeOnUiAsync(async () =>
        {
            // The user-close flag and the 6 s hold-off are set before the close, so the Closed
            // event handler and the reconcile pass both see them.
            MarkUserInitiatedClose(id);
            lock (_sync)
            {
                _states[id].SuppressReconnectUntilUtc = DateTime.UtcNow.AddSeconds(6);
            }
            ChromeGameWindowSession? chromeSession = null;
            if (_coordinator.TryGetSession(id, out var active) && active is ChromeGameWindowSession cs)
            {
                chromeSession = cs;
            }

            var closed = _coordinator.CloseProfile(id);

            if (chromeSession is not null)
            {
                await chromeSession.WaitForBrowserExitAfterCloseAsync();
            }

            if (closed)
            {
                MarkClosed(id, expected: true);
                AppendLog($"[{id}] Closed independently.");
                return new ActionResultDto(true, $"Closed {id}", GetProfileCard(id));
            }

            ClearAlert(id);
            return new ActionResultDto(true, $"{id} was already closed.", GetProfileCard(id));
        });
    }

    /// <summary>
    /// Clears the current alert. A profile that shows Error while not open is also returned to
    /// Closed, so its card stops reporting a failure. Open profiles keep their State.
    /// </summary>
    public ActionResultDto DismissProfileAlert(string rawProfileId)
    {
        if (!AppSettings.TryNormalizeProfileId(rawProfileId, out var id))
        {
            return new ActionResultDto(false, $"Invalid profile ID '{rawProfileId}'. Expected NC-01 through NC-12.");
        }

        lock (_sync)
        {
            var state = _states[id];
            state.ActiveAlertKind = null;
            state.ActiveAlertDetail = null;

            if (state.State == "Error" && !state.IsOpen)
            {
                state.State = "Closed";
                state.DetailStatus = "Closed";
            }
        }

        return new ActionResultDto(true, $"Dismissed alert for {id}", GetProfileCard(id));
    }

    /// <summary>
    /// Starts the staggered Open All and returns at once. A second request while one runs reports
    /// success without starting another. The stagger delay and active count are read under the lock
    /// only for the log line and the reply.
    /// </summary>
    public async Task<ActionResultDto> OpenAllAsync()
    {
        return await InvokeOnUiAsync(() =>
        {
            if (_coordinator.IsOpenAllRunning)
            {
                return Task.FromResult(new ActionResultDto(true, "Open All is already in progress."));
            }

            int staggerMs;
            int totalCount;
            lock (_sync)
            {
                staggerMs = _settings.StaggerDelayMs;
                totalCount = _settings.GetResolvedActiveProfileIds().Length;
            }
            AppendLog($"Open All {totalCount} requested ({staggerMs} ms stagger).");
            // The open-all task is deliberately not awaited. RunOpenAllOnUiAsync catches and logs
            // its own exceptions, so none go unobserved.
            _ = RunOpenAllOnUiAsync(staggerMs);
            return Task.FromResult(new ActionResultDto(true, $"Started opening all {totalCount} profiles."));
        });
    }

    /// <summary>
    /// Copies the active ids, opens them through the coordinator one after another with staggerMs
    /// between launches, then applies the window preset to every live session. Per-profile status
    /// updates go through UpdateProfileStatus.
    /// </summary>
    private async Task RunOpenAllOnUiAsync(int staggerMs)
    {
        try
        {
            string[] sortedIds;
            lock (_sync)
            {
                sortedIds = _settings.GetResolvedActiveProfileIds();
            }

            await _coordinator.OpenAllStaggeredAsync(
                sortedIds,
                staggerMs,
                CreateAndShowGameWindowAsync,
                (id, status) => UpdateProfileStatus(id, status),
                null);
            ApplyConfiguredPresetToAllOnUi();
        }
        catch (Exception ex)
        {
            AppendLog($"Open All encountered an error: {ex.Message}");
        }
    }

    /// <summary>
    /// Closes every session on the UI thread. Every id in AllProfileIds is flagged as user-closed
    /// and held off from reconnect for 6 s, not only the active ones. Chrome sessions are captured
    /// before CloseAll and their exits are awaited together. Every id is then marked closed as
    /// expected, so no unexpectedClose alert fires.
    /// </summary>
    public async Task<ActionResultDto> CloseAllAsync()
    {
        return await InvokeOnUiAsync(async () =>
        {
            var suppressUntil = DateTime.UtcNow.AddSeconds(6);
            lock (_sync)
            {
                foreach (var id in AppSettings.AllProfileIds)
                {
                    _states[id].UserInitiatedClose = true;
                    _states[id].SuppressReconnectUntilUtc = suppressUntil;
                }
            }

            var chromeSessions = _coordinator.GetActiveSessions().OfType<ChromeGameWindowSession>().ToArray();
            _coordinator.CloseAll();

            if (chromeSessions.Length > 0)
            {
                await Task.WhenAll(chromeSessions.Select(cs => cs.WaitForBrowserExitAfterCloseAsync()));
            }

            foreach (var id in AppSettings.AllProfileIds)
            {
                MarkClosed(id, expected: true);
            }

            AppendLog("Close All completed.");
            return new ActionResultDto(true, "Closed all game windows.");
        });
    }

    /// <summary>
    /// Puts one open session into Screen-Rest. The request is refused while the last HUD snapshot
    /// reports the character dead. Rest settings are copied under a single lock, pushed to a Chrome
    /// session before EnterScreenRest, and the curtain then gets the card's RAM and CPU labels and
    /// the HUD snapshot.
    /// </summary>
    public async Task<ActionResultDto> RestProfileAsync(string rawProfileId)
    {
        if (!AppSettings.TryNormalizeProfileId(rawProfileId, out var id))
        {
            return new ActionResultDto(false, $"Invalid profile ID '{rawProfileId}'. Expected NC-01 through NC-12.");
        }

        return await InvokeOnUiAsync(() =>
        {
            if (!_coordinator.TryGetSession(id, out var session) || session is null)
            {
                return Task.FromResult(new ActionResultDto(false, $"Profile {id} is not open.", GetProfileCard(id)));
            }

            lock (_sync)
            {
                var lastHud = _states[id].LastHud;
                if (lastHud?.IsDead == true)
                {
                    return Task.FromResult(new ActionResultDto(false, "Cannot enter Screen-Rest while character is dead.", GetProfileCard(id)));
                }
            }

            string mode;
            string behavior;
            bool mute;
            bool hint;
            bool showCurtain;
            bool ecoQos;
            int cpuCap;
            int totalSlots;
            string displayName;
            lock (_sync)
            {
                mode = _settings.ScreenRestMode;
                behavior = _settings.ScreenRestWindowBehavior;
                mute = _settings.MuteOnScreenRest;
                hint = _settings.LowMemoryHintOnRest;
                showCurtain = _settings.ShowRestCurtainWindow;
                ecoQos = _settings.EnableWindowsEcoQosOnRest;
                cpuCap = _settings.RestCpuCapBasisPoints;
                totalSlots = _settings.ProfileCount;
                displayName = _settings.GetDisplayName(id);
            }

            // The Chrome session's rest options are set before EnterScreenRest so the call uses
            // the current curtain, window behaviour, EcoQoS and CPU-cap settings, not values from
            // when the session started.
            if (session is ChromeGameWindowSession csSettings)
            {
                csSettings.ShowCurtainWhenResting = showCurtain;
                csSettings.RestWindowBehavior = behavior;
                csSettings.EnableWindowsEcoQos = ecoQos;
                csSettings.RestCpuCapBasisPoints = cpuCap;
                csSettings.TotalProfileSlots = totalSlots;
                csSettings.UpdateDisplayName(displayName);
            }

            session.EnterScreenRest(mode, behavior, mute, hint);
            if (session is ChromeGameWindowSession chromeSession)
            {
                var card = GetProfileCard(id);
                lock (_sync)
                {
                    var snap = _states[id].LastHud;
                    chromeSession.UpdateCurtainMetrics(card.RamLabel, card.CpuLabel, snap);
                }
            }
            AppendLog($"[{id}] Entered Screen-Rest mode ({mode}).");
            return Task.FromResult(new ActionResultDto(true, $"Screen-Rest enabled for {id}", GetProfileCard(id)));
        });
    }

    /// <summary>
    /// Wakes one session and activates its window. LastForegroundUtc is refreshed so the auto-rest
    /// idle clock starts again from now.
    /// </summary>
    public async Task<ActionResultDto> WakeProfileAsync(string rawProfileId)
    {
        if (!AppSettings.TryNormalizeProfileId(rawProfileId, out var id))
        {
            return new ActionResultDto(false, $"Invalid profile ID '{rawProfileId}'. Expected NC-01 through NC-12.");
        }

        return await InvokeOnUiAsync(() =>
        {
            if (!_coordinator.TryGetSession(id, out var session) || session is null)
            {
                return Task.FromResult(new ActionResultDto(false, $"Profile {id} is not open.", GetProfileCard(id)));
            }

            lock (_sync)
            {
                _states[id].LastForegroundUtc = DateTime.UtcNow;
            }
            session.ExitScreenRest(activateWindow: true);
            AppendLog($"[{id}] Woke from Screen-Rest mode.");
            return Task.FromResult(new ActionResultDto(true, $"Restored {id}", GetProfileCard(id)));
        });
    }

    /// <summary>
    /// Rests every live session with one copy of the settings. Dead characters are skipped and
    /// counted. Sessions that are already resting get their settings and curtain refreshed but are
    /// not counted again. For example, 4 sessions with 1 dead and 1 already resting give "Rested 2"
    /// and "skipped 1".
    /// </summary>
    public async Task<ActionResultDto> RestAllAsync()
    {
        return await InvokeOnUiAsync(() =>
        {
            int restedCount = 0;
            int totalSlots;
            int skippedDeadCount = 0;

            string mode;
            string behavior;
            bool mute;
            bool hint;
            bool showCurtain;
            bool ecoQos;
            int cpuCap;
            lock (_sync)
            {
                mode = _settings.ScreenRestMode;
                behavior = _settings.ScreenRestWindowBehavior;
                mute = _settings.MuteOnScreenRest;
                hint = _settings.LowMemoryHintOnRest;
                showCurtain = _settings.ShowRestCurtainWindow;
                ecoQos = _settings.EnableWindowsEcoQosOnRest;
                cpuCap = _settings.RestCpuCapBasisPoints;
                totalSlots = _settings.ProfileCount;
            }

            foreach (var session in _coordinator.GetActiveSessions())
            {
                bool isDead;
                string displayName;
                lock (_sync)
                {
                    var lastHud = _states[session.ProfileName].LastHud;
                    isDead = lastHud?.IsDead == true;
                    displayName = _settings.GetDisplayName(session.ProfileName);
                }

                if (isDead)
                {
                    skippedDeadCount++;
                    continue;
                }

                if (session is ChromeGameWindowSession csSettings)
                {
                    csSettings.ShowCurtainWhenResting = showCurtain;
                    csSettings.RestWindowBehavior = behavior;
                    csSettings.EnableWindowsEcoQos = ecoQos;
                    csSettings.RestCpuCapBasisPoints = cpuCap;
                    csSettings.TotalProfileSlots = totalSlots;
                    csSettings.UpdateDisplayName(displayName);
                }

                if (!session.IsResting)
                {
                    session.EnterScreenRest(mode, behavior, mute, hint);
                    restedCount++;
                }

                if (session is ChromeGameWindowSession chromeSession)
                {
                    var card = GetProfileCard(session.ProfileName);
                    lock (_sync)
                    {
                        var snap = _states[session.ProfileName].LastHud;
                        chromeSession.UpdateCurtainMetrics(card.RamLabel, card.CpuLabel, snap);
                    }
                }
            }

            if (skippedDeadCount > 0)
            {
                AppendLog($"Entered Screen-Rest mode ({mode}) for {restedCount} window(s) (skipped {skippedDeadCount} dead character).");
            }
            else
            {
                AppendLog($"Entered Screen-Rest mode ({mode}) for {restedCount} window(s).");
            }
            return Task.FromResult(new ActionResultDto(true, $"Rested {restedCount} window(s)."));
        });
    }

    /// <summary>
    /// Wakes only the sessions that are resting and counts them. Each woken profile's idle clock
    /// restarts.
    /// </summary>
    public async Task<ActionResultDto> WakeAllAsync()
    {
        return await InvokeOnUiAsync(() =>
        {
            int wokenCount = 0;
            foreach (var session in _coordinator.GetActiveSessions())
            {
                if (session.IsResting)
                {
                    lock (_sync)
                    {
                        _states[session.ProfileName].LastForegroundUtc = DateTime.UtcNow;
                    }
                    session.ExitScreenRest(activateWindow: true);
                    wokenCount++;
                }
            }

            AppendLog($"Woke {wokenCount} window(s) from Screen-Rest mode.");
            return Task.FromResult(new ActionResultDto(true, $"Restored {wokenCount} window(s)."));
        });
    }

    /// <summary>
    /// Manual form of the reconcile pass. It logs even when nothing changed. When a timer pass
    /// already holds the gate the result is "Reconnected 0" and nothing is scanned.
    /// </summary>
    public async Task<ActionResultDto> ReconnectChromeWindowsAsync()
    {
        var count = await ReconcileChromeSessionsInternalAsync(logIfZero: true);
        return new ActionResultDto(true, $"Reconnected {count} Chrome window(s).");
    }

    /// <summary>
    /// One reconcile pass. It scans Chrome processes off the UI thread and refreshes the debug
    /// ports, proxy arguments and RAM use on each state. Next it reads HUD snapshots and turns them
    /// into health, death, AUTO and weight alerts. On the UI thread it then syncs existing Chrome
    /// sessions, re-attaches running ones and applies auto-wake and auto-rest. The return value
    /// counts newly attached windows, and any exception makes the pass return 0.
    /// </summary>
    private async Task<int> ReconcileChromeSessionsInternalAsync(bool logIfZero)
    {
        if (_disposed)
        {
            return 0;
        }

        try
        {
            // A zero timeout makes the gate a try-lock, so busy passes are skipped instead of
            // queued. ObjectDisposedException means Dispose already released the gate.
            if (!await _reconcileGate.WaitAsync(0))
            {
                return 0;
            }
        }
        catch (ObjectDisposedException)
        {
            return 0;
        }

        try
        {
            var discovered = await Task.Run(ScanChromeProfiles);
            // Dispose may have run during the scan, so the pass stops before touching sessions
            // that are being torn down.
            if (_disposed)
            {
                return 0;
            }

            // Sums working sets across each profile's process tree. Processes that exit between
            // the scan and the lookup throw and are skipped. For example, processes at 200, 150
            // and 50 MiB give 400 MiB. A tree with nothing readable gets no entry.
            var ramByProfile = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in discovered)
            {
                long workingSet = 0;
                foreach (var d in kvp.Value.ProcessTree)
                {
                    try
                    {
                        using var process = Process.GetProcessById(d.ProcessId);
                        workingSet += process.WorkingSet64;
                    }
                    catch
                    {
                    }
                }

                if (workingSet > 0)
                {
                    ramByProfile[kvp.Key] = Math.Round(workingSet / BytesPerMiB, 0);
                }
            }

            lock (_sync)
            {
                _lastChromeScan = discovered;

                var activeListChanged = false;
                // Any profile folder with a running Chrome process is made active again. Settings
                // are saved once, and only when at least one id was added.
                foreach (var discoveredId in discovered.Keys)
                {
                    if (_settings.EnsureProfileIdActive(discoveredId))
                    {
                        activeListChanged = true;
                    }
                }

                if (activeListChanged)
                {
                    _settings.Save(_settingsPathOverride);
                }

                // Every id is refreshed, not only discovered ones. Ids without a process lose
                // their debug port and proxy argument. A Chrome-engine profile with no RAM reading
                // is cleared to null, while a WebView2 profile keeps its last value.
                foreach (var id in AppSettings.AllProfileIds)
                {
                    if (discovered.TryGetValue(id, out var disc))
                    {
                        _states[id].ChromeDebugPort = disc.DebugPort;
                        _states[id].ChromeProxyArg = disc.ProxyServerArg;
                    }
                    else
                    {
                        _states[id].ChromeDebugPort = 0;
                        _states[id].ChromeProxyArg = null;
                    }

                    if (ramByProfile.TryGetValue(id, out var ram))
                    {
                        _states[id].ChromeRamMb = ram;
                    }
                    else if (_states[id].Engine == "chrome")
                    {
                        _states[id].ChromeRamMb = null;
                    }
                }
            }

            bool hudEnabled;
            bool autoWakeOnDeath;
            int weightThreshold;
            lock (_sync)
            {
                hudEnabled = _settings.EnableGameHudMonitor;
                autoWakeOnDeath = _settings.AutoWakeOnCharacterDeath;
                weightThreshold = _settings.WeightAlertThresholdPercent;
            }

            var hudSnapshots = new Dictionary<string, GameHudSnapshot>(StringComparer.OrdinalIgnoreCase);
            var memoryTrimTargets = new List<(string Id, int Port)>();
            // One HUD read is started per discovered profile that has a debug port, and all reads
            // are awaited afterwards, so the pass waits about as long as the slowest read rather
            // than the sum.
            if (hudEnabled && discovered.Count > 0)
            {
                var hudNow = DateTime.UtcNow;
                var hudReads = new List<(string Id, Task<GameHudSnapshot> Read)>();
                foreach (var kvp in discovered)
                {
                    if (kvp.Value.DebugPort <= 0)
                    {
                        continue;
                    }

                    hudReads.Add((kvp.Key, _hudClient.ReadHudSnapshotAsync(kvp.Value.DebugPort)));
                    lock (_sync)
                    {
                        var state = _states[kvp.Key];
                        // Schedules a memory-pressure trim for a resting profile whose last HUD
                        // was connected with the game not known offline, at most once per 300 s.
                        // The timestamp is set before the trim runs, so a failing trim is not
                        // retried on every tick.
                        if (_settings.LowMemoryHintOnRest && state.IsResting && state.LastHud?.Connected == true &&
                            state.LastHud?.GameOnline != false &&
                            hudNow - state.LastMemoryTrimUtc >= TimeSpan.FromSeconds(300))
                        {
                            state.LastMemoryTrimUtc = hudNow;
                            memoryTrimTargets.Add((kvp.Key, kvp.Value.DebugPort));
                        }
                    }
                }

                foreach (var (readId, read) in hudReads)
                {
                    try
                    {
                        // A failed read leaves no snapshot. The evaluation below then treats that
                        // profile as unreadable or not running.
                        hudSnapshots[readId] = await read;
                    }
                    catch
                    {
                    }
                }

                foreach (var (_, port) in memoryTrimTargets)
                {
                    try
                    {
                        // Trims run one after another, and failures are ignored because the trim
                        // is only a hint.
                        await _hudClient.TriggerMemoryPressureTrimAsync(port);
                    }
                    catch
                    {
                    }
                }
            }

            var profilesToAutoWake = new List<string>();
            lock (_sync)
            {
                foreach (var id in AppSettings.AllProfileIds)
                {
                    var state = _states[id];
                    // Without a snapshot there are two cases. A profile with no running process
                    // has all HUD tracking cleared. A running, open profile with a debug port and
                    // HUD monitoring on feeds null to the health monitor, and gameDisconnected is
                    // raised only on the step that turns it unhealthy, not on every unreadable
                    // tick.
                    if (!hudSnapshots.TryGetValue(id, out var hud))
                    {
                        if (!discovered.ContainsKey(id))
                        {
                            state.LastHud = null;
                            state.LastAutoOn = null;
                            state.ConsecutiveDeadSamples = 0;
                            state.DeathAlertActive = false;
                            state.WeightAlertActive = false;
                            state.HealthMonitor.Reset();
                        }
                        else if (hudEnabled && state.IsOpen && state.ChromeDebugPort > 0)
                        {
                            var unreadable = state.HealthMonitor.Observe(null);
                            if (unreadable.BecameUnhealthy)
                            {
                                RaiseAlertLocked(state, "gameDisconnected", $"HUD unreadable ({unreadable.State})");
                            }
                        }
                        continue;
                    }

                    state.LastHud = hud;
                    // Every successful snapshot is also handed to the location tracker, whose
                    // GetLocation feeds LastLocation on the card.
                    _locationTracker.Observe(id, hud);

                    var health = state.HealthMonitor.Observe(hud);
                    if (health.BecameUnhealthy)
                    {
                        RaiseAlertLocked(state, "gameDisconnected", $"Game health: {health.State}");
                    }
                    else if (health.State == "connected" && state.ActiveAlertKind == "gameDisconnected")
                    {
                        state.ActiveAlertKind = null;
                        state.ActiveAlertDetail = null;
                    }

                    // The death rules live in the static EvaluateDeathTransition, and the returned
                    // counters are written back to the state. The death alert's own toggle and the
                    // auto-wake setting decide whether an alert is raised and whether the profile
                    // is queued for waking on the UI thread.
                    var death = EvaluateDeathTransition(
                        hud,
                        state.ConsecutiveDeadSamples,
                        state.DeathAlertActive,
                        _settings.IsDeathAlertEnabled(id),
                        autoWakeOnDeath,
                        state.IsResting);
                    state.ConsecutiveDeadSamples = death.NextConsecutiveDeadSamples;
                    state.DeathAlertActive = death.NextDeathAlertActive;
                    if (death.ShouldRaiseDeathAlert)
                    {
                        RaiseDeathAlertLocked(state, hud);
                        if (death.ShouldAutoWake)
                        {
                            profilesToAutoWake.Add(id);
                        }
                    }
                    else if (death.ShouldClearDeathAlert && state.ActiveAlertKind == "characterDead")
                    {
                        state.ActiveAlertKind = null;
                        state.ActiveAlertDetail = null;
                    }

                    // AUTO and weight checks run only when the HUD was found and the game is not
                    // known to be offline, so a loading screen or logout reports neither.
                    var hudLive = hud.HudDetected && hud.GameOnline != false;

                    if (hudLive && hud.AutoOn.HasValue)
                    {
                        // An alert fires only on a change from true to false while the character
                        // is alive. For example, LastAutoOn true, then a snapshot with AutoOn
                        // false and IsDead false, raises autoStopped once. A null LastAutoOn after
                        // a reload or close keeps the first reading from alerting.
                        if (state.LastAutoOn == true && !hud.AutoOn.Value && !hud.IsDead)
                        {
                            RaiseAlertLocked(state, "autoStopped", "AUTO stopped");
                        }
                        else if (hud.AutoOn.Value && state.ActiveAlertKind == "autoStopped")
                        {
                            state.ActiveAlertKind = null;
                            state.ActiveAlertDetail = null;
                        }

                        state.LastAutoOn = hud.AutoOn.Value;
                    }

                    if (hudLive && hud.WeightPercent.HasValue)
                    {
                        // The threshold is inclusive, and WeightAlertActive latches the alert.
                        // With a threshold of 90, a reading of 90 raises weightHigh once. The
                        // alert stays latched through 95, and a later reading of 89 clears it.
                        var overweight = hud.WeightPercent.Value >= weightThreshold;
                        if (overweight && !state.WeightAlertActive)
                        {
                            state.WeightAlertActive = true;
                            RaiseAlertLocked(state, "weightHigh", $"Bag weight {hud.WeightPercent.Value}%");
                        }
                        else if (!overweight && state.WeightAlertActive)
                        {
                            state.WeightAlertActive = false;
                            if (state.ActiveAlertKind == "weightHigh")
                            {
                                state.ActiveAlertKind = null;
                                state.ActiveAlertDetail = null;
                            }
                        }
                    }
                }
            }

            var newlyReconnected = 0;
            // Session objects are WPF-bound, so this whole phase runs on the dispatcher. It reuses
            // the discovery result and the auto-wake list built above.
            await InvokeOnUiAsync(async () =>
            {
                // When no Chrome executable is found the bare name is used, so re-attached
                // sessions still get a path string.
                var chromeExe = ChromeProcessInspector.FindChromeExecutable() ?? "chrome.exe";

                foreach (var activeSession in _coordinator.GetActiveSessions())
                {
                    if (activeSession is not ChromeGameWindowSession chrome)
                    {
                        continue;
                    }

                    // A live session has three outcomes. When its process and main window were
                    // found, the no-window counter resets and the session takes the discovery
                    // data. When no process was found at all, the session is told the browser
                    // exited.
                    if (discovered.TryGetValue(chrome.ProfileName, out var found) && found.MainHwnd != IntPtr.Zero)
                    {
                        lock (_sync)
                        {
                            _states[chrome.ProfileName].ConsecutiveNoWindowScans = 0;
                        }
                        chrome.UpdateFromDiscovery(found);
                    }
                    else if (!discovered.ContainsKey(chrome.ProfileName))
                    {
                        lock (_sync)
                        {
                            _states[chrome.ProfileName].ConsecutiveNoWindowScans = 0;
                        }
                        chrome.NotifyExternalExit();
                    }
                    else
                    {
                        // When the process exists but has no main window, the counter starts only
                        // after the profile was verified once. Two scans in a row, about 5 s at
                        // the 2.5 s period, count as an exit, so a window that is briefly missing
                        // does not end the session.
                        var windowLost = false;
                        lock (_sync)
                        {
                            var state = _states[chrome.ProfileName];
                            if (state.EverVerified)
                            {
                                state.ConsecutiveNoWindowScans++;
                                windowLost = state.ConsecutiveNoWindowScans >= 2;
                            }
                        }

                        if (windowLost)
                        {
                            chrome.NotifyExternalExit();
                        }
                    }
                }

                var scanTime = DateTime.UtcNow;
                foreach (var kvp in discovered)
                {
                    var reconnectId = kvp.Key;
                    var disc = kvp.Value;
                    // Only discovered processes that have a main window and no current session are
                    // re-attached. Ids inside their reconnect hold-off are skipped until it
                    // expires.
                    if (disc.MainHwnd == IntPtr.Zero || _coordinator.IsProfileActive(reconnectId))
                    {
                        continue;
                    }

                    bool suppressed;
                    lock (_sync)
                    {
                        suppressed = scanTime < _states[reconnectId].SuppressReconnectUntilUtc;
                    }

                    if (suppressed)
                    {
                        continue;
                    }

                    int slot;
                    string gameUrl;
                    string preset;
                    string displayName;
                    string attachRestBehavior;
                    bool attachShowCurtain;
                    bool attachEcoQos;
                    int attachCpuCap;
                    bool attachHudMonitor;
                    bool attachTaskbarGrouping;
                    int attachTotalSlots;
                    GameHudSnapshot? lastHud;
                    // Settings are copied and the state is marked open and verified before the
                    // session is built. A minimized Chrome window is taken to be resting in
                    // hide-render mode, with State "Resting".
                    lock (_sync)
                    {
                        var state = _states[reconnectId];
                        slot = state.Index - 1;
                        gameUrl = _settings.GameUrl;
                        preset = _settings.WindowSizePreset;
                        displayName = _settings.GetDisplayName(reconnectId);
                        attachRestBehavior = _settings.ScreenRestWindowBehavior;
                        attachShowCurtain = _settings.ShowRestCurtainWindow;
                        attachEcoQos = _settings.EnableWindowsEcoQosOnRest;
                        attachCpuCap = _settings.RestCpuCapBasisPoints;
                        attachHudMonitor = _settings.EnableGameHudMonitor;
                        attachTaskbarGrouping = _settings.EnableTaskbarGrouping;
                        attachTotalSlots = _settings.ProfileCount;
                        lastHud = state.LastHud;
                        state.Engine = "chrome";
                        state.IsOpen = true;
                        state.EverVerified = true;
                        state.UserInitiatedClose = false;
                        state.ActiveAlertKind = null;
                        state.ActiveAlertDetail = null;
                        state.IsResting = disc.IsMinimized;
                        state.RestMode = disc.IsMinimized ? "hide-render" : null;
                        state.State = disc.IsMinimized ? "Resting" : "Running";
                    }

                    // The discovery record is passed in, so the session adopts the running process
                    // instead of launching a new one.
                    var reattached = CreateChromeSessionInstance(chromeExe, slot, reconnectId, gameUrl, preset, disc);
                    reattached.ShowCurtainWhenResting = attachShowCurtain;
                    reattached.RestWindowBehavior = attachRestBehavior;
                    reattached.EnableWindowsEcoQos = attachEcoQos;
                    reattached.RestCpuCapBasisPoints = attachCpuCap;
                    reattached.EnableHudMonitor = attachHudMonitor;
                    reattached.EnableTaskbarGrouping = attachTaskbarGrouping;
                    reattached.TotalProfileSlots = attachTotalSlots;
                    reattached.UpdateDisplayName(displayName);
                    // The Closed handler is attached before the session is handed to the
                    // coordinator, so a close during initialization still goes through
                    // HandleWindowClosed.
                    reattached.Closed += (_, _) => HandleWindowClosed(reconnectId);

                    // When the coordinator refuses the session, it is skipped and not counted as
                    // reconnected.
                    if (!_coordinator.AttachExistingSession(reattached, status => UpdateProfileStatus(reconnectId, status)))
                    {
                        continue;
                    }

                    await reattached.InitializeWindowAsync(CancellationToken.None);
                    reattached.SyncWindowTitle(lastHud?.CharacterName);
                    if (reattached.IsResting)
                    {
                        var card = GetProfileCard(reconnectId);
                        reattached.UpdateCurtainMetrics(card.RamLabel, card.CpuLabel, lastHud);
                    }

                    newlyReconnected++;
                }

                // Auto-rest and auto-wake pass. The foreground window handle is read once and
                // compared with each session's main handle.
                var foregroundHwnd = ChromeProcessInspector.GetCurrentForegroundWindow();
                var now = DateTime.UtcNow;

                int autoRestMinutes;
                string windowBehavior;
                string restMode;
                bool muteRest;
                bool memHint;
                bool showCurtain;
                bool ecoQos;
                int cpuCap;
                bool taskbarGrouping;
                lock (_sync)
                {
                    autoRestMinutes = _settings.AutoRestMinutes;
                    windowBehavior = _settings.ScreenRestWindowBehavior;
                    restMode = _settings.ScreenRestMode;
                    muteRest = _settings.MuteOnScreenRest;
                    memHint = _settings.LowMemoryHintOnRest;
                    showCurtain = _settings.ShowRestCurtainWindow;
                    ecoQos = _settings.EnableWindowsEcoQosOnRest;
                    cpuCap = _settings.RestCpuCapBasisPoints;
                    taskbarGrouping = _settings.EnableTaskbarGrouping;
                }

                foreach (var session in _coordinator.GetActiveSessions())
                {
                    var id = session.ProfileName;

                    // Chrome sessions and WebView2 windows expose their handles differently. Any
                    // other session type gets a zero handle and so never counts as foreground.
                    nint hwnd = session switch
                    {
                        ChromeGameWindowSession c => c.MainHwnd,
                        GameWindow g => g.WindowHandle,
                        _ => IntPtr.Zero
                    };

                    if (session is ChromeGameWindowSession chromeLiveSync)
                    {
                        string? charNameForTitle = null;
                        bool shouldTrim = false;
                        lock (_sync)
                        {
                            var state = _states[id];
                            charNameForTitle = state.LastHud?.CharacterName;
                            // A working-set trim on a resting Chrome session is throttled to once
                            // per 120 s. The timestamp is updated under the lock, and the trim
                            // itself runs outside it.
                            if (chromeLiveSync.IsResting && (now - state.LastWorkingSetTrimUtc) >= TimeSpan.FromSeconds(120))
                            {
                                state.LastWorkingSetTrimUtc = now;
                                shouldTrim = true;
                            }
                        }
                        // The window title follows the character name from the last HUD snapshot,
                        // and taskbar grouping is reapplied on each pass while it is enabled.
                        chromeLiveSync.SyncWindowTitle(charNameForTitle);
                        if (taskbarGrouping)
                        {
                            chromeLiveSync.EnsureTaskbarGrouped(true);
                        }
                        if (chromeLiveSync.IsResting)
                        {
                            var card = GetProfileCard(id);
                            GameHudSnapshot? hud = null;
                            lock (_sync) { hud = _states[id].LastHud; }
                            chromeLiveSync.UpdateCurtainMetrics(card.RamLabel, card.CpuLabel, hud);
                            if (shouldTrim) chromeLiveSync.TriggerPeriodicWorkingSetTrim();
                        }
                    }

                    // Profiles whose death alert asked for auto-wake are woken here. continue
                    // skips the auto-rest check, so a profile woken this way cannot be rested
                    // again in the same pass.
                    if (profilesToAutoWake.Contains(id) && session.IsResting)
                    {
                        lock (_sync)
                        {
                            _states[id].LastForegroundUtc = now;
                        }

                        session.ExitScreenRest(activateWindow: true);
                        AppendLog($"[{id}] Auto-woke from Screen-Rest because character died!");
                        continue;
                    }

                    // Being in the foreground, resting or dead resets the idle clock, so idle time
                    // counts only while a window is awake, alive and in the background. For
                    // example, with AutoRestMinutes set to 10 and auto-rest enabled for the
                    // profile, a window last in the foreground 600 s ago is rested on this pass.
                    var isForeground = hwnd != IntPtr.Zero && hwnd == foregroundHwnd;
                    var shouldAutoRest = false;

                    lock (_sync)
                    {
                        var state = _states[id];
                        if (isForeground || session.IsResting || (state.LastHud?.IsDead ?? false))
                        {
                            state.LastForegroundUtc = now;
                        }
                        else if (autoRestMinutes > 0 && _settings.IsAutoRestEnabled(id) && (now - state.LastForegroundUtc) >= TimeSpan.FromMinutes(autoRestMinutes))
                        {
                            shouldAutoRest = true;
                        }
                    }

                    if (shouldAutoRest)
                    {
                        // As with a manual rest, the current rest options and display name are
                        // pushed to the Chrome session before EnterScreenRest.
                        if (session is ChromeGameWindowSession chromeSettings)
                        {
                            chromeSettings.ShowCurtainWhenResting = showCurtain;
                            chromeSettings.RestWindowBehavior = windowBehavior;
                            chromeSettings.EnableWindowsEcoQos = ecoQos;
                            chromeSettings.RestCpuCapBasisPoints = cpuCap;
                            string displayName;
                            lock (_sync)
                            {
                                chromeSettings.TotalProfileSlots = _settings.ProfileCount;
                                displayName = _settings.GetDisplayName(id);
                            }
                            chromeSettings.UpdateDisplayName(displayName);
                        }

                        session.EnterScreenRest(restMode, windowBehavior, muteRest, memHint);
                        if (session is ChromeGameWindowSession chromeCurtain)
                        {
                            var card = GetProfileCard(id);
                            GameHudSnapshot? hud = null;
                            lock (_sync) { hud = _states[id].LastHud; }
                            chromeCurtain.UpdateCurtainMetrics(card.RamLabel, card.CpuLabel, hud);
                        }
                        AppendLog($"[{id}] Auto-rested after {autoRestMinutes} min inactive.");
                    }
                }

                lock (_sync)
                {
                    // Sessions may have rested, woken or closed during this pass, so the sampler
                    // cadence is recomputed from the new counts.
                    UpdateSamplerCadenceLocked();
                }
            });

            if (newlyReconnected > 0)
            {
                AppendLog($"Auto-reconnected {newlyReconnected} running Chrome window(s).");
            }
            else if (logIfZero)
            {
                AppendLog("Scanned running Chrome windows: all active screens are already synced.");
            }

            return newlyReconnected;
        }
        catch
        {
            return 0;
        }
        finally
        {
            try
            {
                // Release can meet a gate that Dispose already disposed, and that exception is
                // ignored.
                _reconcileGate.Release();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// Scans running Chrome processes whose profile folders sit under the configured root. The keys
    /// are profile ids, and each value carries the process tree, debug port, proxy argument and
    /// main window.
    /// </summary>
    private Dictionary<string, DiscoveredChromeProfile> ScanChromeProfiles()
        => ChromeProcessInspector.ScanManagedChromeProfiles(_chromeProfilesRoot);

    /// <summary>
    /// Applies the configured preset to one session. The grid size comes from ProfileCount. A
    /// WebView2 window is placed by WindowLayoutService and activated, while a Chrome session
    /// places and activates itself.
    /// </summary>
    private void ApplyConfiguredPresetToWindow(string profileId)
    {
        string preset;
        int totalSlots;
        lock (_sync)
        {
            preset = _settings.WindowSizePreset;
            totalSlots = _settings.ProfileCount;
        }

        if (_coordinator.TryGetSession(profileId, out var session))
        {
            if (session is GameWindow window)
            {
                WindowLayoutService.ApplyWindowPreset(window, window.SlotIndex, preset, totalSlots);
                window.ActivateWindow();
            }
            else if (session is ChromeGameWindowSession chrome)
            {
                chrome.ApplyPreset(preset, activate: true, totalProfiles: totalSlots);
            }
        }
    }

    /// <summary>
    /// Same placement as ApplyConfiguredPresetToWindow, applied to every live session after Open
    /// All.
    /// </summary>
    private void ApplyConfiguredPresetToAllOnUi()
    {
        string preset;
        int totalSlots;
        lock (_sync)
        {
            preset = _settings.WindowSizePreset;
            totalSlots = _settings.ProfileCount;
        }

        foreach (var session in _coordinator.GetActiveSessions())
        {
            if (session is GameWindow window)
            {
                WindowLayoutService.ApplyWindowPreset(window, window.SlotIndex, preset, totalSlots);
                window.ActivateWindow();
            }
            else if (session is ChromeGameWindowSession chrome)
            {
                chrome.ApplyPreset(preset, activate: true, totalProfiles: totalSlots);
            }
        }
    }

    /// <summary>
    /// Tiles live windows on the UI thread. The log line rebuilds the grid size from ProfileCount,
    /// so it matches the grid each window was placed in.
    /// </summary>
    public async Task<TileResultDto> TileWindowsAsync()
    {
        return await InvokeOnUiAsync(() =>
        {
            var result = TileActiveWindowsOnUi();

            int totalCount;
            lock (_sync)
            {
                totalCount = _settings.ProfileCount;
            }
            var (cols, rows) = WindowLayoutService.GetGridDimensionsForCount(totalCount);
            AppendLog($"Tiled {result.TiledWindows} window(s) into {cols}x{rows} grid ({result.CellWidth:F0}x{result.CellHeight:F0} DIPs).");
            return Task.FromResult(result);
        });
    }

    /// <summary>
    /// The preset is normalized before dispatching and applied to every live window. It is not
    /// saved to settings, so the next open still uses the configured preset.
    /// </summary>
    public async Task<ActionResultDto> ApplyWindowPresetToAllAsync(string preset)
    {
        var normalized = AppSettings.NormalizeWindowSizePreset(preset);

        return await InvokeOnUiAsync(() =>
        {
            int totalSlots;
            lock (_sync)
            {
                totalSlots = _settings.ProfileCount;
            }

            int appliedCount = 0;
            foreach (var session in _coordinator.GetActiveSessions())
            {
                if (session is GameWindow window)
                {
                    window.TotalProfileSlots = totalSlots;
                    WindowLayoutService.ApplyWindowPreset(window, window.SlotIndex, normalized, totalSlots);
                    window.ActivateWindow();
                    appliedCount++;
                }
                else if (session is ChromeGameWindowSession chrome)
                {
                    chrome.ApplyPreset(normalized, activate: true, totalProfiles: totalSlots);
                    appliedCount++;
                }
            }

            AppendLog($"Applied window preset '{normalized}' to {appliedCount} window(s).");
            return Task.FromResult(new ActionResultDto(true, $"Applied preset {normalized} to {appliedCount} window(s)."));
        });
    }

    /// <summary>
    /// Returns resource metrics and rate-limits full samples. A first cache check runs under _sync
    /// without the gate. After the gate is acquired the check runs again, because another caller
    /// may have just sampled. For example, with _minResourceRefreshMs at 1500 and the last sample
    /// 900 ms old, the cached sample is returned. A negative elapsed value, which means a bad
    /// timestamp, forces a new sample.
    /// </summary>
    public async Task<ResourceMetricsDto> GetResourcesAsync()
    {
        var now = Stopwatch.GetTimestamp();
        lock (_sync)
        {
            if (_lastSample is not null)
            {
                var elapsedMs = (now - _lastSampleTimestamp) * 1000.0 / Stopwatch.Frequency;
                if (elapsedMs >= 0 && elapsedMs < _minResourceRefreshMs)
                {
                    return ToMetricsDto(_lastSample);
                }
            }
        }

        // During shutdown a placeholder "Idle" result is returned instead of sampling disposed
        // services. The same placeholder covers a gate disposed while waiting.
        if (_disposed)
        {
            return new ResourceMetricsDto(
                "Idle", false, null, null, null, null, "Idle", "N/A", null, 0, 0, 0,
                new ProcessKindSummary(0, 0, 0, 0, 0), 0.0,
                "Shutting down", DateTime.UtcNow);
        }

        try
        {
            await _resourceGate.WaitAsync();
        }
        catch (ObjectDisposedException)
        {
            return new ResourceMetricsDto(
                "Idle", false, null, null, null, null, "Idle", "N/A", null, 0, 0, 0,
                new ProcessKindSummary(0, 0, 0, 0, 0), 0.0,
                "Shutting down", DateTime.UtcNow);
        }

        try
        {
            now = Stopwatch.GetTimestamp();
            lock (_sync)
            {
                if (_lastSample is not null)
                {
                    var elapsedMs = (now - _lastSampleTimestamp) * 1000.0 / Stopwatch.Frequency;
                    if (elapsedMs >= 0 && elapsedMs < _minResourceRefreshMs)
                    {
                        return ToMetricsDto(_lastSample);
                    }
                }
            }

            // WebView2 process descriptors come from the browser environment on the UI thread. Any
            // failure gives an empty list, so Chrome sampling still goes ahead.
            var webViewDescriptors = await InvokeOnUiAsync(() =>
            {
                try
                {
                    return Task.FromResult(ResourceSampler.CaptureProcessDescriptors(_browser.CurrentEnvironment));
                }
                catch
                {
                    return Task.FromResult(Array.Empty<TrackedProcessDescriptor>());
                }
            });

            var (sample, perProfileUsage) = await Task.Run(() =>
            {
                // Descriptors are merged by process id, so a process listed twice is sampled once.
                // A Chrome tree entry replaces a WebView2 entry with the same id.
                var unified = new Dictionary<int, TrackedProcessDescriptor>();
                foreach (var d in webViewDescriptors)
                {
                    unified[d.ProcessId] = d;
                }

                var discovered = ScanChromeProfiles();
                lock (_sync)
                {
                    _lastChromeScan = discovered;
                }

                foreach (var disc in discovered.Values)
                {
                    foreach (var d in disc.ProcessTree)
                    {
                        unified[d.ProcessId] = d;
                    }
                }

                var sample = _sampler.SampleDescriptors(unified.Values.ToArray());

                var individual = new Dictionary<string, (double? Ram, double? Cpu)>(StringComparer.OrdinalIgnoreCase);
                var readings = _sampler.LastPerProcessReadings;
                // Per-profile totals use only processes that have a reading from this sample. CPU
                // is summed and clamped. For example, 40.2 + 35.1 + 30.0 = 105.3 is reported as
                // 100.0. RAM is null when no process had a reading, and CPU is null when no
                // reading had a CPU value.
                foreach (var kvp in discovered)
                {
                    var id = kvp.Key;
                    var disc = kvp.Value;
                    long mem = 0;
                    double cpu = 0;
                    int count = 0;
                    int cpuCount = 0;
                    foreach (var d in disc.ProcessTree)
                    {
                        if (readings.TryGetValue(d.ProcessId, out var r))
                        {
                            mem += r.WorkingSetBytes;
                            count++;
                            if (r.CpuPercent.HasValue)
                            {
                                cpu += r.CpuPercent.Value;
                                cpuCount++;
                            }
                        }
                    }
                    double? ram = count > 0 ? Math.Round(mem / BytesPerMiB, 0) : null;
                    double? cpuVal = cpuCount > 0 ? Math.Round(Math.Clamp(cpu, 0.0, 100.0), 1) : null;
                    individual[id] = (ram, cpuVal);
                }

                return (sample, individual);
            });

            // The sample is stored together with a timestamp taken after sampling finished, so the
            // cache window counts from when the data became available.
            lock (_sync)
            {
                _lastSample = sample;
                _lastSampleTimestamp = Stopwatch.GetTimestamp();
                foreach (var id in AppSettings.AllProfileIds)
                {
                    // Profiles with a reading get fresh RAM and CPU values. Chrome-engine profiles
                    // without one are cleared, and WebView2 profiles keep their previous values.
                    if (perProfileUsage.TryGetValue(id, out var usage))
                    {
                        _states[id].ChromeRamMb = usage.Ram;
                        _states[id].ChromeCpuPercent = usage.Cpu;
                    }
                    else if (_states[id].Engine == "chrome")
                    {
                        _states[id].ChromeRamMb = null;
                        _states[id].ChromeCpuPercent = null;
                    }
                }
            }

            return ToMetricsDto(sample);
        }
        finally
        {
            try
            {
                _resourceGate.Release();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// Builds a settings snapshot under the lock. The per-profile dictionaries are copied, so
    /// callers cannot change live settings through the DTO. ChromeDetected probes for the
    /// executable each time this is called.
    /// </summary>
    public SettingsDto GetSettings()
    {
        lock (_sync)
        {
            return new SettingsDto(
                GameUrl: _settings.GameUrl,
                StaggerDelayMs: _settings.StaggerDelayMs,
                ProfileDisplayNames: new Dictionary<string, string>(_settings.ProfileDisplayNames, StringComparer.OrdinalIgnoreCase),
                UserDataFolder: _browser.UserDataFolder,
                SafeMode: _settings.SafeMode,
                GridColumns: _settings.GridColumns,
                WindowSizePreset: _settings.WindowSizePreset,
                SoundMode: _settings.SoundMode,
                ProfileHealthAlerts: new Dictionary<string, bool>(_settings.ProfileHealthAlerts, StringComparer.OrdinalIgnoreCase),
                SafeEcoModeEnabled: _settings.SafeEcoModeEnabled,
                ScreenRestMode: _settings.ScreenRestMode,
                ScreenRestWindowBehavior: _settings.ScreenRestWindowBehavior,
                MuteOnScreenRest: _settings.MuteOnScreenRest,
                LowMemoryHintOnRest: _settings.LowMemoryHintOnRest,
                BrowserEngine: _settings.BrowserEngine,
                KeepChromeWindowsOnExit: _settings.KeepChromeWindowsOnExit,
                ChromeProfilesFolder: _chromeProfilesRoot,
                ChromeDetected: ChromeProcessInspector.FindChromeExecutable() is not null,
                ShowRestCurtainWindow: _settings.ShowRestCurtainWindow,
                AutoRestMinutes: _settings.AutoRestMinutes,
                ProfileAutoRest: new Dictionary<string, bool>(_settings.ProfileAutoRest, StringComparer.OrdinalIgnoreCase),
                EnableWindowsEcoQosOnRest: _settings.EnableWindowsEcoQosOnRest,
                RestCpuCapBasisPoints: _settings.RestCpuCapBasisPoints,
                EnableGameHudMonitor: _settings.EnableGameHudMonitor,
                AutoWakeOnCharacterDeath: _settings.AutoWakeOnCharacterDeath,
                ProfileDeathAlerts: new Dictionary<string, bool>(_settings.ProfileDeathAlerts, StringComparer.OrdinalIgnoreCase),
                ProfileCount: _settings.ProfileCount,
                EnableTaskbarGrouping: _settings.EnableTaskbarGrouping,
                AutoOpenQuickSwitcher: _settings.AutoOpenQuickSwitcher,
                WeightAlertThresholdPercent: _settings.WeightAlertThresholdPercent,
                ActiveProfileIds: _settings.GetResolvedActiveProfileIds());
        }
    }

    /// <summary>
    /// Applies a partial update. Only non-null request fields change anything, and enumerated or
    /// ranged values pass through the matching Normalize helpers. Everything is saved once under
    /// the lock. Afterwards, outside the lock, renamed display names and any changed live rest
    /// settings are pushed to open sessions on the UI thread.
    /// </summary>
    public async Task<(bool Success, string? Message, SettingsDto? Data)> UpdateSettingsAsync(SettingsUpdateRequest request)
    {
        // The URL, stagger and display-name keys are validated before the lock, so a rejected
        // request changes nothing. The stagger range is inclusive: 200 and 10000 are both accepted.
        string? normalizedGameUrl = null;
        if (request.GameUrl is not null)
        {
            if (!AppSettings.TryValidateHttpsUrl(request.GameUrl, out var normalized, out var error))
            {
                return (false, error ?? "Invalid HTTPS Game URL.", null);
            }
            normalizedGameUrl = normalized;
        }

        if (request.StaggerDelayMs.HasValue && (request.StaggerDelayMs.Value < AppSettings.MinStaggerDelayMs || request.StaggerDelayMs.Value > AppSettings.MaxStaggerDelayMs))
        {
            return (false, "StaggerDelayMs must be between 200 and 10000.", null);
        }

        // FirstOrDefault stops at the first key that does not normalize, and the pattern binds it
        // for the error message. An empty or null dictionary passes.
        if (request.ProfileDisplayNames?.Keys.FirstOrDefault(k => !AppSettings.TryNormalizeProfileId(k, out _)) is { } unknownId)
        {
            return (false, $"Unknown profile ID '{unknownId}' in profileDisplayNames.", null);
        }

        var renamed = new List<(string Id, string DisplayName)>();

        lock (_sync)
        {
            if (normalizedGameUrl is not null)
            {
                _settings.GameUrl = normalizedGameUrl;
            }
            if (request.StaggerDelayMs.HasValue)
            {
                _settings.StaggerDelayMs = request.StaggerDelayMs.Value;
            }
            if (request.GridColumns.HasValue)
            {
                _settings.GridColumns = AppSettings.NormalizeGridColumns(request.GridColumns.Value);
            }
            if (request.WindowSizePreset is not null)
            {
                _settings.WindowSizePreset = AppSettings.NormalizeWindowSizePreset(request.WindowSizePreset);
            }
            if (request.SoundMode is not null)
            {
                _settings.SoundMode = AppSettings.NormalizeSoundMode(request.SoundMode);
            }
            if (request.SafeEcoModeEnabled.HasValue)
            {
                _settings.SafeEcoModeEnabled = request.SafeEcoModeEnabled.Value;
            }
            if (request.ScreenRestMode is not null)
            {
                _settings.ScreenRestMode = AppSettings.NormalizeScreenRestMode(request.ScreenRestMode);
            }
            if (request.ScreenRestWindowBehavior is not null)
            {
                _settings.ScreenRestWindowBehavior = AppSettings.NormalizeScreenRestWindowBehavior(request.ScreenRestWindowBehavior);
            }
            if (request.MuteOnScreenRest.HasValue)
            {
                _settings.MuteOnScreenRest = request.MuteOnScreenRest.Value;
            }
            if (request.LowMemoryHintOnRest.HasValue)
            {
                _settings.LowMemoryHintOnRest = request.LowMemoryHintOnRest.Value;
            }
            if (request.BrowserEngine is not null)
            {
                _settings.BrowserEngine = AppSettings.NormalizeBrowserEngine(request.BrowserEngine);
            }
            if (request.KeepChromeWindowsOnExit.HasValue)
            {
                _settings.KeepChromeWindowsOnExit = request.KeepChromeWindowsOnExit.Value;
            }
            if (request.ShowRestCurtainWindow.HasValue)
            {
                _settings.ShowRestCurtainWindow = request.ShowRestCurtainWindow.Value;
            }
            if (request.AutoRestMinutes.HasValue)
            {
                _settings.AutoRestMinutes = AppSettings.NormalizeAutoRestMinutes(request.AutoRestMinutes.Value);
            }
            if (request.EnableWindowsEcoQosOnRest.HasValue)
            {
                _settings.EnableWindowsEcoQosOnRest = request.EnableWindowsEcoQosOnRest.Value;
            }
            if (request.RestCpuCapBasisPoints.HasValue)
            {
                _settings.RestCpuCapBasisPoints = AppSettings.NormalizeRestCpuCapBasisPoints(request.RestCpuCapBasisPoints.Value);
            }
            // Turning the HUD monitor off resets every health monitor and clears only
            // gameDisconnected alerts. Other alert kinds stay until dismissed or resolved.
            if (request.EnableGameHudMonitor.HasValue)
            {
                _settings.EnableGameHudMonitor = request.EnableGameHudMonitor.Value;
                if (!request.EnableGameHudMonitor.Value)
                {
                    foreach (var state in _states.Values)
                    {
                        state.HealthMonitor.Reset();
                        if (state.ActiveAlertKind == "gameDisconnected")
                        {
                            state.ActiveAlertKind = null;
                            state.ActiveAlertDetail = null;
                        }
                    }
                }
            }
            if (request.AutoWakeOnCharacterDeath.HasValue)
            {
                _settings.AutoWakeOnCharacterDeath = request.AutoWakeOnCharacterDeath.Value;
            }
            // ProfileCount is applied only while there is no explicit active-id list. With a list
            // present the requested count is ignored without an error.
            if (request.ProfileCount.HasValue && _settings.ActiveProfileIds is null)
            {
                _settings.ProfileCount = AppSettings.NormalizeProfileCount(request.ProfileCount.Value);
            }
            if (request.EnableTaskbarGrouping.HasValue)
            {
                _settings.EnableTaskbarGrouping = request.EnableTaskbarGrouping.Value;
            }
            if (request.AutoOpenQuickSwitcher.HasValue)
            {
                _settings.AutoOpenQuickSwitcher = request.AutoOpenQuickSwitcher.Value;
            }
            if (request.WeightAlertThresholdPercent.HasValue)
            {
                _settings.WeightAlertThresholdPercent = AppSettings.NormalizeWeightAlertThreshold(request.WeightAlertThresholdPercent.Value);
            }

            // Unknown ids in the death-alert, auto-rest and health-alert maps are skipped
            // silently. Display-name keys, by contrast, were checked before the lock.
            if (request.ProfileDeathAlerts is not null)
            {
                foreach (var kvp in request.ProfileDeathAlerts)
                {
                    if (AppSettings.TryNormalizeProfileId(kvp.Key, out var pid))
                    {
                        _settings.ProfileDeathAlerts[pid] = kvp.Value;
                    }
                }
            }

            if (request.ProfileAutoRest is not null)
            {
                foreach (var kvp in request.ProfileAutoRest)
                {
                    if (AppSettings.TryNormalizeProfileId(kvp.Key, out var pid))
                    {
                        _settings.ProfileAutoRest[pid] = kvp.Value;
                    }
                }
            }

            if (request.ProfileDisplayNames is not null)
            {
                foreach (var kvp in request.ProfileDisplayNames)
                {
                    if (!AppSettings.TryNormalizeProfileId(kvp.Key, out var idKey))
                    {
                        return (false, $"Unknown profile ID '{kvp.Key}' in profileDisplayNames.", null);
                    }

                    // Each display name is sanitized with its id passed along, stored, and queued
                    // in renamed so open windows can retitle after the lock is released.
                    var clean = AppSettings.SanitizeDisplayName(kvp.Value, idKey);
                    _settings.ProfileDisplayNames[idKey] = clean;
                    renamed.Add((idKey, clean));
                }
            }

            if (request.ProfileHealthAlerts is not null)
            {
                foreach (var kvp in request.ProfileHealthAlerts)
                {
                    if (AppSettings.TryNormalizeProfileId(kvp.Key, out var idKey))
                    {
                        _settings.ProfileHealthAlerts[idKey] = kvp.Value;
                    }
                }
            }

            // One save covers every field changed above, and the cadence is recomputed because
            // SafeEcoModeEnabled may have changed.
            _settings.Save(_settingsPathOverride);
            UpdateSamplerCadenceLocked();
        }

        if (renamed.Count > 0)
        {
            await InvokeOnUiAsync(() =>
            {
                foreach (var (id, displayName) in renamed)
                {
                    if (_coordinator.TryGetSession(id, out var session))
                    {
                        if (session is GameWindow window)
                        {
                            window.UpdateDisplayName(displayName);
                        }
                        else if (session is ChromeGameWindowSession chrome)
                        {
                            chrome.UpdateDisplayName(displayName);
                        }
                    }
                }
                return Task.CompletedTask;
            });
        }

        // Live pushes happen only when a rest-related field was in the request. The values are
        // read again from settings after the save, so sessions receive the normalized values, not
        // raw request values.
        if (request.EnableWindowsEcoQosOnRest.HasValue || request.RestCpuCapBasisPoints.HasValue || request.ShowRestCurtainWindow.HasValue || request.ScreenRestWindowBehavior is not null)
        {
            bool liveEcoQos;
            int liveCpuCap;
            bool liveShowCurtain;
            string liveRestBehavior;
            lock (_sync)
            {
                liveEcoQos = _settings.EnableWindowsEcoQosOnRest;
                liveCpuCap = _settings.RestCpuCapBasisPoints;
                liveShowCurtain = _settings.ShowRestCurtainWindow;
                liveRestBehavior = _settings.ScreenRestWindowBehavior;
            }

            await InvokeOnUiAsync(() =>
            {
                foreach (var session in _coordinator.GetActiveSessions())
                {
                    if (session is ChromeGameWindowSession chromeSession)
                    {
                        // Efficiency settings (EcoQoS and CPU cap) and curtain settings are pushed
                        // separately, each only when one of its own fields changed. Resting
                        // sessions then get their curtain metrics refreshed.
                        if (request.EnableWindowsEcoQosOnRest.HasValue || request.RestCpuCapBasisPoints.HasValue)
                        {
                            chromeSession.UpdateRestEfficiencyLive(liveEcoQos, liveCpuCap);
                        }

                        if (request.ShowRestCurtainWindow.HasValue || request.ScreenRestWindowBehavior is not null)
                        {
                            chromeSession.UpdateRestCurtainLive(liveShowCurtain, liveRestBehavior);
                        }

                        if (chromeSession.IsResting)
                        {
                            var card = GetProfileCard(chromeSession.ProfileName);
                            GameHudSnapshot? hud;
                            lock (_sync)
                            {
                                hud = _states[chromeSession.ProfileName].LastHud;
                            }
                            chromeSession.UpdateCurtainMetrics(card.RamLabel, card.CpuLabel, hud);
                        }
                    }
                }
                return Task.CompletedTask;
            });
        }

        AppendLog($"Settings updated (GameUrl={_settings.GameUrl}, Stagger={_settings.StaggerDelayMs}ms).");
        return (true, null, GetSettings());
    }

    /// <summary>
    /// Sanitizes and saves one display name, then retitles the open session, if any, on the UI
    /// thread.
    /// </summary>
    public async Task<(bool Success, string? Message, ProfileCardDto? Data)> UpdateProfileDisplayNameAsync(string rawProfileId, string displayName)
    {
        if (!AppSettings.TryNormalizeProfileId(rawProfileId, out var id))
        {
            return (false, $"Invalid profile ID '{rawProfileId}'. Expected NC-01 through NC-12.", null);
        }

        var clean = AppSettings.SanitizeDisplayName(displayName, id);

        lock (_sync)
        {
            _settings.ProfileDisplayNames[id] = clean;
            _settings.Save(_settingsPathOverride);
        }

        await InvokeOnUiAsync(() =>
        {
            if (_coordinator.TryGetSession(id, out var session))
            {
                if (session is GameWindow window)
                {
                    window.UpdateDisplayName(clean);
                }
                else if (session is ChromeGameWindowSession chrome)
                {
                    chrome.UpdateDisplayName(clean);
                }
            }
            return Task.CompletedTask;
        });
        AppendLog($"[{id}] Display name updated to '{clean}'.");

        return (true, null, GetProfileCard(id));
    }

    /// <summary>
    /// Saves the per-profile toggle that RaiseAlertLocked checks before sending a notification.
    /// Alerts still appear on the card when it is off.
    /// </summary>
    public (bool Success, string? Message, ProfileCardDto? Data) UpdateProfileHealthAlert(string rawProfileId, bool enabled)
    {
        if (!AppSettings.TryNormalizeProfileId(rawProfileId, out var id))
        {
            return (false, $"Invalid profile ID '{rawProfileId}'. Expected NC-01 through NC-12.", null);
        }

        lock (_sync)
        {
            _settings.ProfileHealthAlerts[id] = enabled;
            _settings.Save(_settingsPathOverride);
        }
        return (true, null, GetProfileCard(id));
    }

    /// <summary>
    /// Saves the auto-rest toggle and restarts the idle clock. A window that was idle for an hour
    /// is therefore not rested on the very next tick after auto-rest is switched on.
    /// </summary>
    public (bool Success, string? Message, ProfileCardDto? Data) UpdateProfileAutoRest(string rawProfileId, bool enabled)
    {
        if (!AppSettings.TryNormalizeProfileId(rawProfileId, out var id))
        {
            return (false, $"Invalid profile ID '{rawProfileId}'. Expected NC-01 through NC-12.", null);
        }

        lock (_sync)
        {
            _settings.ProfileAutoRest[id] = enabled;
            _states[id].LastForegroundUtc = DateTime.UtcNow;
            _settings.Save(_settingsPathOverride);
        }
        return (true, null, GetProfileCard(id));
    }

    /// <summary>
    /// Saves the per-profile death-alert toggle, which the reconcile pass passes to
    /// EvaluateDeathTransition.
    /// </summary>
    public (bool Success, string? Message, ProfileCardDto? Data) UpdateProfileDeathAlert(string rawProfileId, bool enabled)
    {
        if (!AppSettings.TryNormalizeProfileId(rawProfileId, out var id))
        {
            return (false, $"Invalid profile ID '{rawProfileId}'. Expected NC-01 through NC-12.", null);
        }

        lock (_sync)
        {
            _settings.ProfileDeathAlerts[id] = enabled;
            _settings.Save(_settingsPathOverride);
        }
        return (true, null, GetProfileCard(id));
    }

    /// <summary>
    /// Needs a debug port recorded by a Chrome scan. Without one the message suggests a restart. An
    /// empty or whitespace JSON reply counts as a failure.
    /// </summary>
    public async Task<(bool Success, string? Message, string? Json)> InspectProfileHudAsync(string rawProfileId)
    {
        if (!AppSettings.TryNormalizeProfileId(rawProfileId, out var id))
        {
            return (false, $"Invalid profile ID '{rawProfileId}'.", null);
        }

        int debugPort;
        lock (_sync)
        {
            debugPort = _states[id].ChromeDebugPort;
        }

        if (debugPort <= 0)
        {
            return (false, $"Profile {id} does not have an active read-only HUD debug port. Click Restart once to enable HUD monitoring.", null);
        }

        var json = await _hudClient.InspectHudStructureJsonAsync(debugPort);
        if (string.IsNullOrWhiteSpace(json))
        {
            return (false, $"Unable to inspect HUD structure on {id} (port {debugPort}).", null);
        }

        return (true, null, json);
    }

    /// <summary>
    /// The custom sound and notifier members below only forward to their services.
    /// </summary>
    public Dictionary<string, bool> GetCustomSoundAvailability()
        => _soundService.GetCustomSoundAvailability();

    public (bool Success, string Message) SaveCustomSound(string kind, byte[] bytes)
        => _soundService.SaveSound(kind, bytes);

    public bool TryReadCustomSound(string kind, out byte[] bytes)
        => _soundService.TryReadSound(kind, out bytes);

    public bool ResetCustomSound(string kind)
        => _soundService.ResetSound(kind);

    public TelegramPublicStatusDto GetTelegramStatus() => _telegram.GetPublicStatus();

    public (bool Success, string Message, TelegramPublicStatusDto Data) UpdateTelegramConfig(TelegramUpdateRequest request)
        => _telegram.UpdateConfig(request);

    public Task<(bool Success, string Message)> SendTelegramTestAsync() => _telegram.SendTestMessageAsync();

    /// <summary>
    /// Logs the request and raises ShutdownRequested. Teardown itself happens in whichever
    /// subscriber handles the event and in Dispose.
    /// </summary>
    public void RequestShutdown()
    {
        AppendLog("Shutdown requested.");
        ShutdownRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? ShutdownRequested;

    public event EventHandler? QuickSwitcherRequested;

    /// <summary>
    /// Minimum age before GetResourcesAsync takes a new sample: 1500 ms normally, 4500 ms when
    /// UpdateSamplerCadenceLocked selects the resting policy.
    /// </summary>
    private double _minResourceRefreshMs = 1500;

    /// <summary>
    /// Session factory given to the coordinator. It first marks the state Starting and open, with
    /// alerts cleared, so cards show progress during the launch. The Chrome path needs a Chrome
    /// executable. When the built-in proxy is selected it fails closed: launching throws unless the
    /// forwarder is running. The WebView2 path refuses the built-in proxy, then creates, shows and
    /// places a GameWindow wired to the state callbacks.
    /// </summary>
    private async Task<IGameWindowSession> CreateAndShowGameWindowAsync(string profileId, CancellationToken cancellationToken)
    {
        int slot;
        string gameUrl;
        string displayName;
        string preset;
        bool engineIsChrome;
        lock (_sync)
        {
            slot = _states[profileId].Index - 1;
            gameUrl = _settings.GameUrl;
            displayName = _settings.GetDisplayName(profileId);
            preset = _settings.WindowSizePreset;
            engineIsChrome = string.Equals(_settings.BrowserEngine, "chrome", StringComparison.OrdinalIgnoreCase);
            _states[profileId].Engine = _settings.BrowserEngine;
            _states[profileId].State = "Starting";
            _states[profileId].DetailStatus = "Starting...";
            _states[profileId].RendererStatus = "Initializing";
            _states[profileId].IsOpen = true;
            _states[profileId].IsResting = false;
            _states[profileId].RestMode = null;
            _states[profileId].ChromeRamMb = null;
            _states[profileId].ChromeCpuPercent = null;
            _states[profileId].UserInitiatedClose = false;
            _states[profileId].ActiveAlertKind = null;
            _states[profileId].ActiveAlertDetail = null;
            // Marking the profile open changes the open and resting counts, so the cadence is
            // updated inside the same lock.
            UpdateSamplerCadenceLocked();
        }

        var storedProxy = _proxyConfig.GetStored(profileId);
        // Only a stored mode of builtin requests the forwarder. A missing entry or any other mode
        // launches without a proxy.
        var builtInProxyRequested = storedProxy is not null &&
            string.Equals(storedProxy.Mode, "builtin", StringComparison.OrdinalIgnoreCase);

        // --- Chrome Production Engine Path ---
        if (engineIsChrome)
        {
            var chromeExe = ChromeProcessInspector.FindChromeExecutable();
            if (string.IsNullOrWhiteSpace(chromeExe))
            {
                throw new InvalidOperationException("Google Chrome was not found on this PC. Please install Google Chrome or switch engine to WebView2 in Settings.");
            }

            string? builtinProxyServerUrl = null;
            if (builtInProxyRequested)
            {
                // Invalid upstream settings or a forwarder that fails to start throw, so the
                // profile never launches without its configured proxy. The coordinator's caller
                // turns the exception into an Error card.
                if (!_proxyConfig.TryBuildUpstream(profileId, out var upstream, out var upstreamError) || upstream is null)
                {
                    throw new InvalidOperationException($"Fail-closed proxy launch blocked for {profileId}: {upstreamError ?? "Invalid proxy configuration."}");
                }

                var forwarderStatus = _proxyForwarders.EnsureStarted(profileId, upstream);
                if (!forwarderStatus.Running || string.IsNullOrWhiteSpace(forwarderStatus.ProxyServerUrl))
                {
                    throw new InvalidOperationException($"Fail-closed proxy launch blocked for {profileId}: Local proxy forwarder failed to start ({forwarderStatus.LastError ?? "unknown error"}).");
                }

                builtinProxyServerUrl = forwarderStatus.ProxyServerUrl;
                AppendLog($"[{profileId}] Built-in proxy forwarder ready on 127.0.0.1:{forwarderStatus.LocalPort} -> {upstream.Type}://{upstream.Host}:{upstream.Port}");
            }

            // null for existingDiscovered means a fresh launch rather than adopting a running
            // process.
            var session = CreateChromeSessionInstance(chromeExe, slot, profileId, gameUrl, preset, null);

            session.LocalProxyServerUrl = builtinProxyServerUrl;
            lock (_sync)
            {
                session.EnableHudMonitor = _settings.EnableGameHudMonitor;
                session.EnableTaskbarGrouping = _settings.EnableTaskbarGrouping;
                // For Chrome, TotalProfileSlots is the number of resolved active ids, and
                // ChromeProxyArg starts as the forwarder URL until a scan reports the process's
                // real argument.
                session.TotalProfileSlots = _settings.GetResolvedActiveProfileIds().Length;
                _states[profileId].ChromeProxyArg = builtinProxyServerUrl;
            }
            session.UpdateDisplayName(displayName);
            // Window closes go through HandleWindowClosed, which decides whether the close counts
            // as unexpected.
            session.Closed += (_, _) => HandleWindowClosed(profileId);

            return session;
        }

        // The WebView2 engine cannot use the built-in forwarder, so a stored builtin proxy blocks
        // this path too.
        if (builtInProxyRequested)
        {
            throw new InvalidOperationException($"Fail-closed proxy launch blocked for {profileId}: Built-in Proxy requires Google Chrome engine.");
        }

        // --- WebView2 Compatibility Fallback Path ---
        var window = new GameWindow(
            await _browser.GetEnvironmentAsync(cancellationToken),
            slot,
            profileId,
            gameUrl,
            status => UpdateProfileStatus(profileId, status),
            evt =>
            {
                lock (_sync)
                {
                    _states[profileId].LastEvent = evt;
                }
                AppendLog(evt);
            },
            verified =>
            {
                // Verification marks EverVerified, so a later close that was not asked for counts
                // as unexpected. It moves Starting to Running but leaves any other state alone.
                lock (_sync)
                {
                    _states[profileId].VerifiedProfile = verified;
                    _states[profileId].EverVerified = true;
                    if (_states[profileId].State == "Starting")
                    {
                        _states[profileId].State = "Running";
                    }
                }
            },
            rendererStatus =>
            {
                // Order matters. A status starting with "Failed" becomes processFailed even if it
                // also contains "Error", and any other status containing "Error" becomes
                // navigationError. A status starting with "Active" restores Running or Resting and
                // clears the alert.
                lock (_sync)
                {
                    _states[profileId].RendererStatus = rendererStatus;
                    if (rendererStatus.StartsWith("Failed", StringComparison.OrdinalIgnoreCase))
                    {
                        _states[profileId].State = "Error";
                        RaiseAlertLocked(_states[profileId], "processFailed", rendererStatus);
                    }
                    else if (rendererStatus.Contains("Error", StringComparison.OrdinalIgnoreCase))
                    {
                        _states[profileId].State = "Error";
                        RaiseAlertLocked(_states[profileId], "navigationError", rendererStatus);
                    }
                    else if (rendererStatus.StartsWith("Active", StringComparison.OrdinalIgnoreCase))
                    {
                        _states[profileId].State = _states[profileId].IsResting ? "Resting" : "Running";
                        _states[profileId].ActiveAlertKind = null;
                        _states[profileId].ActiveAlertDetail = null;
                    }
                }
            },
            (isResting, restMode) =>
            {
                // The rest callback keeps the state in line with the window. Waking refreshes the
                // idle clock, and the detail text names the rest mode. Cadence is recomputed
                // because the resting count changed.
                lock (_sync)
                {
                    var state = _states[profileId];
                    state.IsResting = isResting;
                    state.RestMode = isResting ? restMode : null;
                    if (!isResting)
                    {
                        state.LastForegroundUtc = DateTime.UtcNow;
                    }

                    if (state.IsOpen)
                    {
                        state.State = isResting ? "Resting" : "Running";
                        state.DetailStatus = isResting
                            ? (string.Equals(restMode, "compact-visible", StringComparison.OrdinalIgnoreCase) ? "Resting (Compact Visible)" : "Resting (Hide Render)")
                            : "Page loaded (gameplay unverified)";
                    }
                    UpdateSamplerCadenceLocked();
                }
            });

        int totalSlotsWeb;
        lock (_sync)
        {
            totalSlotsWeb = _settings.ProfileCount;
        }
        window.TotalProfileSlots = totalSlotsWeb;
        window.UpdateDisplayName(displayName);
        window.Closed += (_, _) => HandleWindowClosed(profileId);
        // The window is shown before the preset is applied, and a layout too small for the slot is
        // logged as a warning without stopping the launch.
        window.Show();

        var result = WindowLayoutService.ApplyWindowPreset(window, slot, preset, totalSlotsWeb);
        window.ActivateWindow();

        if (result.IsTooSmall && result.WarningMessage is not null)
        {
            AppendLog($"LAYOUT WARNING: {result.WarningMessage}");
        }

        return window;
    }

    /// <summary>
    /// Builds a Chrome session wired to the same state record. Unlike the WebView2 callbacks,
    /// renderer status here only handles "Active" and never raises an alert, and verification moves
    /// Starting to Resting or Running depending on IsResting. A non-null existingDiscovered adopts
    /// a running process.
    /// </summary>
    private ChromeGameWindowSession CreateChromeSessionInstance(string chromeExe, int slot, string profileId, string gameUrl, string preset, DiscoveredChromeProfile? existingDiscovered)
    {
        return new ChromeGameWindowSession(
            chromeExe,
            _chromeProfilesRoot,
            slot,
            profileId,
            gameUrl,
            preset,
            status => UpdateProfileStatus(profileId, status),
            evt =>
            {
                lock (_sync)
                {
                    _states[profileId].LastEvent = evt;
                }
                AppendLog(evt);
            },
            verified =>
            {
                lock (_sync)
                {
                    _states[profileId].VerifiedProfile = verified;
                    _states[profileId].EverVerified = true;
                    if (_states[profileId].State == "Starting")
                    {
                        _states[profileId].State = _states[profileId].IsResting ? "Resting" : "Running";
                    }
                }
            },
            rendererStatus =>
            {
                lock (_sync)
                {
                    _states[profileId].RendererStatus = rendererStatus;
                    if (rendererStatus.StartsWith("Active", StringComparison.OrdinalIgnoreCase))
                    {
                        _states[profileId].State = _states[profileId].IsResting ? "Resting" : "Running";
                        _states[profileId].ActiveAlertKind = null;
                        _states[profileId].ActiveAlertDetail = null;
                    }
                }
            },
            (isResting, restMode) =>
            {
                lock (_sync)
                {
                    var state = _states[profileId];
                    state.IsResting = isResting;
                    state.RestMode = isResting ? restMode : null;
                    if (!isResting)
                    {
                        state.LastForegroundUtc = DateTime.UtcNow;
                    }

                    if (state.IsOpen)
                    {
                        state.State = isResting ? "Resting" : "Running";
                        state.DetailStatus = isResting
                            ? (string.Equals(restMode, "compact-visible", StringComparison.OrdinalIgnoreCase) ? "Resting (Compact Visible)" : "Resting (Chrome Minimized)")
                            : "Chrome window ready";
                    }
                    UpdateSamplerCadenceLocked();
                }
            },
            existingDiscovered);
    }

    /// <summary>
    /// Places each live window in its grid cell for ProfileCount slots. The returned cell size and
    /// warning come from the last window placed, or from the primary grid calculation when no
    /// window is open.
    /// </summary>
    private TileResultDto TileActiveWindowsOnUi()
    {
        int totalCount;
        lock (_sync)
        {
            totalCount = _settings.ProfileCount;
        }

        var layout = WindowLayoutService.CalculatePrimaryGrid(totalCount);
        int tiled = 0;

        foreach (var session in _coordinator.GetActiveSessions())
        {
            if (session is GameWindow window)
            {
                layout = WindowLayoutService.PlaceWindow(window, window.SlotIndex, totalCount);
                window.ActivateWindow();
                tiled++;
            }
            else if (session is ChromeGameWindowSession chrome)
            {
                layout = chrome.PlaceInGridSlot(totalCount);
                tiled++;
            }
        }

        return new TileResultDto(tiled, layout.CellWidth, layout.CellHeight, layout.IsTooSmall, layout.WarningMessage);
    }

    /// <summary>
    /// A close counts as expected when the user asked for it or when the profile was never
    /// verified. For example, a window that dies while still starting gets no unexpectedClose
    /// alert, while a verified window that vanishes does.
    /// </summary>
    private void HandleWindowClosed(string id)
    {
        bool expected;
        lock (_sync)
        {
            expected = _states[id].UserInitiatedClose || !_states[id].EverVerified;
        }

        MarkClosed(id, expected);
    }

    private void MarkUserInitiatedClose(string id)
    {
        lock (_sync)
        {
            _states[id].UserInitiatedClose = true;
        }
    }

    private void ClearAlert(string id)
    {
        lock (_sync)
        {
            _states[id].ActiveAlertKind = null;
            _states[id].ActiveAlertDetail = null;
        }
    }

    /// <summary>
    /// Caller holds _sync. The alert kind, detail and a new sequence number are always recorded on
    /// the state. A notification is sent only when health alerts are enabled for the profile, using
    /// localized text chosen by kind with a built-in fallback. An unrecognized kind sends the raw
    /// detail.
    /// </summary>
    private void RaiseAlertLocked(ProfileState state, string kind, string? detail)
    {
        state.ActiveAlertKind = kind;
        state.ActiveAlertDetail = detail;
        state.AlertSequence = ++_alertCounter;

        if (!_settings.IsHealthAlertEnabled(state.Id))
        {
            return;
        }

        var localizedDetail = kind switch
        {
            "processFailed" => LocalizationService.Current.Get("alerts.processFailed", "โปรเซสเกมล้มเหลวหรือหยุดทำงาน"),
            "navigationError" => LocalizationService.Current.Get("alerts.navigationError", "โหลดหน้าเว็บเกมไม่สำเร็จ"),
            "unexpectedClose" => LocalizationService.Current.Get("alerts.unexpectedClose", "หน้าต่างเกมปิดลงโดยไม่คาดคิด"),
            "characterDead" => LocalizationService.Current.Get("alerts.characterDead", "ตัวละครตาย! กรุณาตรวจสอบหน้าต่างเกมทันที"),
            "autoStopped" => LocalizationService.Current.Get("alerts.autoStopped", "AUTO หยุดทำงาน! กรุณาตรวจสอบหน้าต่างเกม"),
            "weightHigh" => LocalizationService.Current.Get("alerts.weightHigh", "น้ำหนักกระเป๋าสูง! กรุณาเคลียร์กระเป๋า"),
            "gameDisconnected" => LocalizationService.Current.Get("alerts.gameDisconnected", "การเชื่อมต่อเกมขาดหรือหน้าจอค้างต่อเนื่อง"),
            _ => detail
        };

        _telegram.NotifyEvent(kind, state.Id, _settings.GetDisplayName(state.Id), localizedDetail);
    }

    /// <summary>
    /// Pure death-state machine used by the reconcile pass. A death needs two dead samples in a
    /// row, except that Hp 0 with a positive MaxHp counts as two at once. For example, a first dead
    /// sample with Hp 5 gives 1 and no alert, the next gives 2 and raises it. Hp 0 of 500 raises it
    /// on the first sample. The alert fires once per death, and one alive sample resets the count
    /// and asks for the alert to be cleared.
    /// </summary>
    public static DeathTransitionResult EvaluateDeathTransition(
        GameHudSnapshot snap,
        int currentConsecutiveDeadSamples,
        bool currentDeathAlertActive,
        bool deathAlertEnabled,
        bool autoWakeOnDeath,
        bool isResting)
    {
        if (snap.IsDead)
        {
            var nextSamples = snap.Hp == 0 && snap.MaxHp > 0 ? 2 : currentConsecutiveDeadSamples + 1;

            if (nextSamples >= 2 && !currentDeathAlertActive)
            {
                var shouldRaiseAlert = deathAlertEnabled;
                // Auto-wake is requested only when the death alert is enabled, auto-wake is on and
                // the session is resting. A visible window needs no waking.
                var shouldAutoWake = deathAlertEnabled && autoWakeOnDeath && isResting;
                return new DeathTransitionResult(
                    nextSamples,
                    NextDeathAlertActive: true,
                    ShouldRaiseDeathAlert: shouldRaiseAlert,
                    ShouldAutoWake: shouldAutoWake,
                    ShouldClearDeathAlert: false);
            }

            // While still dead, the latch is kept, so the alert is not raised again on later
            // samples.
            return new DeathTransitionResult(nextSamples, currentDeathAlertActive, false, false, false);
        }

        return new DeathTransitionResult(0, false, false, false, currentDeathAlertActive);
    }

    /// <summary>
    /// Caller holds _sync. The card gets English detail text and the notifier gets localized text,
    /// both with the character name when known. The log entry is written to _logs directly and
    /// trimmed to MaxLogLines the same way AppendLog does. Whether a death alert fires at all was
    /// already decided by the per-profile death toggle in EvaluateDeathTransition.
    /// </summary>
    private void RaiseDeathAlertLocked(ProfileState state, GameHudSnapshot hud)
    {
        var detail = !string.IsNullOrWhiteSpace(hud.CharacterName)
            ? $" ({hud.CharacterName})"
            : "";
        var genericAlertMsg = "Character died" + detail;

        var alertMessage = LocalizationService.Current.Get("alerts.characterDead", "ตัวละครตาย! กรุณาตรวจสอบหน้าต่างเกมทันที") + detail;

        state.ActiveAlertKind = "characterDead";
        state.ActiveAlertDetail = genericAlertMsg;
        state.AlertSequence = ++_alertCounter;

        _telegram.NotifyEvent("characterDead", state.Id, _settings.GetDisplayName(state.Id), alertMessage);

        _logs.Enqueue($"[{DateTime.Now:HH:mm:ss}] [{state.Id}] CHARACTER DEAD ALERT{detail}!");
        while (_logs.Count > MaxLogLines)
        {
            _logs.Dequeue();
        }
    }

    /// <summary>
    /// Maps a status string from a session or the coordinator onto the state by exact match or
    /// prefix, checked in order. "Closed" must match exactly. "Starting..." gives Starting until
    /// the profile is verified, then Running. "Page loaded…" gives Running or Resting, clears
    /// alerts, and rewrites the detail to the rest mode when resting. Unmatched statuses only
    /// update DetailStatus.
    /// </summary>
    private void UpdateProfileStatus(string id, string status)
    {
        lock (_sync)
        {
            var state = _states[id];
            state.DetailStatus = status;

            if (status == "Closed")
            {
                state.State = "Closed";
                state.IsOpen = false;
                state.VerifiedProfile = "—";
                state.RendererStatus = "Stopped";
            }
            else if (status.StartsWith("ProcessFailed", StringComparison.OrdinalIgnoreCase))
            {
                state.State = "Error";
                RaiseAlertLocked(state, "processFailed", status);
            }
            else if (status.StartsWith("Navigation error", StringComparison.OrdinalIgnoreCase))
            {
                state.State = "Error";
                RaiseAlertLocked(state, "navigationError", status);
            }
            else if (status.StartsWith("Error:", StringComparison.OrdinalIgnoreCase))
            {
                state.State = "Error";
                RaiseAlertLocked(state, "processFailed", status);
            }
            else if (status.StartsWith("Starting", StringComparison.OrdinalIgnoreCase) ||
                     status.StartsWith("Preparing", StringComparison.OrdinalIgnoreCase) ||
                     status.StartsWith("Restarting", StringComparison.OrdinalIgnoreCase) ||
                     status.StartsWith("Navigating", StringComparison.OrdinalIgnoreCase) ||
                     status.StartsWith("Loading", StringComparison.OrdinalIgnoreCase))
            {
                state.State = state.VerifiedProfile != "—" ? "Running" : "Starting";
                state.IsOpen = true;
            }
            else if (status.StartsWith("Page loaded", StringComparison.OrdinalIgnoreCase) ||
                     status.StartsWith("Chrome window ready", StringComparison.OrdinalIgnoreCase) ||
                     status.StartsWith("Reconnected to running Chrome", StringComparison.OrdinalIgnoreCase))
            {
                state.State = state.IsResting ? "Resting" : "Running";
                state.IsOpen = true;
                state.ActiveAlertKind = null;
                state.ActiveAlertDetail = null;
                if (state.IsResting)
                {
                    state.DetailStatus = state.RestMode == "compact-visible"
                        ? "Resting (Compact Visible)"
                        : (state.Engine == "chrome" ? "Resting (Chrome Minimized)" : "Resting (Hide Render)");
                }
            }
        }
    }

    /// <summary>
    /// Records a failure on the card and raises the given alert kind. IsOpen follows the
    /// coordinator, so a session that still exists after the failure stays shown as open.
    /// </summary>
    private void UpdateProfileError(string id, string error, string alertKind)
    {
        lock (_sync)
        {
            var state = _states[id];
            state.State = "Error";
            state.DetailStatus = $"Error: {error}";
            state.RendererStatus = "Error";
            state.LastEvent = $"Error: {error}";
            state.IsOpen = _coordinator.IsProfileActive(id);
            RaiseAlertLocked(state, alertKind, error);
        }
    }

    /// <summary>
    /// Returns the state to closed defaults and resets the per-session flags, so the next session
    /// starts clean. An alert is raised only for a close that was not expected, on a profile that
    /// was open. Closing an already-closed profile never alerts, and an expected close clears any
    /// existing alert.
    /// </summary>
    private void MarkClosed(string id, bool expected)
    {
        lock (_sync)
        {
            var state = _states[id];
            var wasOpen = state.IsOpen;
            state.State = "Closed";
            state.DetailStatus = "Closed";
            state.VerifiedProfile = "—";
            state.RendererStatus = "Stopped";
            state.IsOpen = false;
            state.IsResting = false;
            state.RestMode = null;
            state.ChromeRamMb = null;
            state.ChromeCpuPercent = null;
            state.ChromeDebugPort = 0;
            state.ChromeProxyArg = null;
            state.LastHud = null;
            state.LastAutoOn = null;
            state.ConsecutiveDeadSamples = 0;
            state.DeathAlertActive = false;
            state.WeightAlertActive = false;
            state.LastMemoryTrimUtc = DateTime.MinValue;
            state.LastWorkingSetTrimUtc = DateTime.MinValue;
            state.HealthMonitor.Reset();
            state.UserInitiatedClose = false;
            state.EverVerified = false;
            UpdateSamplerCadenceLocked();

            if (expected)
            {
                state.ActiveAlertKind = null;
                state.ActiveAlertDetail = null;
                return;
            }

            if (wasOpen)
            {
                RaiseAlertLocked(state, "unexpectedClose", "Unexpected window close");
            }
        }
    }

    /// <summary>
    /// Takes _sync and builds the card. Monitor locks are re-entrant, so this is also safe from
    /// code that already holds _sync.
    /// </summary>
    private ProfileCardDto GetProfileCard(string id)
    {
        lock (_sync)
        {
            return BuildCardDtoLocked(_states[id]);
        }
    }

    /// <summary>
    /// Caller holds _sync. Closed profiles show "—" for CPU and RAM, WebView2 profiles show "Shared
    /// Env", and open Chrome profiles show the latest reading or "Measuring...". The HUD block
    /// appears only for open Chrome profiles with HUD monitoring on. NeedsRestartForHud is set when
    /// no debug port is known, and HudMonitorActive needs both a port and a connected snapshot.
    /// </summary>
    private ProfileCardDto BuildCardDtoLocked(ProfileState state)
    {
        var cpuLabel = state.IsOpen
            ? (state.Engine == "chrome"
                ? (state.ChromeCpuPercent.HasValue ? $"{state.ChromeCpuPercent.Value:F1}%" : "Measuring...")
                : "Shared Env")
            : "—";
        var ramLabel = state.IsOpen
            ? (state.Engine == "chrome"
                ? (state.ChromeRamMb.HasValue ? $"{state.ChromeRamMb.Value:F0} MB" : "Measuring...")
                : "Shared Env")
            : "—";

        GameHudDto? hud = null;
        if (state.IsOpen && state.Engine == "chrome" && _settings.EnableGameHudMonitor)
        {
            var debugPortAvailable = state.ChromeDebugPort > 0;
            var connected = debugPortAvailable && state.LastHud?.Connected == true;
            var snap = state.LastHud;
            hud = new GameHudDto(
                HudMonitorActive: connected,
                NeedsRestartForHud: !debugPortAvailable,
                HudDetected: snap?.HudDetected ?? false,
                CharacterName: snap?.CharacterName,
                Level: snap?.Level,
                Hp: snap?.Hp,
                MaxHp: snap?.MaxHp,
                Sp: snap?.Sp,
                MaxSp: snap?.MaxSp,
                IsDead: snap?.IsDead ?? false,
                DeathReason: snap?.DeathReason,
                SourceKind: snap?.SourceKind,
                JobName: snap?.JobName,
                JobLevel: snap?.JobLevel,
                BaseExpPercent: snap?.BaseExpPercent,
                JobExpPercent: snap?.JobExpPercent,
                WeightPercent: snap?.WeightPercent,
                Coins: snap?.Coins,
                MapName: snap?.MapName,
                Channel: snap?.Channel,
                AutoOn: snap?.AutoOn,
                AutoStateText: snap?.AutoStateText,
                StatPoints: snap?.StatPoints,
                SkillPoints: snap?.SkillPoints,
                GameOnline: snap?.GameOnline);
        }

        return new ProfileCardDto(
            Id: state.Id,
            Index: state.Index,
            DisplayName: _settings.GetDisplayName(state.Id),
            State: state.State,
            DetailStatus: LocalizationService.Current.TranslateDetailStatus(state.DetailStatus),
            VerifiedProfile: state.VerifiedProfile,
            RendererStatus: state.RendererStatus,
            LastEvent: state.LastEvent,
            IsOpen: state.IsOpen,
            CpuLabel: cpuLabel,
            RamLabel: ramLabel,
            HealthAlertEnabled: _settings.IsHealthAlertEnabled(state.Id),
            ActiveAlertKind: state.ActiveAlertKind,
            ActiveAlertDetail: state.ActiveAlertDetail,
            AlertSequence: state.AlertSequence,
            IsResting: state.IsResting,
            RestMode: state.RestMode,
            AutoRestEnabled: _settings.IsAutoRestEnabled(state.Id),
            DeathAlertEnabled: _settings.IsDeathAlertEnabled(state.Id),
            Hud: hud,
            LastLocation: _locationTracker.GetLocation(state.Id),
            HealthState: state.HealthMonitor.CurrentState,
            Proxy: _proxyConfig.BuildPublicDto(state.Id, _proxyForwarders.GetStatus(state.Id), state.IsOpen, state.ChromeProxyArg));
    }

    /// <summary>
    /// Caller holds _sync. The resting policy applies when eco mode is on or when every open window
    /// is resting. For example, 3 open and 3 resting gives a 4500 ms cache window, 3 open and 2
    /// resting gives 1500 ms. With nothing open only eco mode can select the resting policy.
    /// </summary>
    private void UpdateSamplerCadenceLocked()
    {
        var openCount = _states.Values.Count(s => s.IsOpen);
        var restingCount = _states.Values.Count(s => s.IsOpen && s.IsResting);
        var policyIsResting = _settings.SafeEcoModeEnabled || (openCount > 0 && restingCount == openCount);

        var policy = EcoPolicyService.CreatePolicy(policyIsResting);
        _sampler.SetGpuMinCollectionIntervalMs(policy.GpuMinCollectionIntervalMs);
        _minResourceRefreshMs = policyIsResting ? 4500 : 1500;
    }

    /// <summary>
    /// Converts a sample to the DTO. CPU and GPU are rounded to 2 places and memory to 0.1 MiB. GPU
    /// is reported only when its provenance is Measured, so estimated or missing GPU values come
    /// out null.
    /// </summary>
    private static ResourceMetricsDto ToMetricsDto(ResourceSample sample)
    {
        var measurementMode = sample.Quality.ToString();
        var isPartial = sample.IsPartial;
        var cpuPercent = sample.CpuPercent is null ? (double?)null : Math.Round(sample.CpuPercent.Value, 2);
        var ramMb = sample.WorkingSetBytes is null ? (double?)null : Math.Round(sample.WorkingSetBytes.Value / BytesPerMiB, 1);
        var privateMb = sample.PrivateBytes is null ? (double?)null : Math.Round(sample.PrivateBytes.Value / BytesPerMiB, 1);
        var gpuPercent = sample.GpuProvenance == MetricProvenance.Measured && sample.GpuPercent is not null
            ? Math.Round(sample.GpuPercent.Value, 2)
            : (double?)null;

        return new ResourceMetricsDto(
            measurementMode,
            isPartial,
            cpuPercent,
            ramMb,
            privateMb,
            gpuPercent,
            sample.GpuProvenance.ToString(),
            sample.GpuStatus,
            sample.GpuAdapterName,
            sample.TotalUniqueProcesses,
            sample.MeasuredProcesses,
            sample.InaccessibleProcesses,
            sample.ProcessKinds,
            Math.Round(sample.MonitorOverheadMs, 1),
            sample.Message,
            sample.TimestampUtc);
    }

    /// <summary>
    /// Time-stamps with local time, enqueues, and drops the oldest lines beyond MaxLogLines, all
    /// under _sync.
    /// </summary>
    private void AppendLog(string message)
    {
        lock (_sync)
        {
            _logs.Enqueue($"[{DateTime.Now:HH:mm:ss}] {message}");
            while (_logs.Count > MaxLogLines)
            {
                _logs.Dequeue();
            }
        }
    }

    /// <summary>
    /// On the UI thread the action runs inline and no dispatcher hop is queued. From other threads,
    /// InvokeAsync returns an operation whose result is the action's Task. The double await waits
    /// for that inner task too, so the caller resumes only after the async work ends and sees its
    /// exceptions.
    /// </summary>
    private async Task InvokeOnUiAsync(Func<Task> action)
    {
        if (_dispatcher.CheckAccess())
        {
            await action();
            return;
        }

        await await _dispatcher.InvokeAsync(action).Task;
    }

    /// <summary>
    /// Same marshalling as the non-generic overload, passing the action's result back through both
    /// awaits.
    /// </summary>
    private async Task<T> InvokeOnUiAsync<T>(Func<Task<T>> action)
    {
        if (_dispatcher.CheckAccess())
        {
            return await action();
        }

        return await await _dispatcher.InvokeAsync(action).Task;
    }

    /// <summary>
    /// Shuts down once. The timer is stopped first, and every profile is flagged as user-closed so
    /// close events raise no unexpectedClose alerts. Then, depending on KeepChromeWindowsOnExit,
    /// Chrome processes are detached and local windows closed, or all sessions are closed,
    /// synchronously on the UI thread. Errors there are swallowed so the disposals below still run.
    /// A reconcile pass or sampler still in flight handles ObjectDisposedException from the gates.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        try { _chromeReconcileTimer.Dispose(); } catch { }
        try
        {
            bool keepChrome;
            lock (_sync)
            {
                keepChrome = _settings.KeepChromeWindowsOnExit;
            }

            foreach (var id in AppSettings.AllProfileIds)
            {
                MarkUserInitiatedClose(id);
            }

            Action shutdownAction = keepChrome
                ? () => _coordinator.DetachChromeAndCloseLocal()
                : () => _coordinator.CloseAll();

            if (_dispatcher.CheckAccess())
            {
                shutdownAction();
            }
            else
            {
                _dispatcher.Invoke(shutdownAction);
            }
        }
        catch
        {
        }

        _reconcileGate.Dispose();
        _resourceGate.Dispose();
        _proxyForwarders.Dispose();
        _hudClient.Dispose();
        _telegram.Dispose();
        _sampler.Dispose();
        _browser.Dispose();
    }

    /// <summary>
    /// Mutable per-profile record behind each card, one per id for the controller's lifetime. The
    /// controller reads and writes its fields inside lock (_sync) blocks.
    /// </summary>
    private sealed class ProfileState
    {
        public string Id { get; init; } = string.Empty;

        public int Index { get; init; }

        public bool IsOpen { get; set; }

        public bool IsResting { get; set; }

        public string? RestMode { get; set; }

        public double? ChromeRamMb { get; set; }

        public double? ChromeCpuPercent { get; set; }

        /// <summary>
        /// 0 means no debug port is known. HUD reads, HUD inspection and Chrome reloads depend on a
        /// positive value.
        /// </summary>
        public int ChromeDebugPort { get; set; }

        public string? ChromeProxyArg { get; set; }

        public GameHudSnapshot? LastHud { get; set; }

        /// <summary>
        /// Dead HUD samples in a row. EvaluateDeathTransition raises the death alert at 2.
        /// </summary>
        public int ConsecutiveDeadSamples { get; set; }

        /// <summary>
        /// Latched once a death is confirmed, and cleared by the first alive sample, so each death
        /// alerts once.
        /// </summary>
        public bool DeathAlertActive { get; set; }

        /// <summary>
        /// AUTO state from the last live snapshot. null means no baseline yet, which keeps the
        /// first reading from raising autoStopped.
        /// </summary>
        public bool? LastAutoOn { get; set; }

        public bool WeightAlertActive { get; set; }

        /// <summary>
        /// Scans in a row where the Chrome process was found without a main window. Two of these
        /// end the session, but only for a verified profile.
        /// </summary>
        public int ConsecutiveNoWindowScans { get; set; }

        /// <summary>
        /// Set before closes the user or the controller asked for, so HandleWindowClosed treats
        /// them as expected.
        /// </summary>
        public bool UserInitiatedClose { get; set; }

        /// <summary>
        /// Set once the session reports a verified profile. A close before that is treated as a
        /// startup failure, not an unexpected close.
        /// </summary>
        public bool EverVerified { get; set; }

        public string State { get; set; } = "Closed";

        public string DetailStatus { get; set; } = "Closed";

        /// <summary>
        /// "—" is the unverified sentinel. UpdateProfileStatus compares against it to choose
        /// Starting or Running.
        /// </summary>
        public string VerifiedProfile { get; set; } = "—";

        public string RendererStatus { get; set; } = "Stopped";

        public string LastEvent { get; set; } = "Ready";

        /// <summary>
        /// Defaults to chrome until the constructor, a launch or a re-attach sets the engine.
        /// Labels and metric clearing check this value.
        /// </summary>
        public string Engine { get; set; } = "chrome";

        public string? ActiveAlertKind { get; set; }

        public string? ActiveAlertDetail { get; set; }

        /// <summary>
        /// Copied from _alertCounter when an alert is raised, and shown on the card.
        /// </summary>
        public long AlertSequence { get; set; }

        public DateTime LastMemoryTrimUtc { get; set; } = DateTime.MinValue;

        public DateTime LastWorkingSetTrimUtc { get; set; } = DateTime.MinValue;

        public SessionHealthMonitor HealthMonitor { get; } = new();

        /// <summary>
        /// Start of the auto-rest idle clock. Foreground, resting or dead windows refresh it on
        /// every reconcile pass.
        /// </summary>
        public DateTime LastForegroundUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Reconcile passes skip re-attaching this profile until the clock passes this time.
        /// MinValue means no hold-off.
        /// </summary>
        public DateTime SuppressReconnectUntilUtc { get; set; } = DateTime.MinValue;
    }
}
