namespace IxveRo.Manager.Services;

/// <summary>HUD state of the game window.</summary>
public sealed record GameHudDto(
    bool HudMonitorActive,
    bool NeedsRestartForHud,
    bool HudDetected,
    string? CharacterName,
    int? Level,
    long? Hp,
    long? MaxHp,
    long? Sp,
    long? MaxSp,
    bool IsDead,
    string? DeathReason,
    string? SourceKind,
    string? JobName = null,
    int? JobLevel = null,
    double? BaseExpPercent = null,
    double? JobExpPercent = null,
    int? WeightPercent = null,
    long? Coins = null,
    string? MapName = null,
    string? Channel = null,
    bool? AutoOn = null,
    string? AutoStateText = null,
    int? StatPoints = null,
    int? SkillPoints = null,
    bool? GameOnline = null
);
