/*
 * Immutable records carry one profile's proxy settings, forwarder state and latest test outcome,
 * plus a test result that can embed that profile view.
 */
using System;

namespace IxveRo.Manager.Services;

/// <summary>
/// Only HasPassword appears, never the password itself.
/// </summary>
public sealed record ProfileProxyDto(
    string ProfileId,
    string Mode,
    string Name,
    string Type,
    string Host,
    int Port,
    string Username,
    bool HasPassword,
    string Note,
    bool ForwarderRunning,
    int ForwarderPort,
    string ForwarderUrl,
    string ForwarderError,
    bool ChromeUsingProxy,
    bool NeedsRestart,
    bool? LastTestOk,
    string LastTestIp,
    int? LastTestLatencyMs,
    string LastTestError,
    DateTime? LastTestedUtc);

/// <summary>
/// Proxy defaults to null when omitted.
/// </summary>
public sealed record ProxyTestResultDto(
    bool Ok,
    string ExitIp,
    int LatencyMs,
    string Error,
    ProfileProxyDto Proxy = null);
