/*
 * Loads one locale's JSON file from a directory and flattens nested objects into dotted keys in a
 * case-insensitive dictionary. Current lazily loads th-TH from wwwroot/i18n under the app base
 * directory on first access and keeps it. Get, Format and TranslateDetailStatus read from that
 * dictionary. A missing file gives an empty dictionary, so every lookup returns its fallback or
 * the key itself.
 */
using System.IO;
using System.Text.Json;

namespace IxveRo.Manager.Services;

/// <summary>
/// หัวหน้าบริการแปลภาษา (Localization Manager) ของแอป
/// รองรับการโหลดไฟล์ JSON แบบ Dynamic โดยแปลงโครงสร้างซ้อน (nested hierarchy)
/// ให้กลายเป็น Dictionary แบบแบน (Flat Keys เดี่ยว) เพื่อให้ค้นหาได้รวดเร็วระดับ O(1)
/// </summary>
public sealed class LocalizationService
{
    public const string DefaultLocale = "th-TH";

    /// <summary>
    /// Lazy builds the instance once on first access, so later edits to the file are not seen.
    /// </summary>
    private static readonly Lazy<LocalizationService> SharedInstance = new(() =>
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "wwwroot", "i18n");
        return LoadFromDirectory(dir, DefaultLocale);
    });

    public static LocalizationService Current => SharedInstance.Value;

    public string Locale { get; }

    private readonly Dictionary<string, string> _entries;

    public int EntryCount => _entries.Count;

    public LocalizationService(string locale, Dictionary<string, string> entries)
    {
        Locale = locale;
        _entries = entries;
    }

    /// <summary>
    /// โหลดไฟล์ภาษาจากโฟลเดอร์ที่ระบุ และแปลงเป็น Dictionary แบบแบน
    /// </summary>
    public static LocalizationService LoadFromDirectory(string directoryPath, string locale = DefaultLocale)
    {
        var filePath = Path.Combine(directoryPath, $"{locale}.json");
        var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (File.Exists(filePath))
        {
            // Invalid JSON throws from Parse, and it is not caught here.
            using var document = JsonDocument.Parse(File.ReadAllText(filePath));
            FlattenElement(document.RootElement, string.Empty, entries);
        }

        return new LocalizationService(locale, entries);
    }

    /// <summary>
    /// ดึงข้อความแปลตาม Key ที่ระบุ (เช่น "tray.openDashboard" หรือ "detailStatus.closed")
    /// หากไม่พบ Key ระบบจะนำ fallback ไปใช้ แต่หากไม่มี fallback ด้วย จะคืนค่า Key นั้นๆ เลย
    /// </summary>
    public string Get(string key, string? fallback = null)
    {
        // An empty string counts as missing. With "a.b": "", Get("a.b", "X") returns "X".
        return _entries.TryGetValue(key, out var val) && !string.IsNullOrEmpty(val)
            ? val
            : fallback ?? key;
    }

    /// <summary>
    /// ดึงข้อความแปล และทำการสลับค่าตัวแปรภายใน (Placeholder) เช่น {detail}, {url}
    /// </summary>
    public string Format(string key, params (string name, object?)[] args)
    {
        // No fallback is given, so a missing key yields the key text, with any placeholders in it
        // still replaced.
        var value = Get(key);
        foreach (var (name, arg) in args)
        {
            // Names are matched case-sensitively. For "Failed: {detail}" with ("detail", 5), the
            // result is "Failed: 5". A null arg becomes empty, and placeholders with no arg are
            // left as they are.
            value = value.Replace("{" + name + "}", arg?.ToString() ?? string.Empty, StringComparison.Ordinal);
        }
        return value;
    }

    /// <summary>
    /// แปลสถานะของหน้าต่างเกม (DetailStatus) ให้เป็นภาษาที่อ่านเข้าใจง่าย
    /// </summary>
    public string TranslateDetailStatus(string? rawStatus)
    {
        if (string.IsNullOrWhiteSpace(rawStatus))
            return Get("detailStatus.closed", "ปิดอยู่");

        // " Closed " becomes "detailStatus.closed". Unlike Get, a stored empty translation is
        // returned as it is.
        var textKey = rawStatus.Trim().ToLowerInvariant();
        if (_entries.TryGetValue($"detailStatus.{textKey}", out var translated))
            return translated;

        // For "Error: timeout", the result is the errorPrefix translation followed by "timeout".
        // If the prefix key is missing, Get returns the key itself, which is joined to the detail
        // text.
        if (rawStatus.StartsWith("Navigation error: ", StringComparison.OrdinalIgnoreCase))
            return Get("detailStatus.navigationErrorPrefix") + rawStatus["Navigation error: ".Length..];

        if (rawStatus.StartsWith("ProcessFailed: ", StringComparison.OrdinalIgnoreCase))
            return Get("detailStatus.processFailedPrefix") + rawStatus["ProcessFailed: ".Length..];

        if (rawStatus.StartsWith("Error: ", StringComparison.OrdinalIgnoreCase))
            return Get("detailStatus.errorPrefix") + rawStatus["Error: ".Length..];

        // Any status that is not recognised is shown unchanged.
        return rawStatus;
    }

    /// <summary>
    /// Only objects and strings are kept; arrays, numbers, booleans and null are skipped.
    /// {"tray":{"open":"X"}} gives the key "tray.open". A later key that differs only by case
    /// overwrites an earlier one.
    /// </summary>
    private static void FlattenElement(JsonElement element, string prefix, Dictionary<string, string> output)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var child in element.EnumerateObject())
            {
                var newPrefix = string.IsNullOrEmpty(prefix)
                    ? child.Name
                    : $"{prefix}.{child.Name}";
                FlattenElement(child.Value, newPrefix, output);
            }
        }
        else if (element.ValueKind == JsonValueKind.String)
        {
            output[prefix] = element.GetString() ?? string.Empty;
        }
    }
}
