/*
 * Stores Telegram alert settings in a JSON file and posts alert messages to the Telegram Bot API
 * sendMessage endpoint. The constructor loads the file once into memory. UpdateConfig validates
 * and merges a request, writes the file, then swaps the in-memory copy. NotifyEvent filters by the
 * master switch and the per-event flag, cleans the text and passes it to EnqueueSendAsync, which
 * checks a config snapshot, enforces a pending cap and chains each send onto the previous one so
 * posts go out one at a time. All mutable state is read and written under one lock, and send
 * outcomes are recorded there for GetPublicStatus.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using IxveRo.Manager.Configuration;

namespace IxveRo.Manager.Services;

/// <summary>
/// Persisted Telegram notification settings.
/// </summary>
public sealed record TelegramStoredConfig(
    bool Enabled,
    string Token,
    string ChatId,
    TelegramEventsConfig Events);

/// <summary>Public (non-secret) view of the current Telegram settings.</summary>
public sealed record TelegramPublicStatusDto(
    bool Enabled,
    bool Configured,
    TelegramEventsConfig Events,
    int PendingCount,
    string? LastError,
    DateTime? LastSentAtUtc);

/// <summary>Server-side update payload. Token may be empty/null to keep current value.</summary>
public sealed record TelegramUpdateRequest(
    bool Enabled,
    string? Token,
    string? ChatId,
    TelegramEventsConfig? Events);

/// <summary>
/// Thread-safe Telegram notifier. All HTTP calls are best-effort and
/// never throw to the caller.
/// </summary>
public sealed partial class TelegramNotifierService : IDisposable
{
    /// <summary>
    /// Counted from enqueue until SendInternalAsync's finally runs, so waiting and in-flight sends
    /// both count; at 50 outstanding, further sends fail at once and set the last error.
    /// </summary>
    private const int MaxPending = 50; // soft cap: reject new sends when reached

    private readonly string _configPath;
    private readonly HttpClient _httpClient;
    private readonly bool _ownsHttpClient;
    private readonly object _sync = new();

    private TelegramStoredConfig _config;
    private int _pendingCount;
    private string? _lastError;
    private DateTime? _lastSentAtUtc;
    /// <summary>
    /// Tail of the send chain: each new send continues from it, and it is then replaced by a
    /// continuation that completes even when that send faults.
    /// </summary>
    private Task _sendQueue = Task.CompletedTask;
    private bool _disposed;

    /// <summary>
    /// A token here is 5–16 digits, a colon, then 20–100 letters, digits, underscores or hyphens;
    /// "1234:" followed by 30 letters fails because it has only four digits.
    /// </summary>
    [GeneratedRegex(@"^\d{5,16}:[A-Za-z0-9_-]{20,100}$", RegexOptions.Compiled)]
    private static partial Regex BotTokenRegex();

    [GeneratedRegex(@"^-?\d{1,22}$", RegexOptions.Compiled)]
    private static partial Regex ChatIdRegex();

    public TelegramNotifierService(string? configPathOverride = null, HttpClient? httpClient = null)
    {
        _configPath = configPathOverride
                      ?? Path.Combine(AppSettings.DataDirectory, "telegram-settings.json");
        // Only a client created here is disposed in Dispose; an injected client stays the
        // caller's.
        _ownsHttpClient = httpClient is null;
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // A missing or unreadable file yields disabled defaults instead of an exception.
        _config = LoadConfigSafe(_configPath);
    }

    public TelegramPublicStatusDto GetPublicStatus()
    {
        lock (_sync)
        {
            // Configured is true only when both token and chat id are non-blank; the token itself
            // is never part of this view.
            return new TelegramPublicStatusDto(
                _config.Enabled,
                !string.IsNullOrWhiteSpace(_config.Token) && !string.IsNullOrWhiteSpace(_config.ChatId),
                _config.Events,
                _pendingCount,
                _lastError,
                _lastSentAtUtc);
        }
    }

    public (bool Success, string? Error, TelegramPublicStatusDto? Status) UpdateConfig(TelegramUpdateRequest request)
    {
        if (request is null) return (false, "Invalid Telegram configuration.", null);

        string token;
        string chatId;
        TelegramEventsConfig newEvents;
        lock (_sync)
        {
            // Empty Token / ChatId values mean "keep stored value".
            token = !string.IsNullOrWhiteSpace(request.Token) ? request.Token!.Trim() : _config.Token;
            chatId = !string.IsNullOrWhiteSpace(request.ChatId) ? request.ChatId!.Trim() : _config.ChatId;
            // A null Events keeps the stored flags; the lock guards only this read of _config.
            newEvents = request.Events ?? _config.Events;
        }

        // Validation runs on the merged values, so stored values are rechecked too; an empty value
        // passes here and is rejected only when enabling.
        if (!string.IsNullOrEmpty(token) && !BotTokenRegex().IsMatch(token))
            return (false, "Invalid Telegram Bot Token format.", null);

        if (!string.IsNullOrEmpty(chatId) && !ChatIdRegex().IsMatch(chatId))
            return (false, "Invalid Telegram Chat ID format.", null);

        // Disabling is allowed with blank credentials, but Enabled=true with no token ever stored
        // returns the "required" error.
        if (request.Enabled)
        {
            if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(chatId))
                return (false, "Bot Token and Chat ID are required before enabling Telegram alerts.", null);
        }

        var merged = new TelegramStoredConfig(request.Enabled, token, chatId, newEvents);
        try
        {
            // The file is written before the in-memory config changes, so a failed write leaves
            // the running settings untouched and reports the exception message.
            SaveConfigAtomic(_configPath, merged);
            lock (_sync)
            {
                _config = merged;
                // Clearing the last error keeps a failure from the old settings out of the new
                // status.
                _lastError = null;
            }
            return (true, null, GetPublicStatus());
        }
        catch (Exception ex)
        {
            return (false, "Failed to save Telegram settings: " + ex.Message, null);
        }
    }

    /// <summary>Enqueue and send a test message to the configured destination.</summary>
    public Task<(bool Success, string? Error)> SendTestMessageAsync()
    {
        var text = LocalizationService.Current.Get(
            "telegram.testMessage",
            "DrameNex: ทดสอบการแจ้งเตือนผ่าน Telegram สำเร็จ");
        // requireEnabled false lets a test go out while alerts are off, though token and chat id
        // are still required.
        return EnqueueSendAsync(text, requireEnabled: false);
    }

    /// <summary>
    /// Emit a best-effort notification. Never throws. Events that are disabled by
    /// the user or when Telegram alerts themselves are off are silently skipped.
    /// </summary>
    public void NotifyEvent(string eventKind, string profileId, string displayName, string thaiReason)
    {
        lock (_sync)
        {
            if (!_config.Enabled) return;
            // Unknown event kinds map to false and are dropped, as is every event while the master
            // switch is off.
            var enabled = eventKind switch
            {
                "processFailed" => _config.Events.ProcessFailed,
                "navigationError" => _config.Events.NavigationError,
                "unexpectedClose" => _config.Events.UnexpectedClose,
                "characterDead" => _config.Events.CharacterDead,
                "autoStopped" => _config.Events.AutoStopped,
                "weightHigh" => _config.Events.WeightHigh,
                "gameDisconnected" => _config.Events.GameDisconnected,
                _ => false
            };
            if (!enabled) return;
        }

        // Line breaks are flattened and names cut to 60 and reasons to 120 characters, so the
        // message stays three lines: header, reason, fixed footer.
        var safeName = SanitizeText(displayName, 60);
        var safeReason = SanitizeText(thaiReason, 120);
        var formatted = $"DrameNex · {profileId} ({safeName})\n{safeReason}\nกรุณาตรวจสอบหน้าต่างเกม";
        // The task is discarded; a failure shows up only as the last error in the status.
        _ = EnqueueSendAsync(formatted, requireEnabled: true);
    }

    /// <summary>
    /// Serialize sends through a simple queue. Returns the task associated with
    /// this particular send so callers can await their own delivery.
    /// </summary>
    private Task<(bool Success, string? Error)> EnqueueSendAsync(string text, bool requireEnabled)
    {
        TelegramStoredConfig snapshot;
        Task<(bool Success, string? Error)> t;

        lock (_sync)
        {
            if (_disposed) return Task.FromResult<(bool, string?)>((false, "Telegram notifier is disposed."));
            // The config is captured once, so a send uses the token and chat id current at enqueue
            // time even if UpdateConfig changes them before it runs.
            snapshot = _config;
            if (requireEnabled && !snapshot.Enabled)
                return Task.FromResult<(bool, string?)>((false, "Telegram alerts are disabled."));
            if (string.IsNullOrWhiteSpace(snapshot.Token) || string.IsNullOrWhiteSpace(snapshot.ChatId))
                return Task.FromResult<(bool, string?)>((false, "Telegram Bot Token and Chat ID are not configured."));

            if (_pendingCount >= MaxPending)
            {
                _lastError = "Telegram alert queue is full.";
                return Task.FromResult<(bool, string?)>((false, _lastError));
            }
            _pendingCount++;
        }

        lock (_sync)
        {
            // ContinueWith returns a task of a task; Unwrap gives one that finishes when the HTTP
            // post does, so the next send waits for the whole post, not just its start.
            t = _sendQueue.ContinueWith(
                _ => SendInternalAsync(snapshot, text),
                CancellationToken.None,
                TaskContinuationOptions.None,
                TaskScheduler.Default).Unwrap();

            // This continuation runs whatever the outcome of t, so one failed send does not stop
            // the sends queued after it.
            _sendQueue = t.ContinueWith(
                _ => { }, // observe result exceptions
                TaskScheduler.Default);
        }
        return t;
    }

    private async Task<(bool Success, string? Error)> SendInternalAsync(TelegramStoredConfig snapshot, string text)
    {
        try
        {
            // The token travels in the URL path, as the Bot API expects.
            var url = $"https://api.telegram.org/bot{snapshot.Token}/sendMessage";
            using var resp = await _httpClient.PostAsJsonAsync(url, new
            {
                chat_id = snapshot.ChatId,
                text,
                disable_web_page_preview = false
            });
            // Non-2xx replies report only the numeric status code; the body is not read.
            if (!resp.IsSuccessStatusCode)
            {
                var msg = $"Telegram HTTP {(int)resp.StatusCode}";
                lock (_sync) { _lastError = msg; }
                return (false, msg);
            }

            // Best-effort response validation only; we never store the result body.
            using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync());
            // A 2xx reply still counts as a failure unless its JSON has "ok" set to true; a
            // non-boolean "ok" makes GetBoolean throw and lands in the catch.
            if (!doc.RootElement.TryGetProperty("ok", out var okProp) || !okProp.GetBoolean())
            {
                lock (_sync) { _lastError = "Telegram API did not confirm delivery."; }
                return (false, "Telegram API did not confirm delivery.");
            }

            lock (_sync) { _lastSentAtUtc = DateTime.UtcNow; _lastError = null; }
            return (true, null);
        }
        catch
        {
            // Any exception, including the 10-second client timeout and JSON parse errors, is
            // reported as a connection failure, so no exception reaches the caller.
            lock (_sync) { _lastError = "Unable to connect to Telegram API."; }
            return (false, "Unable to connect to Telegram API.");
        }
        finally
        {
            // Pairs with the increment in EnqueueSendAsync; the clamp keeps the count from going
            // below zero.
            lock (_sync) { _pendingCount = Math.Max(0, _pendingCount - 1); }
        }
    }

    private static string SanitizeText(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var clean = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
        // For example, a 150-character reason keeps its first 120 characters; blank input becomes
        // an empty string.
        return clean.Length <= maxLength ? clean : clean[..maxLength];
    }

    private static TelegramStoredConfig LoadConfigSafe(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                var loaded = JsonSerializer.Deserialize<TelegramStoredConfig>(json);
                // JSON lacking fields can deserialize with null members, so token and chat id
                // become empty strings and missing events become all-on flags.
                if (loaded is not null)
                    return loaded with
                    {
                        Token = loaded.Token ?? string.Empty,
                        ChatId = loaded.ChatId ?? string.Empty,
                        Events = loaded.Events ?? new TelegramEventsConfig(true, true, true, true, true, true, true)
                    };
            }
        }
        catch { /* fall through to defaults */ }
        // Defaults: alerts off, no credentials, every event flag on.
        return new TelegramStoredConfig(false, string.Empty, string.Empty, new TelegramEventsConfig(true, true, true, true, true, true, true));
    }

    private static void SaveConfigAtomic(string path, TelegramStoredConfig config)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The full JSON goes to a sibling temp file first, and the target is replaced by the move
        // only after that write completes.
        var tempPath = path + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(tempPath, path, overwrite: true);
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed) return;
            // Once set, EnqueueSendAsync refuses new sends; sends already queued are not
            // cancelled.
            _disposed = true;
        }

        if (_ownsHttpClient)
            _httpClient.Dispose();
    }
}
