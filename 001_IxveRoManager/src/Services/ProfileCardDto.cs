/*
 * Immutable record holding one profile's display and status values, with alert, rest, HUD,
 * location and proxy data made optional through defaults.
 */
using IxveRo.Manager.Game;

namespace IxveRo.Manager.Services;

/// <summary>
/// Omitted arguments leave both alert flags on, auto-rest off, AlertSequence at 0 and HealthState
/// "waiting".
/// </summary>
public sealed record ProfileCardDto(
    string Id,
    int Index,
    string DisplayName,
    string State,
    string DetailStatus,
    string VerifiedProfile,
    string RendererStatus,
    string LastEvent,
    bool IsOpen,
    string CpuLabel,
    string RamLabel,
    bool HealthAlertEnabled = true,
    string? ActiveAlertKind = null,
    string? ActiveAlertDetail = null,
    long AlertSequence = 0,
    bool IsResting = false,
    string? RestMode = null,
    bool AutoRestEnabled = false,
    bool DeathAlertEnabled = true,
    GameHudDto? Hud = null,
    SavedLocationRecord? LastLocation = null,
    string HealthState = "waiting",
    ProfileProxyDto? Proxy = null);
