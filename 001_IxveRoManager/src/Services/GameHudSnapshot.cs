using System;
using System.Runtime.CompilerServices;

namespace IxveRo.Manager.Services;

/// <summary>
/// Lightweight snapshot of the game HUD.
/// The HUD value fields are deliberately nullable, so unrecognized values count
/// as "unknown" and not wrongly as 0.
/// </summary>
public sealed record GameHudSnapshot(
	bool Connected,
	bool HudDetected,
	string? CharacterName,
	int? Level,
	long? Hp,
	long? MaxHp,
	long? Sp,
	long? MaxSp,
	bool IsDead,
	string? DeathReason,
	string? PageUrl,
	string SourceKind,
	DateTime SampledUtc,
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
	bool? GameOnline = null);
