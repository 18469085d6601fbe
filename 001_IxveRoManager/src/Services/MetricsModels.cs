/*
 * Immutable results: a metric's average, 95th percentile and peak, and working-set change with an
 * optional per-minute growth rate.
 */
namespace IxveRo.Manager.Services;

public sealed record MetricSummary(
    double Average,
    double P95,
    double Peak);

public sealed record MemoryGrowthSummary(
    double StartWorkingSetMb,
    double EndWorkingSetMb,
    double DeltaMb,
    double? GrowthMbPerMinute);
