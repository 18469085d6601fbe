namespace IxveRo.Manager.Services;

/// <summary>
/// Provenance of a serialised metrics block. Mirrors
/// <see cref="Models.SampleQuality"/> value for value.
/// </summary>
public enum MetricProvenance
{
    Idle,
    BaselinePending,
    /// <summary>
    /// The counterpart of SampleQuality.Complete. Keep the member order aligned with that enum.
    /// </summary>
    Measured,
    Partial,
    Unavailable
}
