namespace IxveRo.Manager.Services;

/// <summary>
/// One raw reading of the PDH counter <c>\GPU Engine(*)\Utilization Percentage</c>:
/// instance name, double value and PDH CStatus.
/// </summary>
public readonly record struct RawGpuEngineReading(string InstanceName, double UtilizationPercent, uint CounterStatus);

/// <summary>
/// A parsed GPU Engine instance. Instance name format:
/// <c>pid_3288_luid_0x00000000_0x00024C0E_phys_0_eng_0_engtype_3D</c>.
/// </summary>
/// <param name="ProcessId">Process ID embedded in the instance name.</param>
/// <param name="LuidKey">Locally unique identifier (LUID) of the adapter, uppercased.</param>
/// <param name="PhysicalAdapterIndex"><c>phys_N</c> in the name.</param>
/// <param name="EngineIndex"><c>eng_N</c> in the name.</param>
/// <param name="EngineType"><c>3D</c>, <c>Compute_0..N</c>, <c>VideoDecode</c>, etc.</param>
public readonly record struct ParsedGpuEngineInstance(
    int ProcessId,
    string LuidKey,
    int PhysicalAdapterIndex,
    int EngineIndex,
    string EngineType);

/// <summary>
/// Aggregated result of one GPU sample.
/// </summary>
/// <param name="Provenance"><see cref="MetricProvenance"/> of the sample.</param>
/// <param name="UtilizationPercent">Value of the busiest (dominant) engine, or <c>null</c>.</param>
/// <param name="AdapterName">Name of the dominant adapter (its LUID if unknown), or <c>null</c> if not applicable.</param>
/// <param name="DominantEngineType">Type of the busiest engine (3D, Compute, etc.), or <c>null</c>.</param>
/// <param name="Engine3DPercent">Highest 3D engine value on the dominant adapter (each engine's per-process values summed, capped at 100), or <c>null</c>.</param>
/// <param name="EngineCopyPercent">Highest Copy engine value on the dominant adapter (each engine's per-process values summed, capped at 100), or <c>null</c>.</param>
/// <param name="MatchedEngineInstances">Number of distinct (process, LUID, phys, engine, type) entries across all tracked processes.</param>
/// <param name="IsThrottledReuse">Whether this sample reuses the last result.</param>
/// <param name="StatusMessage">Short human-readable message for overlay/diagnostics.</param>
public sealed record GpuSampleResult(
    MetricProvenance Provenance,
    double? UtilizationPercent,
    string? AdapterName,
    string? DominantEngineType,
    double? Engine3DPercent,
    double? EngineCopyPercent,
    int MatchedEngineInstances,
    bool IsThrottledReuse,
    string StatusMessage);
