/*
 * Checks the benchmark tracker: summaries of CPU, memory, GPU and monitor overhead over recorded
 * resource samples, the nearest-rank 95th percentile, which sample qualities count toward what,
 * memory growth rate, reset, and CSV export. Samples are built at given minutes after a fixed UTC
 * start, so timestamps in the export can be compared exactly.
 */
using System.Globalization;
using System.Text;
using IxveRo.Manager.Models;
using IxveRo.Manager.Services;
using Xunit;

namespace IxveRo.Tests;

public class BenchmarkStatsTrackerTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc);
    private const long MiB = 1024 * 1024;

    /// <summary>
    /// The working set is given in MiB and stored in bytes, and private bytes are twice the working
    /// set. A null wsMiB makes both null.
    /// </summary>
    private static ResourceSample Sample(double minutes, SampleQuality quality, double? cpu = 10, long? wsMiB = 200, double? gpu = null,
        MetricProvenance gpuProvenance = MetricProvenance.Measured, int processes = 3, double overheadMs = 1, string? adapter = null) =>
        new(T0.AddMinutes(minutes), quality, cpu, wsMiB * MiB, wsMiB * 2 * MiB, gpu, "", processes, processes, 0,
            new ProcessKindSummary(1, 1, processes - 2, 0, 0), "", gpuProvenance, adapter, overheadMs);

    [Fact]
    public void Session_IsSummarisedAndExportedAsCsv()
    {
        var tracker = new BenchmarkStatsTracker();
        tracker.Record(Sample(0, SampleQuality.Complete, cpu: 10, wsMiB: 200, gpu: 20, overheadMs: 2, adapter: "GPU \"A\", rev 2"));
        tracker.Record(Sample(15, SampleQuality.Complete, cpu: 30, wsMiB: 230, gpu: 40, overheadMs: 4));
        tracker.Record(Sample(30, SampleQuality.Complete, cpu: 20, wsMiB: 260, gpu: null, overheadMs: 0));

        var summary = tracker.GetSummary();
        Assert.Equal(3, summary.CompleteSamples);
        // CPU 10, 30 and 20 average 20, and with three values the p95 and the peak are both 30.
        // The third sample's null GPU is skipped, so GPU averages 20 and 40 to 30.
        Assert.Equal(new MetricSummary(20, 30, 30), summary.CpuPercent);
        Assert.Equal(new MetricSummary(230, 260, 260), summary.WorkingSetMb);
        Assert.Equal(new MetricSummary(460, 520, 520), summary.PrivateMb);
        Assert.Equal(new MetricSummary(30, 40, 40), summary.GpuPercent);
        // An overhead of 0 is left out of the summary, so the average is (2 + 4) / 2 = 3 rather
        // than 2.
        Assert.Equal(new MetricSummary(3, 4, 4), summary.MonitorOverheadMs);
        // Growth runs from 200 to 260 MiB, which is 60 over 30 minutes, or 2 per minute.
        Assert.Equal(new MemoryGrowthSummary(200, 260, 60, 2), summary.MemoryGrowth);

        // The directory does not exist beforehand, so ExportCsv creates it.
        var dir = Path.Combine(Path.GetTempPath(), "ixvero-bench-" + Guid.NewGuid().ToString("N"));
        var previous = CultureInfo.CurrentCulture;
        try
        {
            // A German culture would write decimal commas, so the expected "10.00" shows the
            // export ignores the current culture. The culture is restored in finally.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var path = tracker.ExportCsv(dir, "  run ");

            // The label is trimmed to "run", and a UTC timestamp ending in Z is appended.
            Assert.Matches(@"^run-\d{8}-\d{6}Z\.csv$", Path.GetFileName(path));
            Assert.Equal(Encoding.UTF8.Preamble.ToArray(), File.ReadAllBytes(path)[..3]);
            var lines = File.ReadAllLines(path);
            // One header line and one line per sample.
            Assert.Equal(4, lines.Length);
            Assert.StartsWith("TimestampUtc,Quality,CpuPercent,", lines[0]);
            // The adapter name holds quotes and a comma, so it is wrapped in quotes with each
            // inner quote doubled.
            Assert.Equal("2026-01-01T08:00:00.0000000Z,Complete,10.00,200.00,400.00,20.00,Measured,\"GPU \"\"A\"\", rev 2\",2.00,3,3,0,1,1,1,0,0", lines[1]);
            // A null GPU value and a null adapter are written as N/A. The 0 overhead is still
            // exported as 0.00, even though the summary leaves it out.
            Assert.Equal("2026-01-01T08:30:00.0000000Z,Complete,20.00,260.00,520.00,N/A,Measured,N/A,0.00,3,3,0,1,1,1,0,0", lines[3]);
        }
        finally
        {
            CultureInfo.CurrentCulture = previous;
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    /// <summary>
    /// Nearest rank is ceil(0.95 × n) in sorted order: 1 for one value, 3 for three values (ceil
    /// 2.85), and 19 for twenty values, giving 19.
    /// </summary>
    [Theory]
    [InlineData("5", 5, 5, 5)]
    [InlineData("3 1 2", 2, 3, 3)]
    [InlineData("1 2 3 4 5 6 7 8 9 10 11 12 13 14 15 16 17 18 19 20", 10.5, 19, 20)]
    public void ComputeSummary_UsesTheNearestRankP95(string values, double average, double p95, double peak)
    {
        var list = values.Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToList();
        var copy = list.ToList();

        var summary = BenchmarkStatsTracker.ComputeSummary(list)!;

        Assert.Equal(average, summary.Average, 9);
        Assert.Equal((p95, peak), (summary.P95, summary.Peak));
        // The input list keeps its order, so any sorting happens on a copy.
        Assert.Equal(copy, list);
    }

    [Fact]
    public void Record_CountsOnlyCompleteSamplesInTheMetrics()
    {
        var tracker = new BenchmarkStatsTracker();
        tracker.Record(Sample(0, SampleQuality.Idle, processes: 50));
        tracker.Record(Sample(1, SampleQuality.BaselinePending, cpu: 99));
        tracker.Record(Sample(2, SampleQuality.Partial, cpu: 99, processes: 9, overheadMs: 6));
        tracker.Record(Sample(3, SampleQuality.Unavailable, cpu: 99, wsMiB: 999));
        tracker.Record(Sample(4, SampleQuality.Complete, cpu: 40, wsMiB: null, gpu: 70, gpuProvenance: MetricProvenance.Partial, overheadMs: -1));

        var summary = tracker.GetSummary();

        // Only four of the five samples count, and the 50-process idle sample does not raise the
        // peak, which is 9 from the partial sample.
        Assert.Equal(4, tracker.TotalRecordedSamples);
        Assert.Equal((1, 1, 1), (summary.CompleteSamples, summary.PartialSamples, summary.UnavailableSamples));
        // Only the Complete sample feeds CPU, so the 99s are ignored. Its null working set and its
        // GPU value of Partial provenance leave those summaries and the growth null.
        Assert.Equal(new MetricSummary(40, 40, 40), summary.CpuPercent);
        Assert.Null(summary.WorkingSetMb);
        Assert.Null(summary.GpuPercent);
        Assert.Null(summary.MemoryGrowth);
        Assert.Equal(9, summary.PeakProcessCount);
        // The 8/3 average is 1 + 6 + 1 over three non-complete samples, while the Complete
        // sample's -1 is left out.
        Assert.Equal(new MetricSummary(8.0 / 3, 6, 6), summary.MonitorOverheadMs);
    }

    [Theory]
    [InlineData(0.005, null)]
    [InlineData(0.02, -50.0)]
    public void MemoryGrowth_TakesItsSpanFromSamplesWithAWorkingSet(double minutes, double? rate)
    {
        var tracker = new BenchmarkStatsTracker();
        tracker.Record(Sample(0, SampleQuality.Complete, wsMiB: 300));
        tracker.Record(Sample(minutes / 2, SampleQuality.Complete, wsMiB: null));
        tracker.Record(Sample(minutes, SampleQuality.Complete, wsMiB: 299));
        tracker.Record(Sample(minutes * 10, SampleQuality.Complete, wsMiB: null));

        var growth = tracker.GetSummary().MemoryGrowth!;

        Assert.Equal((300, 299, -1), (growth.StartWorkingSetMb, growth.EndWorkingSetMb, growth.DeltaMb));
        Assert.Equal(rate, growth.GrowthMbPerMinute is double r ? Math.Round(r, 6) : null);
    }

    [Fact]
    public void Reset_StartsANewBaseline()
    {
        var tracker = new BenchmarkStatsTracker();
        tracker.Record(Sample(0, SampleQuality.Complete, wsMiB: 100, processes: 8));
        // Reset drops the first sample, so the peak is 3, not 8, and growth is measured from 400.
        tracker.Reset();
        tracker.Record(Sample(10, SampleQuality.Complete, wsMiB: 400, processes: 3));
        tracker.Record(Sample(20, SampleQuality.Complete, wsMiB: 410, processes: 3));

        var summary = tracker.GetSummary();

        Assert.Equal((2, 2, 3), (tracker.TotalRecordedSamples, summary.CompleteSamples, summary.PeakProcessCount));
        // 400 to 410 MiB over 10 minutes gives 1 per minute.
        Assert.Equal(new MemoryGrowthSummary(400, 410, 10, 1), summary.MemoryGrowth);
    }
}
