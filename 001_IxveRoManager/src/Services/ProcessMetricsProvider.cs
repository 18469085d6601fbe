/*
 * Takes a point-in-time snapshot of one process by ID: start time in UTC ticks, total CPU time in
 * ticks, working set and private bytes. If the lookup or a read throws one of the three caught
 * exception kinds, the method returns false with a default snapshot.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace IxveRo.Manager.Services;

public readonly record struct TrackedProcessDescriptor(int ProcessId, ProcessKindBucket Kind);

public readonly record struct PerProcessReading(
    long WorkingSetBytes,
    long PrivateBytes,
    double? CpuPercent);

public readonly record struct ProcessMetricsSnapshot(
    int ProcessId,
    long StartTimeUtcTicks,
    long TotalProcessorTimeTicks,
    long WorkingSetBytes,
    long PrivateBytes);

public sealed class WindowsProcessMetricsProvider : IProcessMetricsProvider
{
    public bool TryReadProcess(int processId, out ProcessMetricsSnapshot snapshot)
    {
        try
        {
            using var p = Process.GetProcessById(processId);
            snapshot = new ProcessMetricsSnapshot(
                processId,
                p.StartTime.ToUniversalTime().Ticks,
                p.TotalProcessorTime.Ticks,
                p.WorkingSet64,
                p.PrivateMemorySize64);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            snapshot = default;
            return false;
        }
    }
}
