namespace IxveRo.Manager.Services;

/// <summary>
/// Bucket a child process falls into by name. `Browser` is the chrome root.
/// </summary>
public enum ProcessKindBucket
{
    Browser,
    Gpu,
    Renderer,
    Utility,
    /// <summary>
    /// Other takes any process whose name matches none of the named buckets.
    /// </summary>
    Other
}
