/*
 * Checks the parser for GPU performance-counter instance names, and the aggregation that turns raw
 * engine readings into one sample for a set of tracked processes. Aggregation matches readings to
 * the Adapters table by upper-cased LUID, and the test readings mix upper and lower case.
 */
using IxveRo.Manager.Services;
using Xunit;

namespace IxveRo.Tests;

public class GpuEngineCounterParserTests
{
    /// <summary>
    /// Key words match in any case, and the LUID comes back upper-cased while the engine type keeps
    /// its own case.
    /// </summary>
    [Theory]
    [InlineData("pid_3288_luid_0x00000000_0x00024C0E_phys_0_eng_0_engtype_3D", 3288, "0X00000000_0X00024C0E", 0, 0, "3D")]
    [InlineData("PID_42_LUID_0x0_0x1a_PHYS_1_ENG_3_ENGTYPE_VideoDecode", 42, "0X0_0X1A", 1, 3, "VideoDecode")]
    public void TryParseInstanceName_ReadsEveryPart(string name, int pid, string luid, int phys, int eng, string type)
    {
        Assert.True(GpuMetricsSampler.TryParseInstanceName(name, out var parsed));
        Assert.Equal(new ParsedGpuEngineInstance(pid, luid, phys, eng, type), parsed);
    }

    /// <summary>
    /// The rows, in order: empty name, wrong first key, pid 0, keys out of order, empty LUID,
    /// negative phys, non-numeric eng and empty engtype.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("gpu_1_luid_0x0_0x1_phys_0_eng_0_engtype_3D")]
    [InlineData("pid_0_luid_0x0_0x1_phys_0_eng_0_engtype_3D")]
    [InlineData("pid_1_phys_0_luid_0x0_0x1_eng_0_engtype_3D")]
    [InlineData("pid_1_luid__phys_0_eng_0_engtype_3D")]
    [InlineData("pid_1_luid_0x0_0x1_phys_-1_eng_0_engtype_3D")]
    [InlineData("pid_1_luid_0x0_0x1_phys_0_eng_a_engtype_3D")]
    [InlineData("pid_1_luid_0x0_0x1_phys_0_eng_0_engtype_")]
    public void TryParseInstanceName_RefusesMalformedNames(string name)
    {
        Assert.False(GpuMetricsSampler.TryParseInstanceName(name, out _));
    }

    private static readonly Dictionary<string, GpuAdapterInfo> Adapters = new()
    {
        ["0X0_0XA"] = new("0X0_0XA", "GPU A", 8192, false, false),
        ["0X0_0XM"] = new("0X0_0XM", "Mirror", 0, false, true),
        ["0X0_0XS"] = new("0X0_0XS", "Basic Render", 0, true, false),
    };

    /// <summary>
    /// Builds a counter instance name from its parts, with phys fixed at 0.
    /// </summary>
    private static RawGpuEngineReading R(int pid, string luid, int eng, string type, double value) =>
        new($"pid_{pid}_luid_{luid}_phys_0_eng_{eng}_engtype_{type}", value, 0);

    [Fact]
    public void AggregateReadings_ReportsTheDominantHardwareAdapterOfTheTrackedProcesses()
    {
        // Pid 99 isn't tracked and _Total doesn't parse, so both drop out. The 3D readings of 10
        // and 11 add up to 115 and come out as 100. The two Copy readings for one instance give
        // 3.5, not 5.5. The mirror adapter's 100 doesn't displace GPU A.
        var readings = new[]
        {
            R(10, "0x0_0xA", 0, "3D", 60), R(11, "0x0_0xa", 0, "3D", 55), R(99, "0x0_0xA", 0, "3D", 50),
            R(10, "0x0_0xA", 1, "Copy", 3.5), R(10, "0x0_0xA", 1, "Copy", 2), R(10, "0x0_0xA", 2, "VideoDecode", -5),
            R(10, "0x0_0xM", 0, "3D", 100), new RawGpuEngineReading("_Total", 100, 0),
        };

        var result = GpuMetricsSampler.AggregateReadings(readings, new HashSet<int> { 10, 11 }, Adapters);

        Assert.Equal(new GpuSampleResult(MetricProvenance.Measured, 100, "GPU A", "3D", 100, 3.5, 5, false,
            "Measured | GPU A | 3D 100.0%, Copy 3.5%"), result);
    }

    /// <summary>
    /// No tracked pids reads as Idle, and tracked pids without readings read as Unavailable. Basic
    /// Render is taken over the mirror adapter. A LUID missing from Adapters is reported under the
    /// upper-cased LUID itself.
    /// </summary>
    [Theory]
    [InlineData("", "10", MetricProvenance.Idle, null, null)]
    [InlineData("20", "10", MetricProvenance.Unavailable, null, null)]
    [InlineData("10", "10:0x0_0xS:Compute_0:20 10:0x0_0xM:3D:15", MetricProvenance.Measured, "Basic Render", "Measured | Basic Render | Compute_0 20.0%")]
    [InlineData("10", "10:0x0_0xM:3D:80 10:0x0_0xB:3D:30", MetricProvenance.Measured, "0X0_0XB", "Measured | 0X0_0XB | 3D 30.0%")]
    public void AggregateReadings_FallsBackWhenNoHardwareReadingMatches(string pids, string readings, MetricProvenance provenance,
        string? adapter, string? display)
    {
        var tracked = pids.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToHashSet();
        // One field means a pid only, turned into a 3D reading of 40 on GPU A; four fields give
        // pid:luid:type:value.
        var raw = readings.Split(' ').Select(r => r.Split(':')).Select(p => p.Length == 1
            ? R(int.Parse(p[0]), "0x0_0xA", 0, "3D", 40)
            : R(int.Parse(p[0]), p[1], 0, p[2], double.Parse(p[3]))).ToArray();

        var result = GpuMetricsSampler.AggregateReadings(raw, tracked, Adapters);

        Assert.Equal((provenance, adapter), (result.Provenance, result.AdapterName));
        if (display is null) Assert.Null(result.UtilizationPercent);
        else Assert.Equal(display, result.StatusMessage);
    }
}
