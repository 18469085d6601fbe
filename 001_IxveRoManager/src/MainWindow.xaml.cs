/*
 * Runs the manager's main window: it builds a fixed set of profile rows and sends open, restart
 * and close clicks through one shared lifecycle coordinator, handing it
 * CreateAndShowGameWindowAsync as the factory that creates, shows and places each game window.
 * Every launch first goes through TryCommitSettings, so the URL and stagger delay are validated
 * and saved before any window opens. A dispatcher timer samples resources on each tick, records
 * each sample in the stats tracker and refreshes the readouts and the session summary line. The
 * current eco policy snapshot is shared state: it sets the timer's interval and priority, the GPU
 * collection interval, idle skipping, the minimum stagger and the log length, and changing it
 * rebuilds the timer. Closing the window stops the timer, closes all sessions and then disposes
 * the sampler and browser service.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using IxveRo.Manager.Configuration;
using IxveRo.Manager.Models;
using IxveRo.Manager.Services;
using IxveRo.Manager.Windows;
using MessageBox = System.Windows.MessageBox;

namespace IxveRo.Manager;

public partial class MainWindow : Window
{
    /// <summary>
    /// Number of rows built and of grid slots used for layout; row Index runs from 1 to this value
    /// and maps to slot Index - 1.
    /// </summary>
    private const int ProfileCount = 6;
    private readonly AppSettings _settings;
    private readonly BrowserEnvironmentService _browser = new();
    private readonly ResourceSampler _sampler = new();
    private readonly BenchmarkStatsTracker _stats = new();
    /// <summary>
    /// Assigned in the constructor before ApplyEcoPolicy reads IsEnabled on it, and replaced on
    /// every policy change, so always go through this field rather than keeping a reference to an
    /// earlier timer.
    /// </summary>
    private DispatcherTimer _timer = null!;
    private readonly ProfileLifecycleCoordinator _coordinator = new();
    /// <summary>
    /// Bound to ProfilesGrid; _profileLookup holds the same row objects, so a status set through
    /// the lookup shows in the grid.
    /// </summary>
    private readonly ObservableCollection<ProfileRow> _profiles = [];
    private readonly ObservableCollection<BenchmarkHistoryEntry> _benchmarkHistory = [];
    private readonly Dictionary<string, ProfileRow> _profileLookup = new(StringComparer.Ordinal);
    /// <summary>
    /// Rolling log buffer whose length AppendLog caps; the text box is rebuilt from it on each
    /// append.
    /// </summary>
    private readonly Queue<string> _logLines = [];

    // Active policy snapshot — refreshed when Eco mode toggle changes.
    private EcoPolicySnapshot _ecoPolicy;
    /// <summary>
    /// Last summary text written to the UI, used to skip identical redraws; setting it to null
    /// forces the next write.
    /// </summary>
    private string? _lastStatsLine;
    /// <summary>
    /// Makes EcoMode_Changed return if the check box raises its change event while the constructor
    /// sets IsChecked, so loading settings does not persist them straight back.
    /// </summary>
    private bool _initializingUi = true;

    public MainWindow()
    {
        InitializeComponent();
        _settings = AppSettings.Load();
        // Created before the timer because BuildMonitorTimer reads the interval and priority from
        // it.
        _ecoPolicy = EcoPolicyService.CreatePolicy(_settings.SafeEcoModeEnabled);

        UrlBox.Text = _settings.GameUrl;
        StaggerBox.Text = _settings.StaggerDelayMs.ToString();
        EcoModeCheckBox.IsChecked = _settings.SafeEcoModeEnabled;

        for (var i = 1; i <= ProfileCount; i++)
        {
            // Names are zero-padded to two digits: i = 1 gives "NC-01" and i = 6 gives "NC-06".
            var row = new ProfileRow(i, $"NC-{i:00}");
            _profiles.Add(row);
            _profileLookup[row.Name] = row;
        }
        ProfilesGrid.ItemsSource = _profiles;
        ProfilesGrid.SelectedIndex = 0;
        BenchmarkHistoryGrid.ItemsSource = _benchmarkHistory;

        // Order matters: the timer must exist before ApplyEcoPolicy checks IsEnabled. Because it
        // is not running yet, ApplyEcoPolicy replaces it without starting it, and the Start call
        // below starts the replacement.
        _timer = BuildMonitorTimer(_ecoPolicy);
        ApplyEcoPolicy(_ecoPolicy, persist: false);
        _timer.Start();

        _initializingUi = false;
        AppendLog($"Manager V0.2 initialized ({_ecoPolicy.ModeLabel}). Shared WebView2 UDF: {_browser.UserDataFolder}");

        // Computes the grid only to warn early that the screen is too small for all slots; no
        // window is placed here.
        var initialLayout = WindowLayoutService.CalculatePrimaryGrid(ProfileCount);
        if (initialLayout.IsTooSmall && initialLayout.WarningMessage is not null)
        {
            AppendLog($"LAYOUT WARNING: {initialLayout.WarningMessage}");
        }
    }

    private DispatcherTimer BuildMonitorTimer(EcoPolicySnapshot policy)
    {
        // Under the eco policy, ticks can run at Background priority, which sits below input and
        // rendering work.
        var priority = policy.UseBackgroundUiTimerPriority
            ? DispatcherPriority.Background
            : DispatcherPriority.Normal;

        var timer = new DispatcherTimer(priority)
        {
            Interval = TimeSpan.FromSeconds(policy.ResourceSampleIntervalSeconds)
        };
        // DispatcherTimer ticks run on the UI thread, so sampling happens synchronously there and
        // can touch the text blocks directly.
        timer.Tick += (_, _) => RefreshResources();
        return timer;
    }

    private void ApplyEcoPolicy(EcoPolicySnapshot policy, bool persist)
    {
        _ecoPolicy = policy;
        _sampler.SetGpuMinCollectionIntervalMs(policy.GpuMinCollectionIntervalMs);

        // Rebuild timer to adjust interval + dispatcher priority.
        var wasRunning = _timer.IsEnabled;
        _timer.Stop();
        _timer = BuildMonitorTimer(policy);
        if (wasRunning)
        {
            _timer.Start();
        }

        ModeBadgeText.Text = policy.ModeLabel;
        PolicyNoteText.Text = policy.PolicyDescription;

        // Only user-driven changes persist: the eco flag and the sample interval are written and
        // saved, while the constructor passes false.
        if (persist)
        {
            _settings.SafeEcoModeEnabled = policy.SafeEcoModeEnabled;
            _settings.SampleIntervalSeconds = policy.ResourceSampleIntervalSeconds;
            _settings.Save();
        }
    }

    private void EcoMode_Changed(object sender, RoutedEventArgs e)
    {
        if (_initializingUi)
            return;

        // IsChecked is nullable; an indeterminate (null) state counts as off.
        var enabled = EcoModeCheckBox.IsChecked == true;
        var policy = EcoPolicyService.CreatePolicy(enabled);
        ApplyEcoPolicy(policy, persist: true);
        AppendLog($"Policy switched -> {policy.ModeLabel} (Sampler={policy.ResourceSampleIntervalSeconds}s, GPU PDH>={policy.GpuMinCollectionIntervalMs}ms).");
    }

    /// <summary>
    /// Checks the URL first and then the stagger delay; on the first failure it shows a warning and
    /// returns false without touching _settings. Both values are stored and saved only after both
    /// pass.
    /// </summary>
    private bool TryCommitSettings()
    {
        if (!AppSettings.TryValidateHttpsUrl(UrlBox.Text, out var normalizedUrl, out var error))
        {
            MessageBox.Show(this, error ?? "Enter a full HTTPS game URL.", "Invalid URL", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // The text is trimmed and the bounds are inclusive, so " 500 " is accepted as 500, while a
        // value below MinStaggerDelayMs or above MaxStaggerDelayMs is rejected.
        if (!int.TryParse(StaggerBox.Text.Trim(), out var stagger) || stagger is < AppSettings.MinStaggerDelayMs or > AppSettings.MaxStaggerDelayMs)
        {
            MessageBox.Show(this, "Enter a stagger delay between 200 and 10000 ms.", "Invalid Stagger Delay", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        _settings.GameUrl = normalizedUrl;
        _settings.StaggerDelayMs = stagger;
        UrlBox.Text = normalizedUrl; // Show the normalized URL.
        StaggerBox.Text = stagger.ToString();
        _settings.Save();
        return true;
    }

    private async Task<IGameWindowSession?> CreateAndShowGameWindowAsync(string profileName, System.Threading.CancellationToken cancellationToken)
    {
        // The Dictionary indexer throws KeyNotFoundException for a name that was never built as a
        // row.
        var row = _profileLookup[profileName];
        var environment = await _browser.GetEnvironmentAsync(cancellationToken);
        var window = new GameWindow(
            environment,
            row.Index - 1,
            row.Name,
            _settings.GameUrl,
            status =>
            {
                row.Status = status;
                // A "Closed" status also clears the verified profile and renderer state, so a
                // closed row does not keep showing data from the finished session.
                if (status == "Closed")
                {
                    row.VerifiedProfile = "—";
                    row.RendererStatus = "Stopped";
                }
            },
            evt =>
            {
                row.LastEvent = evt;
                AppendLog(evt);
            },
            verified => row.VerifiedProfile = verified,
            rendererStatus => row.RendererStatus = rendererStatus);
        // The window is shown before PlaceWindow runs, so placement applies to a window that
        // already exists on screen.
        window.Show();
        var layout = WindowLayoutService.PlaceWindow(window, row.Index - 1, ProfileCount);
        if (layout.IsTooSmall && layout.WarningMessage is not null)
        {
            AppendLog($"LAYOUT WARNING: {layout.WarningMessage}");
        }
        return window;
    }

    private async void OpenAll_Click(object sender, RoutedEventArgs e)
    {
        // Returns early if a staggered launch is already running, and the button stays disabled
        // until the finally block, which prevents overlapping batches. There is no catch here, so
        // an exception from the coordinator leaves this handler after the button is re-enabled.
        if (_coordinator.IsOpenAllRunning || !TryCommitSettings()) return;

        OpenAllButton.IsEnabled = false;
        // Under Eco Mode the stagger delay is at least the policy's recommended value.
        var stagger = _ecoPolicy.SafeEcoModeEnabled
            ? Math.Max(_settings.StaggerDelayMs, _ecoPolicy.RecommendedStaggerDelayMs)
            : _settings.StaggerDelayMs;
        AppendLog($"Starting staggered launch for all {ProfileCount} profiles ({stagger} ms stagger, {_ecoPolicy.ModeLabel}).");
        try
        {
            var profileNames = _profiles.Select(p => p.Name).ToArray();
            await _coordinator.OpenAllStaggeredAsync(
                profileNames,
                stagger,
                CreateAndShowGameWindowAsync,
                (name, status) =>
                {
                    // Status reports for names not in the lookup are ignored. A status starting
                    // with "Error:" also marks the renderer column and writes the status to the
                    // log.
                    if (_profileLookup.TryGetValue(name, out var row))
                    {
                        row.Status = status;
                        if (status.StartsWith("Error:", StringComparison.Ordinal))
                        {
                            row.RendererStatus = "Startup Error";
                            AppendLog($"[{name}] {status}");
                        }
                    }
                });
            // Tiles once after the whole batch has been awaited.
            TileWindows();
        }
        finally
        {
            OpenAllButton.IsEnabled = true;
        }
    }

    private async void OpenSelected_Click(object sender, RoutedEventArgs e)
    {
        // Settings are committed before the selection is checked, so they are saved even when no
        // row is selected.
        if (!TryCommitSettings()) return;
        if (ProfilesGrid.SelectedItem is not ProfileRow profile) return;
        try
        {
            await _coordinator.OpenProfileAsync(
                profile.Name,
                ct => CreateAndShowGameWindowAsync(profile.Name, ct),
                status => profile.Status = status);
            TileWindows();
        }
        catch (Exception ex)
        {
            // Any exception from the open path marks the row and logs the message instead of
            // leaving this async void handler.
            profile.RendererStatus = "Startup Error";
            AppendLog($"[{profile.Name}] Startup failed: {ex.Message}");
        }
    }

    private async void RestartSelected_Click(object sender, RoutedEventArgs e)
    {
        if (!TryCommitSettings()) return;
        if (ProfilesGrid.SelectedItem is not ProfileRow profile) return;
        AppendLog($"[{profile.Name}] Independent restart requested.");
        try
        {
            // Same flow as opening, but through RestartProfileAsync, with a separate error label
            // on failure.
            await _coordinator.RestartProfileAsync(
                profile.Name,
                ct => CreateAndShowGameWindowAsync(profile.Name, ct),
                status => profile.Status = status);
            TileWindows();
        }
        catch (Exception ex)
        {
            profile.RendererStatus = "Restart Error";
            AppendLog($"[{profile.Name}] Restart failed: {ex.Message}");
        }
    }

    private void CloseSelected_Click(object sender, RoutedEventArgs e)
    {
        // Logs only when CloseProfile returns true.
        if (ProfilesGrid.SelectedItem is ProfileRow profile && _coordinator.CloseProfile(profile.Name))
            AppendLog($"[{profile.Name}] Closed independently.");
    }

    private void CloseAll_Click(object sender, RoutedEventArgs e)
    {
        _coordinator.CloseAll();
        AppendLog("Close All requested; pending launches cancelled and active windows closed.");
    }

    private void Tile_Click(object sender, RoutedEventArgs e) => TileWindows();

    /// <summary>
    /// Places only sessions that are GameWindow instances, each in its own SlotIndex. The warning
    /// comes from the last placed layout and is logged at most once per call; with no active
    /// sessions nothing is logged.
    /// </summary>
    private void TileWindows()
    {
        GridLayoutResult? lastLayout = null;
        foreach (var session in _coordinator.GetActiveSessions())
        {
            if (session is GameWindow window)
            {
                lastLayout = WindowLayoutService.PlaceWindow(window, window.SlotIndex, ProfileCount);
            }
        }
        if (lastLayout is not null && lastLayout.IsTooSmall && lastLayout.WarningMessage is not null)
        {
            AppendLog($"LAYOUT WARNING: {lastLayout.WarningMessage}");
        }
    }

    private void ResetStats_Click(object sender, RoutedEventArgs e)
    {
        // Clears both the tracker and the sampler, and nulls the cached line so UpdateStatsDisplay
        // rewrites the summary even if the text matches.
        _stats.Reset();
        _sampler.Reset();
        _lastStatsLine = null;
        UpdateStatsDisplay();
        AppendLog("Benchmark session statistics reset.");
    }

    private void SaveHistory_Click(object sender, RoutedEventArgs e)
    {
        if (_stats.TotalRecordedSamples == 0)
        {
            MessageBox.Show(this, "No samples collected yet to record in Benchmark History.", "Benchmark History", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Marks the entry as not exported in the CSV column.
        RecordHistorySnapshot("(not exported)");
        AppendLog("Saved current benchmark summary to Benchmark History.");
    }

    private void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        if (_stats.TotalRecordedSamples == 0)
        {
            MessageBox.Show(this, "No resource samples have been collected yet.", "Export Benchmark CSV", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        try
        {
            var modeLabel = _ecoPolicy.SafeEcoModeEnabled ? "eco" : "baseline";
            // The file prefix carries the mode and the window count; for example, eco mode with 3
            // active windows gives "benchmark-eco-3win". A failed export is only logged and adds
            // no history entry, because RecordHistorySnapshot runs after ExportCsv returns.
            var path = _stats.ExportCsv(AppSettings.BenchmarksDirectory, $"benchmark-{modeLabel}-{_coordinator.ActiveCount}win");
            RecordHistorySnapshot(Path.GetFileName(path));
            AppendLog($"Benchmark CSV exported: {path}");
        }
        catch (Exception ex)
        {
            AppendLog($"CSV export failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Takes a summary at the moment of the call and inserts it at index 0, so the newest entry
    /// appears first. Each missing metric shows as "N/A".
    /// </summary>
    private void RecordHistorySnapshot(string csvFileName)
    {
        var summary = _stats.GetSummary();
        var timestamp = DateTime.Now.ToString("HH:mm:ss");
        var cpuText = summary.CpuPercent is { } cpu ? $"{cpu.Average:F1}% / {cpu.Peak:F1}%" : "N/A";
        var wsText = summary.WorkingSetMb is { } ws ? $"{ws.Average:F0} / {ws.Peak:F0} MB" : "N/A";
        // The section format prints a sign on non-zero deltas; for example, 12.34 gives "+12.3
        // MB".
        var growthText = summary.MemoryGrowth is { } growth ? $"{growth.DeltaMb:+0.0;-0.0;0.0} MB" : "N/A";
        var gpuText = summary.GpuPercent is { } gpu ? $"{gpu.Average:F1}% / {gpu.Peak:F1}%" : "N/A";
        var mode = _ecoPolicy.SafeEcoModeEnabled ? "Safe Eco" : "Baseline";

        _benchmarkHistory.Insert(0, new BenchmarkHistoryEntry(
            timestamp,
            mode,
            _coordinator.ActiveCount,
            summary.CompleteSamples,
            cpuText,
            wsText,
            growthText,
            gpuText,
            summary.PeakProcessCount,
            csvFileName));
    }

    private void RefreshResources()
    {
        // Skip sampling entirely when there is no WebView environment and no active window.
        if (_ecoPolicy.SkipGpuQueryWhenIdle && _browser.CurrentEnvironment is null && _coordinator.ActiveCount == 0)
        {
            return;
        }

        var sample = _sampler.Sample(_browser.CurrentEnvironment);
        _stats.Record(sample);

        // Partial samples are still recorded and displayed, but tagged so they are not read as
        // complete.
        var partialTag = sample.IsPartial ? "PARTIAL " : string.Empty;
        CpuText.Text = sample.CpuPercent is { } cpu ? $"CPU: {partialTag}{cpu:F1}%" : "CPU: N/A";
        // Bytes are converted to MB by dividing by 1024 twice; for example, 524288000 bytes gives
        // "500 MB".
        RamText.Text = sample.WorkingSetBytes is { } ws ? $"Working Set: {partialTag}{ws / 1024.0 / 1024.0:F0} MB" : "Working Set: N/A";
        PrivateText.Text = sample.PrivateBytes is { } pb ? $"Private Bytes: {partialTag}{pb / 1024.0 / 1024.0:F0} MB" : "Private Bytes: N/A";

        // A GPU percentage is shown only when the sample marks it as Measured; otherwise the
        // status text stands alone.
        GpuText.Text = sample.GpuProvenance == MetricProvenance.Measured && sample.GpuPercent is { } gpu
            ? $"GPU: {gpu:F1}% [{sample.GpuStatus}]"
            : $"GPU: {sample.GpuStatus}";

        ProcessText.Text = sample.TotalUniqueProcesses > 0
            ? $"Processes: {sample.TotalUniqueProcesses} ({sample.ProcessKinds.ToDisplayString()})"
            : "Processes: 0";

        OverheadText.Text = $"Monitor: {sample.MonitorOverheadMs:F1} ms ({_ecoPolicy.ResourceSampleIntervalSeconds}s)";
        MonitorStatusText.Text = sample.Message;
        UpdateStatsDisplay();
    }

    private void UpdateStatsDisplay()
    {
        var summary = _stats.GetSummary();
        var cpu = summary.CpuPercent is { } c
            ? $"Avg {c.Average:F1}% / P95 {c.P95:F1}% / Peak {c.Peak:F1}%"
            : "N/A";
        var ws = summary.WorkingSetMb is { } m
            ? $"Avg {m.Average:F0} MB / P95 {m.P95:F0} MB / Peak {m.Peak:F0} MB"
            : "N/A";
        var growth = summary.MemoryGrowth is { } g
            ? $"{g.DeltaMb:+0.0;-0.0;0.0} MB"
            : "N/A";
        var gpu = summary.GpuPercent is { } p
            ? $"Avg {p.Average:F1}% / P95 {p.P95:F1}% / Peak {p.Peak:F1}%"
            : "N/A";

        var line = $"Session stats: n={summary.CompleteSamples} ({summary.PartialSamples} partial) | " +
                   $"CPU: {cpu} | WS: {ws} (Δ {growth}) | GPU: {gpu} | Peak PIDs: {summary.PeakProcessCount}";

        // Assigns Text only when the line changes, so unchanged ticks do not update the text
        // block.
        if (!string.Equals(_lastStatsLine, line, StringComparison.Ordinal))
        {
            _lastStatsLine = line;
            StatsSummaryText.Text = line;
        }
    }

    private void AppendLog(string message)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";

        _logLines.Enqueue(line);
        // The cap never drops below 40 lines, whatever the policy asks; older lines are removed
        // from the front.
        var maxLines = Math.Max(40, _ecoPolicy.MaxDiagnosticLogLines);
        while (_logLines.Count > maxLines)
        {
            _logLines.Dequeue();
        }

        EventLogBox.Text = string.Join(Environment.NewLine, _logLines);
        EventLogBox.ScrollToEnd();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Teardown order: the timer stops first so no tick samples during teardown, and sessions
        // close before the sampler and browser service are disposed.
        _timer.Stop();
        _coordinator.CloseAll();
        _sampler.Dispose();
        _browser.Dispose();
        base.OnClosed(e);
    }
}
