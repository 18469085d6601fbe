namespace IxveRo.Manager.Services;

/// <summary>
/// Abstraction over the window-management implementation that the panel
/// drives.
/// </summary>
public interface IGameWindowController : IDisposable
{
    /// <summary>
    /// Both are settable through the interface. Nothing at this level constrains the URL format or
    /// the port range.
    /// </summary>
    string DashboardUrl { get; set; }
    int BoundPort { get; set; }

    ControllerStatusDto GetStatus();

    /// <summary>Returns all resolved active profiles in a display order.</summary>
    IReadOnlyList<ProfileCardDto> GetProfiles();

    /// <summary>
    /// Per-slot methods take the ID as the caller supplied it. AppSettings.TryNormalizeProfileId
    /// maps that form to canonical NC-XX.
    /// </summary>
    Task<ActionResultDto> OpenProfileAsync(string rawProfileId);
    Task<ActionResultDto> FocusProfileAsync(string rawProfileId);
    Task<ActionResultDto> ReloadProfileAsync(string rawProfileId);
    Task<ActionResultDto> RestartProfileAsync(string rawProfileId);
    /// <summary>Closes one slot's window.</summary>
    Task<ActionResultDto> CloseProfileAsync(string rawProfileId);
    /// <summary>Puts one slot into its configured rest mode.</summary>
    Task<ActionResultDto> RestProfileAsync(string rawProfileId);
    /// <summary>Restores the normal game view of one slot.</summary>
    Task<ActionResultDto> WakeProfileAsync(string rawProfileId);
    /// <summary>Clears the latched alert state of one slot.</summary>
    ActionResultDto DismissProfileAlert(string rawProfileId);
    // AppSettings.TryAddNextProfileId and TryRemoveProfileId define the slot rules: the lowest
    // missing slot is added first, and the last remaining slot is never removed.
    /// <summary>Adds the next missing NC-XX slot.</summary>
    Task<ActionResultDto> AddProfileSlotAsync();
    /// <summary>Removes one active slot, optionally deleting its profile data.</summary>
    Task<(bool Success, int StatusCode, string Message)> DeleteProfileSlotAsync(string rawProfileId, bool deleteProfileData);
    /// <summary>Stored proxy for the slot.</summary>
    ProfileProxyDto? GetProfileProxy(string rawProfileId);
    /// <summary>Saves a proxy for one slot.</summary>
    (bool Success, string? Message, ProfileProxyDto? Data) UpdateProfileProxy(string rawProfileId, ProxyUpdateRequest request);
    /// <summary>Clears the saved proxy for one slot.</summary>
    (bool Success, string? Message, ProfileProxyDto? Data) DeleteProfileProxy(string rawProfileId);
    /// <summary>Probes a proxy draft for one slot.</summary>
    Task<ProxyTestResultDto> TestProfileProxyAsync(string rawProfileId, ProxyUpdateRequest? draft);
    ActionResultDto OpenQuickSwitcher();

    /// <summary>Opens every active slot.</summary>
    Task<ActionResultDto> OpenAllAsync();
    Task<ActionResultDto> CloseAllAsync();
    Task<ActionResultDto> RestAllAsync();
    /// <summary>Wakes every currently resting slot.</summary>
    Task<ActionResultDto> WakeAllAsync();
    /// <summary>Repairs the Chrome window grid.</summary>
    Task<ActionResultDto> ReconnectChromeWindowsAsync();
    Task<TileResultDto> TileWindowsAsync();
    /// <summary>Applies one window preset to every slot.</summary>
    Task<ActionResultDto> ApplyWindowPresetToAllAsync(string preset);
    Task<ResourceMetricsDto> GetResourcesAsync();

    SettingsDto GetSettings();
    Task<(bool Success, string? Message, SettingsDto? Data)> UpdateSettingsAsync(SettingsUpdateRequest request);

    /// <summary>
    /// Display names stored through AppSettings are trimmed, flattened to one line and capped at 40
    /// characters.
    /// </summary>
    Task<(bool Success, string? Message, ProfileCardDto? Data)> UpdateProfileDisplayNameAsync(string rawProfileId, string displayName);
    (bool Success, string? Message, ProfileCardDto? Data) UpdateProfileHealthAlert(string rawProfileId, bool enabled);
    (bool Success, string? Message, ProfileCardDto? Data) UpdateProfileAutoRest(string rawProfileId, bool enabled);
    (bool Success, string? Message, ProfileCardDto? Data) UpdateProfileDeathAlert(string rawProfileId, bool enabled);

    /// <summary>Read-only snapshot of the slot's current HUD state.</summary>
    Task<(bool Success, string? Message, string? Json)> InspectProfileHudAsync(string rawProfileId);

    /// <summary>Custom sound availability keyed by kind.</summary>
    Dictionary<string, bool> GetCustomSoundAvailability();
    (bool Success, string Message) SaveCustomSound(string kind, byte[] bytes);
    /// <summary>Loads a custom sound when one is available; otherwise false.</summary>
    bool TryReadCustomSound(string kind, out byte[] bytes);
    /// <summary>Removes a custom sound so the default applies again.</summary>
    bool ResetCustomSound(string kind);

    /// <summary>Telegram alert status.</summary>
    TelegramPublicStatusDto GetTelegramStatus();
    (bool Success, string Message, TelegramPublicStatusDto Data) UpdateTelegramConfig(TelegramUpdateRequest request);
    Task<(bool Success, string Message)> SendTelegramTestAsync();

    event EventHandler? ShutdownRequested;
    event EventHandler? QuickSwitcherRequested;

    void RequestShutdown();
}
