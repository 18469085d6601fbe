/*
 * Immutable request and result records for profile toggles, window presets, window tiling and
 * general actions.
 */
namespace IxveRo.Manager.Services;

public sealed record ProfileAutoRestToggleRequest(bool AutoRestEnabled);
public sealed record ProfileDeathAlertToggleRequest(bool DeathAlertEnabled);
public sealed record WindowPresetRequest(string Preset);

public sealed record TileResultDto(
    int TiledWindows,
    double CellWidth,
    double CellHeight,
    bool IsTooSmall,
    string? WarningMessage);

/// <summary>
/// Profile defaults to null, so results that concern no single profile can leave it out.
/// </summary>
public sealed record ActionResultDto(
    bool Success,
    string Message,
    ProfileCardDto? Profile = null);
