/*
 * Turns raw per-engine GPU utilization readings into one summary result for a set of tracked
 * process IDs. SampleForProcesses reads a monotonic timestamp and returns the cached result while
 * still inside the throttle window. Otherwise it asks the counter source to collect and passes the
 * readings, the PIDs and the adapter map to AggregateReadings. The cache fields are shared state:
 * every result other than the idle one is stored with its timestamp, including unavailable and
 * baseline-pending results, and Reset clears them. TryParseInstanceName splits each counter
 * instance name into the fields that AggregateReadings groups by.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace IxveRo.Manager.Services;

public sealed class GpuMetricsSampler : IDisposable
{
    private readonly IGpuCounterSource _counterSource;
    private readonly IGpuAdapterResolver _adapterResolver;
    /// <summary>
    /// Timestamp source and its ticks per second; elapsed time is computed from their ratio, so
    /// both must describe the same clock.
    /// </summary>
    private readonly Func<long> _getMonotonicTimestamp;
    private readonly double _monotonicTicksPerSecond;
    private long _lastCollectionTimestamp;
    /// <summary>
    /// Set together with _lastSample after every collect attempt; the throttle check requires both.
    /// </summary>
    private bool _hasLastSample;
    private GpuSampleResult? _lastSample;

    /// <summary>
    /// Default wiring uses Stopwatch timestamps with Stopwatch.Frequency, so the ticks and the
    /// frequency come from the same clock.
    /// </summary>
    public GpuMetricsSampler()
        : this(new PdhGpuCounterSource(), new DxgiAdapterResolver(), Stopwatch.GetTimestamp, Stopwatch.Frequency)
    {
    }

    public GpuMetricsSampler(
        IGpuCounterSource counterSource,
        IGpuAdapterResolver adapterResolver,
        Func<long> getMonotonicTimestamp,
        long monotonicFrequency)
    {
        _counterSource = counterSource ?? throw new ArgumentNullException(nameof(counterSource));
        _adapterResolver = adapterResolver ?? throw new ArgumentNullException(nameof(adapterResolver));
        _getMonotonicTimestamp = getMonotonicTimestamp ?? throw new ArgumentNullException(nameof(getMonotonicTimestamp));
        // The frequency is a divisor in the elapsed-time formula, so zero or negative values are
        // rejected up front.
        if (monotonicFrequency <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(monotonicFrequency));
        }

        _monotonicTicksPerSecond = monotonicFrequency;
    }

    /// <summary>
    /// Minimum elapsed monotonic milliseconds between native PDH collect/parse passes.
    /// Samples inside this window reuse the last computed <see cref="GpuSampleResult"/> without invoking PDH.
    /// Set to 0 to disable throttling.
    /// </summary>
    public int MinCollectionIntervalMs { get; set; } = 2000;

    /// <summary>
    /// Clearing the cache makes the next SampleForProcesses call collect immediately instead of
    /// reusing an older result.
    /// </summary>
    public void Reset()
    {
        _hasLastSample = false;
        _lastSample = null;
        _lastCollectionTimestamp = 0;
    }

    public GpuSampleResult SampleForProcesses(IReadOnlySet<int> trackedPids)
    {
        // An empty PID set also resets the cache, so when processes appear again the first sample
        // is fresh rather than throttled.
        if (trackedPids.Count == 0)
        {
            Reset();
            return new GpuSampleResult(
                MetricProvenance.Idle,
                null,
                null,
                null,
                null,
                null,
                0,
                false,
                "N/A (no active WebView2 processes)");
        }

        var now = _getMonotonicTimestamp();
        if (_hasLastSample && _lastSample is not null && MinCollectionIntervalMs > 0)
        {
            // Ticks are converted to milliseconds: with a frequency of 10,000,000 and 15,000,000
            // elapsed ticks this gives 1500 ms, which is under the default 2000, so the cached
            // result is reused.
            var elapsedMs = (now - _lastCollectionTimestamp) / _monotonicTicksPerSecond * 1000.0;
            // A negative elapsed time, such as from a supplied clock that moved backward, is not
            // treated as inside the window and forces a new collect.
            if (elapsedMs >= 0 && elapsedMs < MinCollectionIntervalMs)
            {
                // The stored result keeps IsThrottledReuse false; only the copy returned here
                // carries true.
                return _lastSample with { IsThrottledReuse = true };
            }
        }

        if (!_counterSource.TryCollect(out var readings, out var baselineCaptured, out var collectError))
        {
            var unavailable = new GpuSampleResult(
                MetricProvenance.Unavailable,
                null,
                null,
                null,
                null,
                null,
                0,
                false,
                $"N/A ({collectError ?? "Windows GPU Engine counter unavailable"})");
            // Failures are cached too, so a failing counter source is retried at most once per
            // interval.
            _lastCollectionTimestamp = now;
            _hasLastSample = true;
            _lastSample = unavailable;
            return unavailable;
        }

        // When the source reports that it only captured a baseline, there are no usable readings
        // yet. A pending result is cached, and values arrive on a later call outside the throttle
        // window.
        if (baselineCaptured)
        {
            var pending = new GpuSampleResult(
                MetricProvenance.BaselinePending,
                null,
                null,
                null,
                null,
                null,
                0,
                false,
                "N/A (GPU PDH baseline captured; awaiting next interval)");
            _lastCollectionTimestamp = now;
            _hasLastSample = true;
            _lastSample = pending;
            return pending;
        }

        // Adapter information is re-read on each real collect but not on throttled reuse.
        var aggregated = AggregateReadings(readings, trackedPids, _adapterResolver.GetAdaptersByLuid());
        _lastCollectionTimestamp = now;
        _hasLastSample = true;
        _lastSample = aggregated;
        return aggregated;
    }

    /// <summary>
    /// Expects names shaped like pid_1234_luid_0xab_phys_0_eng_3_engtype_3D, which yields PID 1234,
    /// LUID 0XAB, physical index 0, engine 3 and type 3D. Any deviation returns false with parsed
    /// left at default.
    /// </summary>
    public static bool TryParseInstanceName(string instanceName, out ParsedGpuEngineInstance parsed)
    {
        parsed = default;
        if (string.IsNullOrWhiteSpace(instanceName) ||
            !instanceName.StartsWith("pid_", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        const string luidTag = "_luid_";
        const string phys = "_phys_";
        const string eng = "_eng_";
        const string engType = "_engtype_";

        var luidIndex = instanceName.IndexOf(luidTag, StringComparison.OrdinalIgnoreCase);
        var physIndex = instanceName.IndexOf(phys, StringComparison.OrdinalIgnoreCase);
        var engIndex = instanceName.IndexOf(eng, StringComparison.OrdinalIgnoreCase);
        var engTypeIndex = instanceName.IndexOf(engType, StringComparison.OrdinalIgnoreCase);

        // The tags must appear in this order after the pid_ prefix. IndexOf takes the first match
        // of each tag, and _eng_ cannot match inside _engtype_ because the character after _eng
        // differs.
        if (luidIndex < 4 || physIndex <= luidIndex || engIndex <= physIndex || engTypeIndex <= engIndex)
        {
            return false;
        }

        // Each field is the text between the end of one tag and the start of the next; the engine
        // type is everything after _engtype_ to the end of the string.
        var pidText = instanceName.Substring(4, luidIndex - 4);
        var luidKey = instanceName.Substring(luidIndex + luidTag.Length, physIndex - (luidIndex + luidTag.Length));
        var physText = instanceName.Substring(physIndex + phys.Length, engIndex - (physIndex + phys.Length));
        var engText = instanceName.Substring(engIndex + eng.Length, engTypeIndex - (engIndex + eng.Length));
        var engTypeText = instanceName.Substring(engTypeIndex + engType.Length);

        // NumberStyles.Integer accepts surrounding whitespace and a leading sign. PIDs must be
        // positive, while the adapter and engine indexes may be zero.
        if (!int.TryParse(pidText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid) || pid <= 0)
        {
            return false;
        }

        if (!int.TryParse(physText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var physIdx) || physIdx < 0)
        {
            return false;
        }

        if (!int.TryParse(engText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var engIdx) || engIdx < 0)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(luidKey) || string.IsNullOrWhiteSpace(engTypeText))
        {
            return false;
        }

        // The LUID is upper-cased so that keys differing only in letter case group together.
        parsed = new ParsedGpuEngineInstance(pid, luidKey.ToUpperInvariant(), physIdx, engIdx, engTypeText);
        return true;
    }

    /// <summary>
    /// Static and independent of instance state, so it can be called directly with prepared
    /// readings and adapter data.
    /// </summary>
    public static GpuSampleResult AggregateReadings(
        IReadOnlyList<RawGpuEngineReading> readings,
        IReadOnlySet<int> trackedPids,
        IReadOnlyDictionary<string, GpuAdapterInfo> adaptersByLuid)
    {
        if (trackedPids.Count == 0)
        {
            return new GpuSampleResult(
                MetricProvenance.Idle,
                null,
                null,
                null,
                null,
                null,
                0,
                false,
                "N/A (no active WebView2 processes)");
        }

        // The first pass keeps one value per process and engine; when several readings share a
        // key, the highest clamped value wins.
        var byProcessLuidEngine = new Dictionary<(int Pid, string Luid, int Phys, int Eng, string Type), double>();
        foreach (var reading in readings)
        {
            if (!TryParseInstanceName(reading.InstanceName, out var parsed))
            {
                continue;
            }

            if (!trackedPids.Contains(parsed.ProcessId))
            {
                continue;
            }

            var key = (parsed.ProcessId, parsed.LuidKey, parsed.PhysicalAdapterIndex, parsed.EngineIndex, parsed.EngineType);
            // Out-of-range readings are limited to 0..100, so 104.2 becomes 100 and -3 becomes 0.
            var safe = Math.Clamp(reading.UtilizationPercent, 0, 100);
            if (!byProcessLuidEngine.TryGetValue(key, out var existing) || safe > existing)
            {
                byProcessLuidEngine[key] = safe;
            }
        }

        // Readings existed, but none parsed or belonged to a tracked PID.
        if (byProcessLuidEngine.Count == 0)
        {
            return new GpuSampleResult(
                MetricProvenance.Unavailable,
                null,
                null,
                null,
                null,
                null,
                0,
                false,
                "N/A (no GPU Engine instances matched WebView2 PIDs)");
        }

        // Collapse PID dimension.
        var byLuidEngine = new Dictionary<(string Luid, int Phys, int Eng, string Type), double>();
        // Per-engine load from different processes is summed and capped: 30% and 50% on the same
        // 3D engine give 80%, while 70% and 60% give 100%.
        foreach (var kv in byProcessLuidEngine)
        {
            var groupKey = (kv.Key.Luid, kv.Key.Phys, kv.Key.Eng, kv.Key.Type);
            byLuidEngine.TryGetValue(groupKey, out var existing);
            byLuidEngine[groupKey] = Math.Clamp(existing + kv.Value, 0, 100);
        }

        // Select adapter via dominant hardware engine. Mirror adapters are excluded when hardware exists.
        var candidates = byLuidEngine
            .Where(kv =>
                !adaptersByLuid.TryGetValue(kv.Key.Luid, out var info) ||
                (!info.IsSoftware && !info.IsVirtualDisplayMirror))
            .ToList();

        // LUIDs missing from the adapter map stay candidates, and only known software or mirror
        // adapters are dropped. If that removes everything, the full set is used.
        if (candidates.Count == 0)
        {
            // All readings are on mirror/software adapters; still report them.
            candidates = byLuidEngine.ToList();
        }

        // The engine with the highest summed load decides which adapter is reported; candidates is
        // non-empty here, so First cannot throw.
        var dominant = candidates.OrderByDescending(kv => kv.Value).First();
        var dominantLuid = dominant.Key.Luid;
        // Without adapter information, the label falls back to the LUID text.
        var adapterLabel = adaptersByLuid.TryGetValue(dominantLuid, out var adapter)
            ? adapter.Description
            : dominantLuid;

        // -1 marks absence, since every stored value is at least 0 after clamping; only candidate
        // engines on the dominant adapter count.
        var graphics3dMax = candidates
            .Where(kv => kv.Key.Luid == dominantLuid && string.Equals(kv.Key.Type, "3D", StringComparison.OrdinalIgnoreCase))
            .Select(kv => kv.Value)
            .DefaultIfEmpty(-1)
            .Max();

        var copyMax = candidates
            .Where(kv => kv.Key.Luid == dominantLuid && string.Equals(kv.Key.Type, "Copy", StringComparison.OrdinalIgnoreCase))
            .Select(kv => kv.Value)
            .DefaultIfEmpty(-1)
            .Max();

        var graphics3d = graphics3dMax >= 0 ? graphics3dMax : (double?)null;
        var copy = copyMax >= 0 ? copyMax : (double?)null;

        // Gives output such as "Measured | label | 3D 42.0%, Copy 5.0%". When the dominant adapter
        // has no 3D engine, the dominant engine's own type and value are shown instead.
        var display = graphics3d.HasValue
            ? $"Measured | {adapterLabel} | 3D {graphics3d.Value:F1}%" + (copy.HasValue ? $", Copy {copy.Value:F1}%" : string.Empty)
            : $"Measured | {adapterLabel} | {dominant.Key.Type} {dominant.Value:F1}%";

        // The count is the number of distinct process-engine entries from the first pass, not the
        // number of raw readings or adapters.
        return new GpuSampleResult(
            MetricProvenance.Measured,
            dominant.Value,
            adapterLabel,
            dominant.Key.Type,
            graphics3d,
            copy,
            byProcessLuidEngine.Count,
            false,
            display);
    }

    /// <summary>
    /// The counter source is disposed here even when it was supplied by the caller.
    /// </summary>
    public void Dispose()
    {
        _counterSource.Dispose();
    }
}
