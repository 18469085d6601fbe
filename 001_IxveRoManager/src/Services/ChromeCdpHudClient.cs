using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IxveRo.Manager.Services;

/// <summary>
/// Chrome DevTools Protocol client for the loopback debug port of a game Chrome. The HUD is read
/// from the page's visible text by a read-only script; reload, the memory-pressure trim and the
/// browser close are the only commands that act on the browser. One instance serves concurrent
/// calls for many ports: each call opens its own WebSocket to the page target.
/// </summary>
public sealed class ChromeCdpHudClient : IDisposable
{
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromMilliseconds(2000);
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromMilliseconds(1500);

    // Reads only the URL, the title and the body's visible text; it changes nothing on the page.
    private const string ReadScript =
        "({ url: location.href, title: document.title, text: document.body ? document.body.innerText.slice(0, 20000) : '' })";

    private const RegexOptions Rx = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Multiline | RegexOptions.Compiled;
    private const string Sep = @"[:：]?\s*";
    // A labelled value ends at the line's end, a "|", "·" or "(" separator, or a following "Lv".
    private const string End = @"(?=\s*(?:$|[|·(]|\b(?:Job\s*)?Lv(?![a-z])))";
    private static readonly Regex NameRx = new(@"^\s*(?:Character|Char|Name|ชื่อ)\s*[:：]\s*(?<v>[^\n|·]+?)" + End, Rx);
    // An unlabelled "<name> Lv.<n>" line, as a HUD's name plate shows it.
    private static readonly Regex NamePlateRx = new(@"^\s*(?!(?:Job|Base|Lv)\b)(?<v>[^\s:：|·][^\n:：|·]{0,23}?)\s+Lv\.?\s*\d{1,4}\s*$", Rx);
    private static readonly Regex LevelRx = new(@"^(?!\s*Job\b)[^\n]*?(?<!\bJob\s*)\b(?:Base\s*)?Lv\.?\s*" + Sep + @"(?<v>\d{1,4})\b", Rx);
    private static readonly Regex HpRx = new(@"\bHP\s*" + Sep + @"(?<a>\d[\d,]*)\s*/\s*(?<b>\d[\d,]*)", Rx);
    private static readonly Regex SpRx = new(@"\bSP\s*" + Sep + @"(?<a>\d[\d,]*)\s*/\s*(?<b>\d[\d,]*)", Rx);
    private static readonly Regex JobNameRx = new(@"\b(?:Job|Class|อาชีพ)\s*[:：]\s*(?<v>[^\n|·\d]+?)" + End, Rx);
    private static readonly Regex JobLevelRx = new(@"\bJob\b[^\n]*?\bLv\.?\s*" + Sep + @"(?<v>\d{1,4})\b", Rx);
    private static readonly Regex BaseExpRx = new(@"(?<!\bJob\s*)\b(?:Base\s*)?Exp\.?\s*" + Sep + @"(?<v>\d{1,3}(?:[.,]\d+)?)\s*%", Rx);
    private static readonly Regex JobExpRx = new(@"\bJob\s*Exp\.?\s*" + Sep + @"(?<v>\d{1,3}(?:[.,]\d+)?)\s*%", Rx);
    private static readonly Regex WeightRx = new(@"(?:\bWeight|น้ำหนัก)\s*" + Sep + @"(?:(?<p>\d{1,3}(?:\.\d+)?)\s*%|(?<a>\d[\d,]*)\s*/\s*(?<b>\d[\d,]*))", Rx);
    private static readonly Regex CoinsRx = new(@"(?:\b(?:Coins?|Zeny)|เหรียญ)\s*" + Sep + @"(?<v>\d[\d,]*)", Rx);
    private static readonly Regex MapRx = new(@"(?:\bMap|แผนที่)\s*[:：]\s*(?<v>[^\n|·(,]+?)\s*(?=$|[|·(,]|\bCh(?:annel)?\.?\s*[:：]?\s*\d)", Rx);
    private static readonly Regex ChannelRx = new(@"\bCh(?:annel)?\.?\s*" + Sep + @"(?<v>\d{1,3})\b", Rx);
    private static readonly Regex AutoRx = new(@"\bAUTO\s*" + Sep + @"(?<v>ON|OFF|เปิด|ปิด)(?![A-Za-z])(?:\s*(?:\((?<s>[^)\n]+)\)|[-–·]\s*(?<s>[^\n|·]+)))?", Rx);
    private static readonly Regex StatPointsRx = new(@"\bStat(?:us)?\s*Points?\s*" + Sep + @"(?<v>\d{1,5})\b", Rx);
    private static readonly Regex SkillPointsRx = new(@"\bSkill\s*Points?\s*" + Sep + @"(?<v>\d{1,5})\b", Rx);
    private static readonly Regex DeathRx = new(@"^[^\n]*(?:\bYou\s+(?:have\s+)?died\b|\bYou\s+are\s+dead\b|\bKilled\s+by\b|^\s*Dead\s*!?\s*$|ตัวละครตาย|คุณตาย)[^\n]*", Rx);
    private static readonly Regex OfflineRx = new(@"\b(?:Disconnected|Connection\s+(?:lost|closed)|Offline|Reconnecting|Not\s+connected)\b|ขาดการเชื่อมต่อ", Rx);
    private static readonly Regex OnlineRx = new(@"\b(?:Online|Connected)\b", Rx);

    private readonly HttpClient _http = new();

    /// <summary>
    /// An unreachable port, a missing page or a failed evaluation gives Connected=false and
    /// SourceKind "none" rather than an exception. Bounded by a 2 s timeout.
    /// </summary>
    public async Task<GameHudSnapshot> ReadHudSnapshotAsync(int debugPort)
    {
        var sampled = DateTime.UtcNow;
        if (debugPort <= 0)
            return Unreadable(null, sampled);

        using var cts = new CancellationTokenSource(ReadTimeout);
        string? pageUrl = null;
        try
        {
            var page = await FindPageTargetAsync(_http, debugPort, cts.Token).ConfigureAwait(false);
            if (page is null)
                return Unreadable(null, sampled);
            pageUrl = page.Value.Url;
            var value = await EvaluateAsync(page.Value.WebSocketUrl, cts.Token).ConfigureAwait(false);
            return ParseHudText(GetString(value, "text"), GetString(value, "url") ?? pageUrl, sampled);
        }
        catch (Exception ex) when (IsTransportFailure(ex))
        {
            return Unreadable(pageUrl, sampled);
        }
    }

    /// <summary>
    /// JSON of the page targets, the page's URL, title and visible lines, each field's matched
    /// text and the resulting snapshot. Null when the page cannot be reached or evaluated.
    /// </summary>
    public async Task<string?> InspectHudStructureJsonAsync(int debugPort)
    {
        if (debugPort <= 0)
            return null;
        try
        {
            using var cts = new CancellationTokenSource(CommandTimeout);
            var targets = await GetTargetsAsync(_http, debugPort, cts.Token).ConfigureAwait(false);
            var page = PickPage(targets);
            if (page is null)
                return null;
            var value = await EvaluateAsync(page.Value.WebSocketUrl, cts.Token).ConfigureAwait(false);
            var text = GetString(value, "text") ?? string.Empty;
            var matches = new Dictionary<string, string>();
            var snapshot = ParseHudText(text, GetString(value, "url") ?? page.Value.Url, DateTime.UtcNow, matches);
            var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var report = new
            {
                debugPort,
                pageUrl = snapshot.PageUrl,
                title = GetString(value, "title"),
                targets = targets.EnumerateArray().Select(t => new
                {
                    type = GetString(t, "type"),
                    url = GetString(t, "url"),
                    title = GetString(t, "title"),
                }).ToArray(),
                textLength = text.Length,
                lineCount = lines.Length,
                lines = lines.Take(100).Select(l => l.Length <= 200 ? l : l[..200]).ToArray(),
                matches,
                snapshot,
            };
            return JsonSerializer.Serialize(report, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = true,
            });
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Page.reload when the page is on the game (same page, or the same http(s) host as
    /// <paramref name="gameUrl"/>), otherwise Page.navigate to <paramref name="gameUrl"/>.
    /// </summary>
    public async Task<(bool Ok, string? Error)> ReloadPageAsync(int debugPort, string gameUrl)
    {
        if (debugPort <= 0)
            return (false, "No Chrome debug port is known for this window. Restart it once to enable reload.");
        try
        {
            using var cts = new CancellationTokenSource(CommandTimeout);
            var page = await FindPageTargetAsync(_http, debugPort, cts.Token).ConfigureAwait(false);
            if (page is null)
                return (false, $"No page target on debug port {debugPort}.");

            using var ws = await ConnectAsync(page.Value.WebSocketUrl, cts.Token).ConfigureAwait(false);
            if (IsOnGame(page.Value.Url, gameUrl) || !Uri.TryCreate(gameUrl, UriKind.Absolute, out _))
            {
                await SendAsync(ws, 1, "Page.reload", new { ignoreCache = false }, cts.Token).ConfigureAwait(false);
                return (true, null);
            }

            var result = await SendAsync(ws, 1, "Page.navigate", new { url = gameUrl }, cts.Token).ConfigureAwait(false);
            var navigateError = GetString(result, "errorText");
            return string.IsNullOrEmpty(navigateError)
                ? (true, null)
                : (false, $"Navigation to {gameUrl} failed: {navigateError}");
        }
        catch (Exception ex)
        {
            return (false, $"Reload over debug port {debugPort} failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends a critical memory-pressure notification to all of the browser's processes, then a
    /// garbage collection of the page's heap. False when no page target was found.
    /// </summary>
    public async Task<bool> TriggerMemoryPressureTrimAsync(int debugPort)
    {
        if (debugPort <= 0)
            return false;
        using var cts = new CancellationTokenSource(CommandTimeout);
        var page = await FindPageTargetAsync(_http, debugPort, cts.Token).ConfigureAwait(false);
        if (page is null)
            return false;
        using var ws = await ConnectAsync(page.Value.WebSocketUrl, cts.Token).ConfigureAwait(false);
        await SendAsync(ws, 1, "Memory.simulatePressureNotification", new { level = "critical" }, cts.Token).ConfigureAwait(false);
        await SendAsync(ws, 2, "HeapProfiler.collectGarbage", null, cts.Token).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Browser.close on the browser target from /json/version. Never throws: a browser that is
    /// already closing or gone gives false. Bounded by 1.5 s.
    /// </summary>
    public static async Task<bool> TryCloseBrowserGracefullyAsync(int debugPort, CancellationToken cancellationToken = default)
    {
        if (debugPort <= 0)
            return false;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(CloseTimeout);
            using var http = new HttpClient();
            var version = await GetJsonAsync(http, $"http://127.0.0.1:{debugPort}/json/version", cts.Token).ConfigureAwait(false);
            var browserUrl = GetString(version, "webSocketDebuggerUrl");
            if (string.IsNullOrEmpty(browserUrl))
                return false;
            using var ws = await ConnectAsync(browserUrl, cts.Token).ConfigureAwait(false);
            await SendTextAsync(ws, new { id = 1, method = "Browser.close" }, cts.Token).ConfigureAwait(false);
            try
            {
                await ReceiveResponseAsync(ws, 1, cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsTransportFailure(ex))
            {
                // The browser may drop the socket before it answers; the command was sent.
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// Applies the HUD patterns to the page's visible text. Fields that no pattern finds stay null.
    /// The HUD counts as detected when two of name, level, HP, SP and map were found. When
    /// <paramref name="matches"/> is given, each field's matched text is added to it.
    /// </summary>
    internal static GameHudSnapshot ParseHudText(string? text, string? pageUrl, DateTime sampledUtc, IDictionary<string, string>? matches = null)
    {
        text ??= string.Empty;
        Match Find(Regex rx, string field)
        {
            var m = rx.Match(text);
            if (m.Success && matches is not null)
                matches[field] = m.Value.Trim();
            return m;
        }

        var name = Find(NameRx, "characterName");
        if (!name.Success)
            name = Find(NamePlateRx, "characterName");
        var level = Find(LevelRx, "level");
        var hp = Find(HpRx, "hp");
        var sp = Find(SpRx, "sp");
        var jobName = Find(JobNameRx, "jobName");
        var jobLevel = Find(JobLevelRx, "jobLevel");
        var baseExp = Find(BaseExpRx, "baseExpPercent");
        var jobExp = Find(JobExpRx, "jobExpPercent");
        var weight = Find(WeightRx, "weightPercent");
        var coins = Find(CoinsRx, "coins");
        var map = Find(MapRx, "mapName");
        var channel = Find(ChannelRx, "channel");
        var auto = Find(AutoRx, "auto");
        var statPoints = Find(StatPointsRx, "statPoints");
        var skillPoints = Find(SkillPointsRx, "skillPoints");
        var death = Find(DeathRx, "death");
        var offline = Find(OfflineRx, "offline");
        var online = offline.Success ? Match.Empty : Find(OnlineRx, "online");

        long? hpValue = hp.Success ? ParseLong(hp.Groups["a"].Value) : null;
        long? maxHp = hp.Success ? ParseLong(hp.Groups["b"].Value) : null;
        int? weightPercent = null;
        if (weight.Groups["p"].Success)
            weightPercent = (int)Math.Round(double.Parse(weight.Groups["p"].Value, CultureInfo.InvariantCulture));
        else if (weight.Success && ParseLong(weight.Groups["a"].Value) is long carried &&
                 ParseLong(weight.Groups["b"].Value) is long capacity && capacity > 0)
            weightPercent = (int)Math.Round(carried * 100.0 / capacity);

        // HP 0 of a known maximum is a death even without a death message.
        var isDead = death.Success || (hpValue == 0 && maxHp > 0);
        string? deathReason = death.Success ? Clip(death.Value.Trim(), 120) : isDead ? "HP 0" : null;

        var core = new[] { name.Success, level.Success, hp.Success, sp.Success, map.Success }.Count(found => found);
        string? autoState = auto.Groups["s"].Success ? auto.Groups["s"].Value.Trim() : null;
        return new GameHudSnapshot(
            Connected: true,
            HudDetected: core >= 2,
            CharacterName: name.Success ? name.Groups["v"].Value.Trim() : null,
            Level: level.Success ? ParseInt(level.Groups["v"].Value) : null,
            Hp: hpValue,
            MaxHp: maxHp,
            Sp: sp.Success ? ParseLong(sp.Groups["a"].Value) : null,
            MaxSp: sp.Success ? ParseLong(sp.Groups["b"].Value) : null,
            IsDead: isDead,
            DeathReason: deathReason,
            PageUrl: pageUrl,
            SourceKind: "dom-text",
            SampledUtc: sampledUtc,
            JobName: jobName.Success ? jobName.Groups["v"].Value.Trim() : null,
            JobLevel: jobLevel.Success ? ParseInt(jobLevel.Groups["v"].Value) : null,
            BaseExpPercent: baseExp.Success ? ParsePercent(baseExp.Groups["v"].Value) : null,
            JobExpPercent: jobExp.Success ? ParsePercent(jobExp.Groups["v"].Value) : null,
            WeightPercent: weightPercent,
            Coins: coins.Success ? ParseLong(coins.Groups["v"].Value) : null,
            MapName: map.Success ? map.Groups["v"].Value.Trim() : null,
            Channel: channel.Success ? "Ch " + ParseInt(channel.Groups["v"].Value) : null,
            AutoOn: auto.Success ? auto.Groups["v"].Value.ToUpperInvariant() is "ON" or "เปิด" : null,
            AutoStateText: string.IsNullOrEmpty(autoState) ? null : Clip(autoState, 60),
            StatPoints: statPoints.Success ? ParseInt(statPoints.Groups["v"].Value) : null,
            SkillPoints: skillPoints.Success ? ParseInt(skillPoints.Groups["v"].Value) : null,
            GameOnline: offline.Success ? false : online.Success ? true : null);
    }

    private static GameHudSnapshot Unreadable(string? pageUrl, DateTime sampledUtc) =>
        new(false, false, null, null, null, null, null, null, false, null, pageUrl, "none", sampledUtc);

    private static long? ParseLong(string raw) =>
        long.TryParse(raw.Replace(",", ""), NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : null;

    private static int? ParseInt(string raw) =>
        int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : null;

    private static double? ParsePercent(string raw) =>
        double.TryParse(raw.Replace(',', '.'), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var v) ? v : null;

    private static string Clip(string value, int max) => value.Length <= max ? value : value[..max];

    private static bool IsTransportFailure(Exception ex) =>
        ex is HttpRequestException or WebSocketException or OperationCanceledException or JsonException
            or IOException or InvalidOperationException;

    private static bool IsOnGame(string? pageUrl, string? gameUrl)
    {
        if (string.IsNullOrWhiteSpace(gameUrl) || string.IsNullOrEmpty(pageUrl))
            return false;
        if (pageUrl.StartsWith(gameUrl, StringComparison.OrdinalIgnoreCase))
            return true;
        return Uri.TryCreate(pageUrl, UriKind.Absolute, out var page) &&
               Uri.TryCreate(gameUrl, UriKind.Absolute, out var game) &&
               (page.Scheme == Uri.UriSchemeHttp || page.Scheme == Uri.UriSchemeHttps) &&
               string.Equals(page.Scheme, game.Scheme, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(page.Authority, game.Authority, StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<JsonElement> GetJsonAsync(HttpClient http, string url, CancellationToken ct)
    {
        using var response = await http.GetAsync(url, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        return doc.RootElement.Clone();
    }

    private static Task<JsonElement> GetTargetsAsync(HttpClient http, int port, CancellationToken ct) =>
        GetJsonAsync(http, $"http://127.0.0.1:{port}/json", ct);

    private static async Task<(string Url, string WebSocketUrl)?> FindPageTargetAsync(HttpClient http, int port, CancellationToken ct) =>
        PickPage(await GetTargetsAsync(http, port, ct).ConfigureAwait(false));

    /// <summary>The first target of type "page" that has a WebSocket and is not a DevTools window.</summary>
    private static (string Url, string WebSocketUrl)? PickPage(JsonElement targets)
    {
        if (targets.ValueKind != JsonValueKind.Array)
            return null;
        foreach (var target in targets.EnumerateArray())
        {
            var url = GetString(target, "url") ?? string.Empty;
            var ws = GetString(target, "webSocketDebuggerUrl");
            if (GetString(target, "type") == "page" && !string.IsNullOrEmpty(ws) &&
                !url.StartsWith("devtools://", StringComparison.OrdinalIgnoreCase))
                return (url, ws);
        }
        return null;
    }

    private static string? GetString(JsonElement element, string property) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(property, out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static async Task<JsonElement> EvaluateAsync(string webSocketUrl, CancellationToken ct)
    {
        using var ws = await ConnectAsync(webSocketUrl, ct).ConfigureAwait(false);
        var result = await SendAsync(ws, 1, "Runtime.evaluate", new
        {
            expression = ReadScript,
            returnByValue = true,
            silent = true,
        }, ct).ConfigureAwait(false);
        if (result.TryGetProperty("exceptionDetails", out var exception))
            throw new InvalidOperationException("HUD script failed: " + GetString(exception, "text"));
        return result.TryGetProperty("result", out var remote) && remote.TryGetProperty("value", out var value)
            ? value
            : default;
    }

    private static async Task<ClientWebSocket> ConnectAsync(string webSocketUrl, CancellationToken ct)
    {
        var ws = new ClientWebSocket();
        try
        {
            await ws.ConnectAsync(new Uri(webSocketUrl), ct).ConfigureAwait(false);
            return ws;
        }
        catch
        {
            ws.Dispose();
            throw;
        }
    }

    /// <summary>Sends one command and returns its result; a protocol error becomes an InvalidOperationException.</summary>
    private static async Task<JsonElement> SendAsync(ClientWebSocket ws, int id, string method, object? parameters, CancellationToken ct)
    {
        await SendTextAsync(ws, parameters is null
            ? new { id, method }
            : (object)new { id, method, @params = parameters }, ct).ConfigureAwait(false);
        var response = await ReceiveResponseAsync(ws, id, ct).ConfigureAwait(false);
        if (response.TryGetProperty("error", out var error))
            throw new InvalidOperationException($"{method}: {GetString(error, "message") ?? error.ToString()}");
        return response.TryGetProperty("result", out var result) ? result : default;
    }

    private static Task SendTextAsync(ClientWebSocket ws, object message, CancellationToken ct) =>
        ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, ct);

    /// <summary>Reads messages until the response with <paramref name="id"/>; events in between are skipped.</summary>
    private static async Task<JsonElement> ReceiveResponseAsync(ClientWebSocket ws, int id, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            message.SetLength(0);
            WebSocketReceiveResult received;
            do
            {
                received = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                if (received.MessageType == WebSocketMessageType.Close)
                    throw new WebSocketException("The DevTools socket was closed.");
                message.Write(buffer, 0, received.Count);
            } while (!received.EndOfMessage);

            using var doc = JsonDocument.Parse(message.ToArray());
            if (doc.RootElement.TryGetProperty("id", out var responseId) && responseId.GetInt32() == id)
                return doc.RootElement.Clone();
        }
    }
}
