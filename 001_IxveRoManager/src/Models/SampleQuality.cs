namespace IxveRo.Manager.Models;

/// <summary>
/// Freshness state advertised on the wire.
/// </summary>
public enum SampleQuality
{
    /// <summary>
    /// Member order matches MetricProvenance, where Complete corresponds to Measured.
    /// </summary>
    Idle,
    BaselinePending,
    Complete,
    Partial,
    Unavailable
}
