namespace IxveRo.Manager.Services;

/// <summary>Per-event toggles for Telegram notifications.</summary>
public sealed record TelegramEventsConfig(
    bool ProcessFailed = true,
    bool NavigationError = true,
    bool UnexpectedClose = true,
    bool CharacterDead = true,
    bool AutoStopped = true,
    bool WeightHigh = true,
    bool GameDisconnected = true);
