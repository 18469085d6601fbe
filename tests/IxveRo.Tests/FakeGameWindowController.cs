/*
 * Stands in for the game window controller. Nearly every member goes through Act, which appends
 * 'Member' or 'Member:argument' to Calls under a lock and builds an ActionResultDto from the
 * Failing set and the Cards list. Tests fill Cards, DeleteResult or Failing before starting the
 * server. They then read Calls to see which actions the pages triggered. All other answers are
 * fixed values.
 */
using IxveRo.Manager.Models;
using IxveRo.Manager.Services;

namespace IxveRo.Tests;

/// <summary>
/// An IGameWindowController written for the tests: it records every call as "Member:argument"
/// and answers with plain values, so LocalWebServer and the pages can be driven without windows.
/// </summary>
public sealed class FakeGameWindowController : IGameWindowController
{
    /// <summary>
    /// Appended under a lock on this list, so readers should take the same lock, as the dashboard
    /// tests do.
    /// </summary>
    public List<string> Calls { get; } = new();
    /// <summary>
    /// Source of every card lookup, of the status counts and of the id list in the settings.
    /// </summary>
    public List<ProfileCardDto> Cards { get; } = new();
    /// <summary>The (Success, StatusCode, Message) that DeleteProfileSlotAsync answers.</summary>
    public (bool, int, string) DeleteResult { get; set; } = (true, 200, "Removed");
    public string DashboardUrl { get; set; } = "";
    public int BoundPort { get; set; }
    /// <summary>Members named here answer Success = false.</summary>
    public HashSet<string> Failing { get; } = new();

    /// <summary>
    /// Success is false when the caller passes false or when the member is in Failing. The card is
    /// the one whose Id equals id. For example, Act("Open", "NC-02") records Open:NC-02.
    /// </summary>
    private ActionResultDto Act(string member, string? id = null, bool success = true)
    {
        lock (Calls) Calls.Add(id is null ? member : member + ":" + id);
        return new ActionResultDto(success && !Failing.Contains(member), member + " " + id, Cards.FirstOrDefault(c => c.Id == id));
    }

    /// <summary>
    /// The open count comes from IsOpen, so with the dashboard tests' two cards this reports 1 open
    /// out of 2.
    /// </summary>
    public ControllerStatusDto GetStatus() => new("DrameNex", "test", DashboardUrl, BoundPort, Cards.Count(c => c.IsOpen), Cards.Count,
        false, "https://game.example/", 1200, "udf", 5, "Ready", new[] { "[00:00:00] started" });
    public IReadOnlyList<ProfileCardDto> GetProfiles() => Cards.ToArray();
    public Task<ActionResultDto> OpenProfileAsync(string id) => Task.FromResult(Act("Open", id));
    public Task<ActionResultDto> FocusProfileAsync(string id) => Task.FromResult(Act("Focus", id));
    public Task<ActionResultDto> ReloadProfileAsync(string id) => Task.FromResult(Act("Reload", id));
    public Task<ActionResultDto> RestartProfileAsync(string id) => Task.FromResult(Act("Restart", id));
    public Task<ActionResultDto> CloseProfileAsync(string id) => Task.FromResult(Act("Close", id));
    /// <summary>
    /// Rest succeeds only for a card that exists and is open; a closed or unknown id answers
    /// failure.
    /// </summary>
    public Task<ActionResultDto> RestProfileAsync(string id) => Task.FromResult(Act("Rest", id, Cards.Any(c => c.Id == id && c.IsOpen)));
    public Task<ActionResultDto> WakeProfileAsync(string id) => Task.FromResult(Act("Wake", id));
    public ActionResultDto DismissProfileAlert(string id) => Act("Dismiss", id);
    public Task<ActionResultDto> AddProfileSlotAsync() => Task.FromResult(Act("AddSlot"));
    /// <summary>
    /// The call is recorded with the delete flag, e.g. DeleteSlot:NC-01:True, but the answer is
    /// always DeleteResult, whatever Failing holds.
    /// </summary>
    public Task<(bool Success, int StatusCode, string Message)> DeleteProfileSlotAsync(string id, bool deleteProfileData)
    {
        Act("DeleteSlot", id + ":" + deleteProfileData);
        return Task.FromResult(DeleteResult);
    }
    public ProfileProxyDto? GetProfileProxy(string id) => Cards.FirstOrDefault(c => c.Id == id)?.Proxy;
    public (bool Success, string? Message, ProfileProxyDto? Data) UpdateProfileProxy(string id, ProxyUpdateRequest request)
    {
        // Only the request's host is recorded.
        Act("UpdateProxy", id + ":" + request.Host);
        return (true, null, GetProfileProxy(id));
    }
    public (bool Success, string? Message, ProfileProxyDto? Data) DeleteProfileProxy(string id)
    {
        Act("DeleteProxy", id);
        return (true, null, GetProfileProxy(id));
    }
    public Task<ProxyTestResultDto> TestProfileProxyAsync(string id, ProxyUpdateRequest? draft)
    {
        Act("TestProxy", id + ":" + draft?.Host);
        return Task.FromResult(new ProxyTestResultDto(false, "", 0, "no upstream", GetProfileProxy(id)!));
    }
    /// <summary>
    /// Raises QuickSwitcherRequested before the call is recorded.
    /// </summary>
    public ActionResultDto OpenQuickSwitcher()
    {
        QuickSwitcherRequested?.Invoke(this, EventArgs.Empty);
        return Act("QuickSwitch");
    }
    public Task<ActionResultDto> OpenAllAsync() => Task.FromResult(Act("OpenAll"));
    public Task<ActionResultDto> CloseAllAsync() => Task.FromResult(Act("CloseAll"));
    public Task<ActionResultDto> RestAllAsync() => Task.FromResult(Act("RestAll"));
    public Task<ActionResultDto> WakeAllAsync() => Task.FromResult(Act("WakeAll"));
    public Task<ActionResultDto> ReconnectChromeWindowsAsync() => Task.FromResult(Act("Reconnect"));
    public Task<TileResultDto> TileWindowsAsync()
    {
        Act("Tile");
        return Task.FromResult(new TileResultDto(Cards.Count(c => c.IsOpen), 640, 360, false, null));
    }
    public Task<ActionResultDto> ApplyWindowPresetToAllAsync(string preset) => Task.FromResult(Act("Preset", preset));
    public Task<ResourceMetricsDto> GetResourcesAsync() => Task.FromResult(new ResourceMetricsDto("Idle", false, null, null, null, null,
        "Idle", "N/A", null, 0, 0, 0, new ProcessKindSummary(0, 0, 0, 0, 0), 0, "Idle", DateTime.UtcNow));
    /// <summary>
    /// Fixed settings with empty maps; only the last value, the list of card ids, follows Cards.
    /// </summary>
    public SettingsDto GetSettings() => new("https://game.example/", 1200, new Dictionary<string, string>(), "udf", true, 2, "tile-3x2", "default",
        new Dictionary<string, bool>(), false, "hide-render", "keep", true, true, "chrome", true, "profiles", true, true, 0,
        new Dictionary<string, bool>(), false, 0, true, false, new Dictionary<string, bool>(), 6, true, false, 90, Cards.Select(c => c.Id).ToArray());
    public Task<(bool Success, string? Message, SettingsDto? Data)> UpdateSettingsAsync(SettingsUpdateRequest request)
    {
        // Records only the health-alert map, as comma-joined id=value pairs such as
        // UpdateSettings:NC-02=False, which is the shape the settings test waits for. A null map
        // records an empty list.
        Act("UpdateSettings", string.Join(",", (request.ProfileHealthAlerts ?? new()).Select(kv => kv.Key + "=" + kv.Value)));
        return Task.FromResult<(bool, string?, SettingsDto?)>((true, null, GetSettings()));
    }
    public Task<(bool Success, string? Message, ProfileCardDto? Data)> UpdateProfileDisplayNameAsync(string id, string displayName)
        => Task.FromResult(Toggle("Rename", id, displayName));
    public (bool Success, string? Message, ProfileCardDto? Data) UpdateProfileHealthAlert(string id, bool enabled) => Toggle("HealthAlert", id, enabled);
    public (bool Success, string? Message, ProfileCardDto? Data) UpdateProfileAutoRest(string id, bool enabled) => Toggle("AutoRest", id, enabled);
    public (bool Success, string? Message, ProfileCardDto? Data) UpdateProfileDeathAlert(string id, bool enabled) => Toggle("DeathAlert", id, enabled);
    /// <summary>
    /// Looks up the card and records the call even when the id is unknown, answering failure with
    /// an invalid-id message in that case. The value is printed in its default string form, so
    /// false shows as False.
    /// </summary>
    private (bool, string?, ProfileCardDto?) Toggle(string member, string id, object value)
    {
        var card = Cards.FirstOrDefault(c => c.Id == id);
        Act(member, id + ":" + value);
        return card is null ? (false, $"Invalid profile ID '{id}'.", null) : (true, null, card);
    }
    public Task<(bool Success, string? Message, string? Json)> InspectProfileHudAsync(string id)
    {
        Act("InspectHud", id);
        // Answers the same small JSON payload for any id.
        return Task.FromResult<(bool, string?, string?)>((true, null, "{\"texts\":[]}"));
    }
    public Dictionary<string, bool> GetCustomSoundAvailability() => new() { ["processFailed"] = false };
    public (bool Success, string Message) SaveCustomSound(string kind, byte[] bytes)
    {
        Act("SaveSound", kind + ":" + bytes.Length);
        return (true, "");
    }
    /// <summary>
    /// No custom sound is ever stored, so every read fails and hands back an empty array.
    /// </summary>
    public bool TryReadCustomSound(string kind, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        return false;
    }
    /// <summary>
    /// Succeeds unless ResetSound is in Failing.
    /// </summary>
    public bool ResetCustomSound(string kind) => Act("ResetSound", kind).Success;
    public TelegramPublicStatusDto GetTelegramStatus() => new(false, false, new TelegramEventsConfig(), 0, null, null);
    public (bool Success, string Message, TelegramPublicStatusDto Data) UpdateTelegramConfig(TelegramUpdateRequest request)
    {
        Act("UpdateTelegram", request.ChatId);
        return (true, "", GetTelegramStatus());
    }
    /// <summary>
    /// Success follows Failing through Act, and the message is always empty.
    /// </summary>
    public Task<(bool Success, string Message)> SendTelegramTestAsync() => Task.FromResult((Act("TelegramTest").Success, ""));
    public event EventHandler? ShutdownRequested;
    public event EventHandler? QuickSwitcherRequested;
    /// <summary>
    /// Records the call before raising ShutdownRequested, so a handler already sees it in Calls.
    /// </summary>
    public void RequestShutdown()
    {
        Act("Shutdown");
        ShutdownRequested?.Invoke(this, EventArgs.Empty);
    }
    public void Dispose() { }
}
