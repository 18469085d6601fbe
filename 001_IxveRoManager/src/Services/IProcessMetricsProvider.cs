namespace IxveRo.Manager.Services;

/// <summary>
/// Read-only view of running processes. Returning false for a PID means
/// "not seen" — never an error.
/// </summary>
public interface IProcessMetricsProvider
{
    /// <summary>
    /// Check the return value before reading snapshot, because a false result carries no usable
    /// reading.
    /// </summary>
    bool TryReadProcess(int processId, out ProcessMetricsSnapshot snapshot);
}
