/*
 * Samples CPU and memory for the processes a WebView2 environment reports, and adds GPU
 * utilization when a GpuMetricsSampler is present. Sample turns the environment's process infos
 * into PID/kind descriptors, or callers pass descriptors straight to SampleDescriptors. Both paths
 * reach SampleDescriptorsInternal, which removes duplicate PIDs, counts kinds, reads each process
 * through the metrics provider, and turns processor-time deltas since the previous tick into CPU
 * percent. The _previous map carries those baselines between calls, so a process shows CPU only
 * from its second measured tick. Reset, a null environment, an empty process set and any thrown
 * exception all clear that state.
 */
using IxveRo.Manager.Models;
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;

namespace IxveRo.Manager.Services;

/// <summary>
/// Aggregates CPU and memory metrics for processes belonging to the shared WebView2
/// environment, enriched with per-PID readings and GPU utilization when available.
/// <para>
/// Enumeration, exact unique PID aggregation, per-PID readings, monotonic CPU deltas,
/// and partial/baseline/complete telemetry quality are collected in one tick.
/// </para>
/// </summary>
public sealed class ResourceSampler : IDisposable
{
    /// <summary>
    /// Used as the GPU status when there is no GPU sampler, when its result has no status message,
    /// and on the exception path.
    /// </summary>
    public const string DefaultGpuUnavailableMessage = "N/A (GPU Engine sampler unavailable)";

    private readonly IProcessMetricsProvider _metricsProvider;
    private readonly GpuMetricsSampler _gpuSampler;
    /// <summary>
    /// Only when true does Dispose dispose _gpuSampler; the parameterless constructor passes true.
    /// </summary>
    private readonly bool _ownsGpuSampler;
    private readonly Func<long> _getMonotonicTimestamp;
    /// <summary>
    /// Stored as a double so the elapsed-seconds division in the CPU math is floating point.
    /// </summary>
    private readonly double _monotonicTicksPerSecond;
    private readonly Func<DateTime> _getUtcNow;
    private readonly int _logicalProcessorCount;

    /// <summary>
    /// Per-PID readings from the most recent sample tick. Empty before the first tick.
    /// </summary>
    public IReadOnlyDictionary<int, PerProcessReading> LastPerProcessReadings => _lastPerProcessReadings;

    /// <summary>
    /// Production wiring: Stopwatch ticks serve as the monotonic clock, the machine's processor
    /// count is used, and this instance creates and owns its GPU sampler.
    /// </summary>
    public ResourceSampler()
        : this(
            new WindowsProcessMetricsProvider(),
            Stopwatch.GetTimestamp,
            Stopwatch.Frequency,
            () => DateTime.UtcNow,
            Environment.ProcessorCount,
            new GpuMetricsSampler(),
            ownsGpuSampler: true)
    {
    }

    /// <summary>
    /// Builds an instance with no GPU sampler, so every sample reports DefaultGpuUnavailableMessage
    /// and Unavailable GPU provenance.
    /// </summary>
    public ResourceSampler(
        IProcessMetricsProvider metricsProvider,
        Func<long> getMonotonicTimestamp,
        long monotonicFrequency,
        Func<DateTime> getUtcNow,
        int logicalProcessorCount)
        : this(metricsProvider, getMonotonicTimestamp, monotonicFrequency, getUtcNow, logicalProcessorCount,
            gpuSampler: null, ownsGpuSampler: false)
    {
    }

    /// <summary>
    /// Primary constructor. Provider, monotonic timing, and CPU-count seams keep the
    /// unit tests deterministic; GPU sampler is injectable for test isolation.
    /// </summary>
    public ResourceSampler(
        IProcessMetricsProvider metricsProvider,
        Func<long> getMonotonicTimestamp,
        long monotonicFrequency,
        Func<DateTime> getUtcNow,
        int logicalProcessorCount,
        GpuMetricsSampler? gpuSampler,
        bool ownsGpuSampler = false)
    {
        _metricsProvider = metricsProvider ?? throw new ArgumentNullException(nameof(metricsProvider));
        _getMonotonicTimestamp = getMonotonicTimestamp ?? throw new ArgumentNullException(nameof(getMonotonicTimestamp));
        // Both the frequency and the processor count are divisors in the CPU calculation, so zero
        // or negative values are rejected here rather than producing infinities later.
        if (monotonicFrequency <= 0)
            throw new ArgumentOutOfRangeException(nameof(monotonicFrequency));
        _monotonicTicksPerSecond = monotonicFrequency;
        _getUtcNow = getUtcNow ?? throw new ArgumentNullException(nameof(getUtcNow));
        if (logicalProcessorCount <= 0)
            throw new ArgumentOutOfRangeException(nameof(logicalProcessorCount));
        _logicalProcessorCount = logicalProcessorCount;
        _gpuSampler = gpuSampler;
        _ownsGpuSampler = ownsGpuSampler;
    }

    /// <summary>
    /// Adjusts the GPU sampler minimum collection interval.
    /// </summary>
    public void SetGpuMinCollectionIntervalMs(int intervalMs)
    {
        // The interval is floored at 500 ms, so 200 becomes 500. Without a GPU sampler the call
        // does nothing.
        if (_gpuSampler is not null)
            _gpuSampler.MinCollectionIntervalMs = Math.Max(500, intervalMs);
    }

    /// <summary>
    /// Clearing the baselines makes the next tick report BaselinePending again, because no process
    /// has a previous reading left.
    /// </summary>
    public void Reset()
    {
        _previous.Clear();
        _lastPerProcessReadings.Clear();
        _gpuSampler?.Reset();
    }

    /// <summary>
    /// The key includes the process start time so that a reused PID belonging to a new process is
    /// not diffed against the old process's CPU time. The value holds the monotonic timestamp and
    /// total processor-time ticks from the last successful read.
    /// </summary>
    private readonly Dictionary<(int Pid, long StartTicks), (long TimestampTicks, long ProcessorTimeTicks)> _previous = new();
    /// <summary>
    /// These scratch collections are instance fields that every sampling call clears and refills.
    /// For a duplicated PID, the kind from the first descriptor is the one kept.
    /// </summary>
    private readonly Dictionary<int, ProcessKindBucket> _uniquePidScratch = new(capacity: 16);
    private readonly HashSet<int> _trackedPidScratch = new(capacity: 16);
    private readonly Dictionary<int, PerProcessReading> _lastPerProcessReadings = new(capacity: 32);

    /// <summary>
    /// Copies PIDs and kinds into plain descriptors so they can later be passed to
    /// SampleDescriptors without that call touching WebView2. A null environment yields an empty
    /// array.
    /// </summary>
    public static TrackedProcessDescriptor[] CaptureProcessDescriptors(CoreWebView2Environment? environment)
    {
        if (environment is null) return Array.Empty<TrackedProcessDescriptor>();
        var infos = environment.GetProcessInfos();
        var descriptors = new TrackedProcessDescriptor[infos.Count];
        for (var index = 0; index < infos.Count; index++)
        {
            descriptors[index] = new TrackedProcessDescriptor(infos[index].ProcessId, MapKind(infos[index].Kind));
        }
        return descriptors;
    }

    public ResourceSample Sample(CoreWebView2Environment? environment)
    {
        // Taken before enumeration so MonitorOverheadMs includes the GetProcessInfos call; it uses
        // the real stopwatch, not the injected monotonic clock.
        var overheadStartTimestamp = Stopwatch.GetTimestamp();
        // This timestamp is used only by the early returns in this method;
        // SampleDescriptorsInternal reads its own timestamp.
        var timestampUtc = _getUtcNow();

        // With no environment there is nothing to diff against later, so baselines and GPU state
        // are dropped and a new environment starts from a baseline tick.
        if (environment is null)
        {
            _previous.Clear();
            _lastPerProcessReadings.Clear();
            _gpuSampler?.Reset();
            return new ResourceSample(timestampUtc, SampleQuality.Idle, null, null, null, null,
                "N/A (no active WebView2 processes)", 0, 0, 0, new ProcessKindSummary(0, 0, 0, 0, 0),
                "Idle: start at least one profile to measure the shared WebView2 environment.",
                MetricProvenance.Idle, null, ElapsedMs(overheadStartTimestamp));
        }

        // The try covers both enumeration and SampleDescriptorsInternal, so any exception from
        // either becomes an Unavailable sample with all baselines cleared.
        try
        {
            var infos = environment.GetProcessInfos();
            var descriptors = new List<TrackedProcessDescriptor>(infos.Count);
            foreach (var info in infos)
            {
                descriptors.Add(new TrackedProcessDescriptor(info.ProcessId, MapKind(info.Kind)));
            }
            return SampleDescriptorsInternal(descriptors, overheadStartTimestamp);
        }
        catch (Exception exception)
        {
            _previous.Clear();
            _lastPerProcessReadings.Clear();
            _gpuSampler?.Reset();
            return new ResourceSample(timestampUtc, SampleQuality.Unavailable, null, null, null, null,
                DefaultGpuUnavailableMessage, 0, 0, 0, new ProcessKindSummary(0, 0, 0, 0, 0),
                $"Sampler unavailable: {exception.Message}", MetricProvenance.Unavailable, null,
                ElapsedMs(overheadStartTimestamp));
        }
    }

    /// <summary>
    /// Samples cloned process descriptors. Intentionally does not consult any WebView2
    /// object; callers hand off only immutable PID/kind tuples.
    /// </summary>
    public ResourceSample SampleDescriptors(IEnumerable<TrackedProcessDescriptor> descriptors)
        => SampleDescriptorsInternal(descriptors, Stopwatch.GetTimestamp());

    /// <summary>
    /// Does one sampling tick. It dedupes PIDs, reads each process, computes per-process and
    /// aggregate CPU from deltas, replaces the baselines, queries the GPU sampler, and picks the
    /// sample quality.
    /// </summary>
    private ResourceSample SampleDescriptorsInternal(IEnumerable<TrackedProcessDescriptor> descriptors, long overheadStart)
    {
        var timestampUtc = _getUtcNow();

        _uniquePidScratch.Clear();
        _trackedPidScratch.Clear();
        foreach (var descriptor in descriptors)
        {
            // PIDs of zero or below are skipped. A duplicate PID fails TryAdd, so it is counted
            // and measured only once. _trackedPidScratch mirrors the accepted keys so the GPU
            // sampler receives the same set.
            if (descriptor.ProcessId > 0 && _uniquePidScratch.TryAdd(descriptor.ProcessId, descriptor.Kind))
            {
                _trackedPidScratch.Add(descriptor.ProcessId);
            }
        }

        // If the input was empty, or every PID was invalid, the result is Idle and state is reset
        // exactly as for a null environment.
        if (_uniquePidScratch.Count == 0)
        {
            _previous.Clear();
            _lastPerProcessReadings.Clear();
            _gpuSampler?.Reset();
            return new ResourceSample(timestampUtc, SampleQuality.Idle, null, null, null, null,
                "N/A (no active WebView2 processes)", 0, 0, 0, new ProcessKindSummary(0, 0, 0, 0, 0),
                "Idle: no active WebView2 processes reported.", MetricProvenance.Idle, null,
                ElapsedMs(overheadStart));
        }

        var browser = 0;
        var gpu = 0;
        var renderer = 0;
        var utility = 0;
        var other = 0;
        // Counts each unique PID once by its bucket; any bucket other than the four named ones is
        // counted as other.
        foreach (var kind in _uniquePidScratch.Values)
        {
            switch (kind)
            {
                case ProcessKindBucket.Browser:
                    browser++;
                    break;
                case ProcessKindBucket.Gpu:
                    gpu++;
                    break;
                case ProcessKindBucket.Renderer:
                    renderer++;
                    break;
                case ProcessKindBucket.Utility:
                    utility++;
                    break;
                default:
                    other++;
                    break;
            }
        }
        var kindSummary = new ProcessKindSummary(browser, gpu, renderer, utility, other);

        // The monotonic clock is read once per tick, so every process in the tick is diffed over
        // the same elapsed interval.
        var currentMonotonicTimestamp = _getMonotonicTimestamp();
        long workingSetTotal = 0;
        long privateTotal = 0;
        var coreFractionTotal = 0d;
        var measuredCount = 0;
        var cpuMeasuredCount = 0;
        var failedCount = 0;
        // Baselines are built in a fresh map and then copied over _previous, so processes that
        // failed or disappeared this tick lose their baselines.
        var nextPrevious = new Dictionary<(int Pid, long StartTicks), (long TimestampTicks, long ProcessorTimeTicks)>(_uniquePidScratch.Count);
        // Cleared before the loop so that PIDs whose read fails have no entry in
        // LastPerProcessReadings.
        _lastPerProcessReadings.Clear();

        foreach (var pid in _uniquePidScratch.Keys)
        {
            // A failed read is counted as inaccessible and contributes no memory, no CPU and no
            // baseline.
            if (!_metricsProvider.TryReadProcess(pid, out var snapshot))
            {
                failedCount++;
                continue;
            }

            measuredCount++;
            workingSetTotal += snapshot.WorkingSetBytes;
            privateTotal += snapshot.PrivateBytes;

            double? perCpu = null;
            var key = (snapshot.ProcessId, snapshot.StartTimeUtcTicks);
            if (_previous.TryGetValue(key, out var previousSample))
            {
                var elapsedMonotonicTicks = currentMonotonicTimestamp - previousSample.TimestampTicks;
                var cpuTicksDelta = snapshot.TotalProcessorTimeTicks - previousSample.ProcessorTimeTicks;
                // If elapsed time is zero or negative, or processor time went backwards, the
                // process gets no CPU value this tick, but its baseline is still refreshed below.
                if (elapsedMonotonicTicks > 0 && cpuTicksDelta >= 0)
                {
                    var elapsedSeconds = elapsedMonotonicTicks / _monotonicTicksPerSecond;
                    // Processor time is divided by 10,000,000 ticks per second, so a process is
                    // treated as using this many cores. For example, 5,000,000 ticks (0.5 s) of
                    // CPU over 1 s elapsed is 0.5 core, which on 8 logical processors becomes
                    // 6.25%.
                    var coreFraction = (cpuTicksDelta / 10_000_000d) / elapsedSeconds;
                    coreFractionTotal += coreFraction;
                    perCpu = Math.Clamp((coreFraction / _logicalProcessorCount) * 100d, 0d, 100d);
                    cpuMeasuredCount++;
                }
            }

            _lastPerProcessReadings[pid] = new PerProcessReading(
                snapshot.WorkingSetBytes, snapshot.PrivateBytes, perCpu);

            // A baseline is stored for every process measured this tick, including on its first
            // tick, so its CPU can be computed on the next one.
            nextPrevious[key] = (currentMonotonicTimestamp, snapshot.TotalProcessorTimeTicks);
        }

        _previous.Clear();
        // Previous samples now represent the successfully measured
        // current PID/start-time set (or are empty).
        foreach (var entry in nextPrevious)
        {
            _previous.Add(entry.Key, entry.Value);
        }

        // GPU sampling; see GpuMetricsSampler.
        var gpuResult = _gpuSampler?.SampleForProcesses(_trackedPidScratch);
        var gpuPercent = gpuResult?.UtilizationPercent;
        var gpuMessage = gpuResult?.StatusMessage ?? DefaultGpuUnavailableMessage;
        var gpuProvenance = gpuResult?.Provenance ?? MetricProvenance.Unavailable;
        var gpuAdapter = gpuResult?.AdapterName;

        // When no process could be read, GPU provenance is forced to Unavailable, though the
        // adapter name from the GPU result is still passed through.
        if (measuredCount == 0)
        {
            return new ResourceSample(
                timestampUtc,
                SampleQuality.Unavailable,
                CpuPercent: null,
                WorkingSetBytes: null,
                PrivateBytes: null,
                GpuPercent: null,
                GpuStatus: gpuMessage,
                TotalUniqueProcesses: _uniquePidScratch.Count,
                MeasuredProcesses: 0,
                InaccessibleProcesses: failedCount,
                ProcessKinds: kindSummary,
                Message: $"Unavailable: all {failedCount} WebView2 process(es) exited or were inaccessible.",
                GpuProvenance: MetricProvenance.Unavailable,
                GpuAdapterName: gpuAdapter,
                MonitorOverheadMs: ElapsedMs(overheadStart));
        }

        // Aggregate CPU sums the core fractions of the processes that had deltas and then
        // normalizes. For example, 1.5 + 0.5 = 2.0 cores on 4 logical processors gives 50%.
        // Processes still on their first tick add nothing.
        double? cpu = cpuMeasuredCount > 0
            ? Math.Clamp((coreFractionTotal / _logicalProcessorCount) * 100d, 0d, 100d)
            : null;

        // Any failed read gives Partial, which is checked before BaselinePending, so a Partial
        // sample may still have null CPU.
        if (failedCount > 0)
        {
            return new ResourceSample(
                timestampUtc,
                SampleQuality.Partial,
                cpu,
                workingSetTotal,
                privateTotal,
                gpuPercent,
                gpuMessage,
                _uniquePidScratch.Count,
                measuredCount,
                failedCount,
                kindSummary,
                $"PARTIAL ({measuredCount}/{_uniquePidScratch.Count} measured): " +
                $"{failedCount} process(es) exited or were inaccessible during sample.",
                gpuProvenance,
                gpuAdapter,
                ElapsedMs(overheadStart));
        }

        // Every process was read, but none had a usable baseline, typically on the first tick
        // after a reset.
        if (cpu is null)
        {
            return new ResourceSample(
                timestampUtc,
                SampleQuality.BaselinePending,
                CpuPercent: null,
                workingSetTotal,
                privateTotal,
                gpuPercent,
                gpuMessage,
                _uniquePidScratch.Count,
                measuredCount,
                0,
                kindSummary,
                $"Baseline tick captured for {measuredCount} unique process(es); CPU% will populate on next sample.",
                gpuProvenance,
                gpuAdapter,
                ElapsedMs(overheadStart));
        }

        // Complete means every process was read and at least one produced a CPU delta; other
        // processes in the same tick may still be on their first tick.
        return new ResourceSample(
            timestampUtc,
            SampleQuality.Complete,
            cpu,
            workingSetTotal,
            privateTotal,
            gpuPercent,
            gpuMessage,
            _uniquePidScratch.Count,
            measuredCount,
            0,
            kindSummary,
            $"Complete aggregate ({measuredCount} unique PIDs: {kindSummary.ToDisplayString()}). " +
            $"CPU normalized to {_logicalProcessorCount} logical cores.",
            gpuProvenance,
            gpuAdapter,
            ElapsedMs(overheadStart));
    }

    /// <summary>
    /// Measures with the real Stopwatch, not the injected clock, so the reported overhead is wall
    /// time even under test seams.
    /// </summary>
    private static double ElapsedMs(long startTimestamp)
        => (Stopwatch.GetTimestamp() - startTimestamp) * 1000d / Stopwatch.Frequency;

    /// <summary>
    /// Any WebView2 process kind besides these four falls into Other.
    /// </summary>
    private static ProcessKindBucket MapKind(CoreWebView2ProcessKind kind) => kind switch
    {
        CoreWebView2ProcessKind.Browser => ProcessKindBucket.Browser,
        CoreWebView2ProcessKind.Gpu => ProcessKindBucket.Gpu,
        CoreWebView2ProcessKind.Renderer => ProcessKindBucket.Renderer,
        CoreWebView2ProcessKind.Utility => ProcessKindBucket.Utility,
        _ => ProcessKindBucket.Other,
    };

    /// <summary>Releases the GPU sampler if this instance owns it.</summary>
    public void Dispose()
    {
        // An injected sampler that this instance does not own is left for its caller to dispose.
        if (_ownsGpuSampler)
        {
            _gpuSampler?.Dispose();
        }
    }
}
