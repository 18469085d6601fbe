/*
 * Adds the settings-file and shared Chrome session profile paths under DataDirectory, plus three
 * plain settings properties, to AppSettings.
 */
using System.IO;

namespace IxveRo.Manager.Configuration;

public sealed partial class AppSettings
{
    public static string SettingsPath => Path.Combine(DataDirectory, "settings.json");

    public static string ChromeSessionProfileDirectory => Path.Combine(DataDirectory, "chrome", "shared-profile");

    public bool SkipUrlValidation { get; set; }

    public bool UrlChosenByUser { get; set; }

    public string Language { get; set; } = "";
}
