/*
 * Declares an immutable positional record that bundles one snapshot of resource readings, process
 * counts, status text and a UTC timestamp. It holds no logic, so the code that constructs it sets
 * every value.
 */
using System;
using IxveRo.Manager.Models;
using Microsoft.Win32;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace IxveRo.Manager.Services;

/// <summary>
/// As a sealed record it compares by value, member by member, across all sixteen members. The five
/// CPU, memory and GPU readings are nullable doubles and may be null, while the counts and overhead
/// always hold a value.
/// </summary>
public sealed record ResourceMetricsDto(
    string Quality,
    bool IsPartial,
    double? CpuPercent,
    double? WorkingSetMb,
    double? PrivateMb,
    double? GpuPercent,
    string GpuProvenance,
    string GpuStatus,
    string? GpuAdapterName,
    int TotalUniqueProcesses,
    int MeasuredProcesses,
    int InaccessibleProcesses,
    ProcessKindSummary ProcessKinds,
    double MonitorOverheadMs,
    string Message,
    DateTime TimestampUtc);
