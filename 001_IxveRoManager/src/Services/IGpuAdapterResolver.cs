namespace IxveRo.Manager.Services;

/// <summary>
/// Maps an adapter LUID to the OS-reported adapter information.
/// </summary>
public interface IGpuAdapterResolver
{
    /// <summary>Every enumerable adapter, keyed by its LUID.</summary>
    IReadOnlyDictionary<string, GpuAdapterInfo> GetAdaptersByLuid();
}
