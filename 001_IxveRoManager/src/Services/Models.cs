/*
 * Positional records that carry a settings change, a profile's new display name and a profile's
 * health-alert flag, with no logic of their own.
 */
using System.Collections.Generic;

namespace IxveRo.Manager.Services;

/// <summary>
/// Every parameter is nullable and defaults to null, so a request can set any subset of settings;
/// the dictionaries hold per-entry values keyed by string.
/// </summary>
public sealed record SettingsUpdateRequest(
    string? GameUrl = null,
    int? StaggerDelayMs = null,
    Dictionary<string, string>? ProfileDisplayNames = null,
    int? GridColumns = null,
    string? WindowSizePreset = null,
    string? SoundMode = null,
    Dictionary<string, bool>? ProfileHealthAlerts = null,
    bool? SafeEcoModeEnabled = null,
    string? ScreenRestMode = null,
    string? ScreenRestWindowBehavior = null,
    bool? MuteOnScreenRest = null,
    bool? LowMemoryHintOnRest = null,
    string? BrowserEngine = null,
    bool? KeepChromeWindowsOnExit = null,
    bool? ShowRestCurtainWindow = null,
    int? AutoRestMinutes = null,
    Dictionary<string, bool>? ProfileAutoRest = null,
    bool? EnableWindowsEcoQosOnRest = null,
    int? RestCpuCapBasisPoints = null,
    bool? EnableGameHudMonitor = null,
    bool? AutoWakeOnCharacterDeath = null,
    Dictionary<string, bool>? ProfileDeathAlerts = null,
    int? ProfileCount = null,
    bool? EnableTaskbarGrouping = null,
    bool? AutoOpenQuickSwitcher = null,
    int? WeightAlertThresholdPercent = null);

/// <summary>
/// DisplayName has no default and must be supplied.
/// </summary>
public sealed record ProfileRenameRequest(string DisplayName);

/// <summary>
/// The single flag is required, unlike the optional settings fields.
/// </summary>
public sealed record ProfileAlertToggleRequest(bool HealthAlertEnabled);
