using System.IO;

namespace IxveRo.Manager.Configuration;

public sealed class AppSettings
{
    private static readonly string _dataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxveRoMultiManager");
    public static string DataDirectory => _dataDir;
    public static string SettingsPath => Path.Combine(_dataDir, "settings.json");
    public static string ActiveServerInfoPath => Path.Combine(_dataDir, "active-server.txt");

    public static string ChromeSessionProfileDirectory => Path.Combine(_dataDir, "chrome", "shared-profile");
    public static string ControllerProfileDirectory => Path.Combine(_dataDir, "chrome", "controller-profile");
    public static string SwitcherProfileDirectory => Path.Combine(_dataDir, "chrome", "switcher-profile");

    public bool SkipUrlValidation { get; set; }

    public bool AutoOpenQuickSwitcher { get; set; } = true;

    public bool UrlChosenByUser { get; set; }

    public string Language { get; set; } = "";
}
