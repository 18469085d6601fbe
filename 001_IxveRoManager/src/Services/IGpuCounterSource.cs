namespace IxveRo.Manager.Services;

/// <summary>
/// Source of raw "GPU Engine" performance-counter readings.
/// </summary>
public interface IGpuCounterSource : IDisposable
{
    /// <summary>
    /// isBaselineOnly corresponds to SampleQuality.BaselinePending and
    /// MetricProvenance.BaselinePending.
    /// </summary>
    bool TryCollect(out IReadOnlyList<RawGpuEngineReading> readings, out bool isBaselineOnly, out string? error);
}
