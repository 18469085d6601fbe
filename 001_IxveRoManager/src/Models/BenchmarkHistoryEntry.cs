/*
 * Immutable record summarizing one benchmark run, with its metrics kept as preformatted strings
 * plus the CSV file name.
 */
namespace IxveRo.Manager.Models;

public sealed record BenchmarkHistoryEntry(
    string CapturedAtLocal,
    string Mode,
    int ActiveWindows,
    int Samples,
    string CpuSummary,
    string WorkingSetSummary,
    string MemoryGrowth,
    string GpuSummary,
    int PeakProcesses,
    string CsvFileName);
