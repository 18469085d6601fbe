/*
 * Collects resource samples over a benchmark session and turns them into summary statistics and a
 * CSV export. Record adds each sample with a non-default quality to a history list. Only Complete
 * samples feed the CPU, working-set, private-memory and measured-GPU lists, plus the first and
 * last working-set points. GetSummary reduces each list through ComputeSummary and works out
 * memory growth from those two points. ExportCsv writes the whole history, Partial and Unavailable
 * rows included, and Reset clears all state so a new session starts from zero.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using IxveRo.Manager.Configuration;
using IxveRo.Manager.Models;

namespace IxveRo.Manager.Services;

public sealed class BenchmarkStatsTracker
{
    /// <summary>
    /// Holds every recorded sample in arrival order, for ExportCsv and TotalRecordedSamples; the
    /// lists below hold only values that passed Record's filters.
    /// </summary>
    private readonly List<ResourceSample> _history = new();
    private readonly List<double> _cpuSamples = new();
    private readonly List<double> _workingSetMbSamples = new();
    private readonly List<double> _privateMbSamples = new();
    private readonly List<double> _gpuSamples = new();
    private readonly List<double> _overheadMsSamples = new();

    /// <summary>
    /// These timestamps are set only alongside the working-set values, so the growth rate in
    /// GetSummary spans exactly the same samples as the megabyte delta.
    /// </summary>
    private DateTime? _firstCompleteUtc;
    private DateTime? _lastCompleteUtc;
    private double? _firstWorkingSetMb;
    private double? _lastWorkingSetMb;
    private int _completeSamples;
    private int _partialSamples;
    private int _unavailableSamples;
    private int _peakProcessCount;

    public int TotalRecordedSamples => _history.Count;

    private const double BytesPerMiB = 1024.0 * 1024.0;

    public void Record(ResourceSample sample)
    {
        // A sample whose quality is the enum's default value is dropped completely: it is not
        // counted, kept in history or exported.
        if (sample.Quality == default)
        {
            return;
        }

        _history.Add(sample);

        // Peak process count and overhead are taken from samples of any quality, not just Complete
        // ones.
        if (sample.TotalUniqueProcesses > _peakProcessCount)
        {
            _peakProcessCount = sample.TotalUniqueProcesses;
        }

        // Zero or negative overhead readings are left out of the overhead statistics but still
        // appear in the CSV.
        if (sample.MonitorOverheadMs > 0)
        {
            _overheadMsSamples.Add(sample.MonitorOverheadMs);
        }

        // Only Complete samples contribute to core metrics
        switch (sample.Quality)
        {
            case SampleQuality.Complete:
                _completeSamples++;

                if (sample.CpuPercent is double cpu)
                {
                    _cpuSamples.Add(cpu);
                }

                if (sample.WorkingSetBytes is long ws)
                {
                    // Example: 524288000 bytes / 1048576 = 500.0 MiB.
                    var wsMb = ws / BytesPerMiB;
                    _workingSetMbSamples.Add(wsMb);

                    // The null-coalescing assignment keeps the first complete reading, while the
                    // last one is overwritten on every complete sample.
                    _firstWorkingSetMb ??= wsMb;
                    _lastWorkingSetMb = wsMb;

                    _firstCompleteUtc ??= sample.TimestampUtc;
                    _lastCompleteUtc = sample.TimestampUtc;
                }

                if (sample.PrivateBytes is long privBytes)
                {
                    _privateMbSamples.Add(privBytes / BytesPerMiB);
                }

                // GPU values with any provenance other than Measured never reach the statistics,
                // though the CSV still shows them.
                if (sample.GpuProvenance == MetricProvenance.Measured && sample.GpuPercent is double gpu)
                {
                    _gpuSamples.Add(gpu);
                }
                break;

            case SampleQuality.Partial:
                _partialSamples++;
                break;

            case SampleQuality.Unavailable:
                _unavailableSamples++;
                break;
        }
    }

    public BenchmarkSessionSummary GetSummary()
    {
        MemoryGrowthSummary? growth = null;
        // Growth stays null until at least one Complete sample has carried a working-set value.
        if (_firstWorkingSetMb.HasValue && _lastWorkingSetMb.HasValue)
        {
            var delta = _lastWorkingSetMb.Value - _firstWorkingSetMb.Value;
            double? rate = null;

            if (_firstCompleteUtc.HasValue && _lastCompleteUtc.HasValue)
            {
                var elapsedMinutes = (_lastCompleteUtc.Value - _firstCompleteUtc.Value).TotalMinutes;
                // Example: 500 MB at first, 530 MB 15 minutes later gives delta 30 and rate 2 MB
                // per minute. With a single sample, or points under 0.6 seconds apart, the rate
                // stays null while the delta is still reported.
                if (elapsedMinutes > 0.01)
                {
                    rate = delta / elapsedMinutes;
                }
            }

            growth = new MemoryGrowthSummary(
                _firstWorkingSetMb.Value,
                _lastWorkingSetMb.Value,
                delta,
                rate);
        }

        return new BenchmarkSessionSummary(
            CompleteSamples: _completeSamples,
            PartialSamples: _partialSamples,
            UnavailableSamples: _unavailableSamples,
            CpuPercent: ComputeSummary(_cpuSamples),
            WorkingSetMb: ComputeSummary(_workingSetMbSamples),
            PrivateMb: ComputeSummary(_privateMbSamples),
            PeakProcessCount: _peakProcessCount,
            GpuPercent: ComputeSummary(_gpuSamples),
            MemoryGrowth: growth,
            MonitorOverheadMs: ComputeSummary(_overheadMsSamples));
    }

    /// <summary>
    /// Must clear the first/last fields as well as the lists; otherwise growth would be measured
    /// from the previous session's first sample.
    /// </summary>
    public void Reset()
    {
        _history.Clear();
        _cpuSamples.Clear();
        _workingSetMbSamples.Clear();
        _privateMbSamples.Clear();
        _gpuSamples.Clear();
        _overheadMsSamples.Clear();

        _firstCompleteUtc = null;
        _lastCompleteUtc = null;
        _firstWorkingSetMb = null;
        _lastWorkingSetMb = null;
        _completeSamples = 0;
        _partialSamples = 0;
        _unavailableSamples = 0;
        _peakProcessCount = 0;
    }

    public string ExportCsv(string directoryPath, string? filePrefix = null)
    {
        Directory.CreateDirectory(directoryPath);

        // A blank or null prefix becomes "benchmark"; the timestamp in the name is UTC to the
        // second.
        var safePrefix = string.IsNullOrWhiteSpace(filePrefix) ? "benchmark" : filePrefix.Trim();
        var fileName = $"{safePrefix}-{DateTime.UtcNow:yyyyMMdd-HHmmss}Z.csv";
        var filePath = Path.Combine(directoryPath, fileName);

        var sb = new StringBuilder();
        sb.AppendLine("TimestampUtc,Quality,CpuPercent,WorkingSetMiB,PrivateMiB,GpuPercent,GpuProvenance,GpuAdapter,MonitorOverheadMs,TotalUniqueProcesses,MeasuredProcesses,InaccessibleProcesses,BrowserCount,GpuCount,RendererCount,UtilityCount,OtherCount");

        foreach (var sample in _history)
        {
            sb.Append(sample.TimestampUtc.ToString("O", CultureInfo.InvariantCulture)).Append(',');
            sb.Append(sample.Quality).Append(',');
            // Missing values are written as N/A. Invariant culture keeps the decimal separator a
            // period, so numbers never add stray commas to a row.
            sb.Append(sample.CpuPercent?.ToString("F2", CultureInfo.InvariantCulture) ?? "N/A").Append(',');
            sb.Append(sample.WorkingSetBytes.HasValue ? (sample.WorkingSetBytes.Value / BytesPerMiB).ToString("F2", CultureInfo.InvariantCulture) : "N/A").Append(',');
            sb.Append(sample.PrivateBytes.HasValue ? (sample.PrivateBytes.Value / BytesPerMiB).ToString("F2", CultureInfo.InvariantCulture) : "N/A").Append(',');
            sb.Append(sample.GpuPercent?.ToString("F2", CultureInfo.InvariantCulture) ?? "N/A").Append(',');
            sb.Append(sample.GpuProvenance).Append(',');
            // The adapter name is the only free-text column, so it is the only one passed through
            // EscapeCsv.
            sb.Append(EscapeCsv(sample.GpuAdapterName ?? "N/A")).Append(',');
            sb.Append(sample.MonitorOverheadMs.ToString("F2", CultureInfo.InvariantCulture)).Append(',');
            sb.Append(sample.TotalUniqueProcesses.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(sample.MeasuredProcesses.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(sample.InaccessibleProcesses.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(sample.ProcessKinds.BrowserCount.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(sample.ProcessKinds.GpuCount.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(sample.ProcessKinds.RendererCount.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.Append(sample.ProcessKinds.UtilityCount.ToString(CultureInfo.InvariantCulture)).Append(',');
            sb.AppendLine(sample.ProcessKinds.OtherCount.ToString(CultureInfo.InvariantCulture));
        }

        File.WriteAllText(filePath, sb.ToString(), Encoding.UTF8);
        return filePath;
    }

    private static string EscapeCsv(string value)
    {
        // Wraps the value in quotes and doubles any embedded quotes, so a"b,c becomes "a""b,c".
        if (value.Contains(',') || value.Contains('"'))
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        return value;
    }

    public static MetricSummary? ComputeSummary(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            return null;
        }

        // Sorts a copy, so the caller's list keeps its order.
        var sorted = values.OrderBy(v => v).ToArray();
        var average = sorted.Average();
        var peak = sorted[^1];

        // Nearest-rank 95th percentile: 20 values give ceil(19) - 1 = 18, the 19th smallest value;
        // one value gives ceil(0.95) - 1 = 0. The clamp keeps the index within the array.
        var p95Index = (int)Math.Ceiling(0.95 * sorted.Length) - 1;
        p95Index = Math.Clamp(p95Index, 0, sorted.Length - 1);
        var p95 = sorted[p95Index];

        return new MetricSummary(Average: average, P95: p95, Peak: peak);
    }
}

/// <summary>
/// Returned by GetSummary. A metric is null when no qualifying sample supplied a value for it.
/// </summary>
public sealed record BenchmarkSessionSummary(
    int CompleteSamples,
    int PartialSamples,
    int UnavailableSamples,
    MetricSummary? CpuPercent,
    MetricSummary? WorkingSetMb,
    MetricSummary? PrivateMb,
    int PeakProcessCount,
    MetricSummary? GpuPercent = null,
    MemoryGrowthSummary? MemoryGrowth = null,
    MetricSummary? MonitorOverheadMs = null);
