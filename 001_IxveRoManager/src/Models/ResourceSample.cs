/*
 * Records describing one resource measurement: ProcessKindSummary counts processes by kind and
 * formats those counts, and ResourceSample bundles the nullable metric values, process counts,
 * quality and GPU details of a single sample.
 */
using IxveRo.Manager.Services;

namespace IxveRo.Manager.Models;

public sealed record ProcessKindSummary(
    int BrowserCount,
    int GpuCount,
    int RendererCount,
    int UtilityCount,
    int OtherCount)
{
    /// <summary>
    /// Only non-zero kinds are listed, in a fixed order; for example, counts (1,0,3,0,0) give "1
    /// Browser, 3 Renderer", and all zeros give "none".
    /// </summary>
    public string ToDisplayString()
    {
        var parts = new List<string>(5);
        if (BrowserCount > 0) parts.Add($"{BrowserCount} Browser");
        if (GpuCount > 0) parts.Add($"{GpuCount} GPU");
        if (RendererCount > 0) parts.Add($"{RendererCount} Renderer");
        if (UtilityCount > 0) parts.Add($"{UtilityCount} Utility");
        if (OtherCount > 0) parts.Add($"{OtherCount} Other");
        return parts.Count > 0 ? string.Join(", ", parts) : "none";
    }
}

public sealed record ResourceSample(
    DateTime TimestampUtc,
    SampleQuality Quality,
    double? CpuPercent,
    long? WorkingSetBytes,
    long? PrivateBytes,
    double? GpuPercent,
    string GpuStatus,
    int TotalUniqueProcesses,
    int MeasuredProcesses,
    int InaccessibleProcesses,
    ProcessKindSummary ProcessKinds,
    string Message,
    MetricProvenance GpuProvenance = MetricProvenance.Unavailable,
    string? GpuAdapterName = null,
    double MonitorOverheadMs = 0
)
{
    /// <summary>
    /// True only for SampleQuality.Partial; every other quality value yields false.
    /// </summary>
    public bool IsPartial => Quality == SampleQuality.Partial;
}
