/*
 * Defines an immutable status snapshot that bundles the controller's identity, window and profile
 * counts, timing, diagnostics, and display and browser settings into a single value.
 */
using System.Collections.Generic;

namespace IxveRo.Manager.Services;

/// <summary>
/// Every parameter after RecentLogs has a default, so callers may omit them. For example, an
/// omitted GridColumns is 2 and an omitted ChromeProfilesFolder is empty.
/// </summary>
public sealed record ControllerStatusDto(
    string AppName,
    string Version,
    string DashboardUrl,
    int Port,
    int ActiveWindows,
    int TotalProfiles,
    bool IsOpeningAll,
    string GameUrl,
    int StaggerDelayMs,
    string UserDataFolder,
    long UptimeSeconds,
    string DiagnosticStatus,
    IReadOnlyList<string> RecentLogs,
    int GridColumns = 2,
    string WindowSizePreset = "tile-3x2",
    string SoundMode = "default",
    int RestingWindows = 0,
    bool SafeEcoModeEnabled = false,
    string ScreenRestMode = "hide-render",
    string ScreenRestWindowBehavior = "keep",
    string BrowserEngine = "chrome",
    bool KeepChromeWindowsOnExit = true,
    string ChromeProfilesFolder = "");
