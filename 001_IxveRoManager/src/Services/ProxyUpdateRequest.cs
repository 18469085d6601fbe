/*
 * Two immutable records describe a proxy: one as sent in an update request, and one as stored per
 * profile with optional last-test results.
 */
using System.Text.Json.Serialization;

namespace IxveRo.Manager.Services;

/// <summary>
/// Every field has a default, so any omitted field falls back to "builtin" mode, "http" type, port
/// 0 or an empty string.
/// </summary>
public sealed record ProxyUpdateRequest(
    string Mode      = "builtin",
    string Name      = "",
    string Type      = "http",
    string Host      = "",
    int    Port      = 0,
    string Username  = "",
    string Password  = "",
    string Note      = "");

/// <summary>
/// Null LastTest fields mean no test result has been recorded.
/// </summary>
public sealed record StoredProfileProxy(
    string  Mode,
    string  Name,
    string  Type,
    string  Host,
    int     Port,
    string  Username,
    string? ProtectedPassword,
    string? Note,
    bool?   LastTestOk        = null,
    string? LastTestIp        = null,
    int?    LastTestLatencyMs = null,
    string? LastTestError     = null,
    DateTime? LastTestedUtc   = null);
