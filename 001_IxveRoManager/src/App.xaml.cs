/*
 * Boots the WPF app: it reads command-line flags and uses a named mutex to allow one controller
 * per session, unless --udf or --chrome-profiles makes the run isolated. It then builds the game
 * window controller, starts the local web server and opens the dashboard windows. A second
 * non-isolated instance reads the URL stored at ActiveServerInfoPath, probes /api/status and opens
 * that dashboard instead. ShutdownGracefullyAsync is the shared exit path for controller requests,
 * the tray menu and startup failure. Isolated runs skip the mutex, the tray icon, the server info
 * file and the window closing.
 */
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;
using IxveRo.Manager.Configuration;
using IxveRo.Manager.Services;
using MessageBox = System.Windows.MessageBox;

namespace IxveRo.Manager;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// The "Local\\" prefix scopes the mutex to the current Windows logon session, so each session
    /// can run its own controller.
    /// </summary>
    private const string SingleInstanceMutexName = "Local\\IxveRoMultiManager_Controller_V1";

    private Mutex? _singleInstanceMutex;
    /// <summary>
    /// True only when this process created the mutex; shutdown checks it because ReleaseMutex
    /// throws for a non-owner.
    /// </summary>
    private bool _ownsMutex;
    private GameWindowController? _controller;
    private LocalWebServer? _webServer;
    private TrayIconService? _trayIcon;
    private bool _isIsolatedInstance;
    /// <summary>
    /// Guards against running teardown twice when several triggers (tray exit, controller request,
    /// startup failure) fire.
    /// </summary>
    private bool _shuttingDown;
    private string[] _startupArgs = Array.Empty<string>();
    /// <summary>
    /// These default to the shared profile folders; isolated runs replace them with folders next to
    /// the override path.
    /// </summary>
    private string _controllerProfileDir = AppSettings.ControllerProfileDirectory;
    private string _switcherProfileDir = AppSettings.SwitcherProfileDirectory;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Kept so every later dashboard and switcher launch passes on the same arguments.
        _startupArgs = e.Args;

        // --benchmark runs only the V0.2 benchmark panel; closing it ends the program.
        if (e.Args.Any(a => string.Equals(a, "--benchmark", StringComparison.OrdinalIgnoreCase)))
        {
            var benchmark = new MainWindow();
            benchmark.Closed += (_, _) => Shutdown(0);
            benchmark.Show();
            return;
        }

        bool suppressBrowser = e.Args.Any(a => string.Equals(a, "--no-browser", StringComparison.OrdinalIgnoreCase));
        int requestedPort = ParsePortArg(e.Args);
        string? udfOverride = ParseValueArg(e.Args, "--udf");
        string? settingsOverride = ParseValueArg(e.Args, "--settings");
        string? chromeProfilesOverride = ParseValueArg(e.Args, "--chrome-profiles");

        _isIsolatedInstance = !string.IsNullOrWhiteSpace(udfOverride) || !string.IsNullOrWhiteSpace(chromeProfilesOverride);
        if (_isIsolatedInstance)
        {
            // For example, --chrome-profiles C:\x\profiles gives C:\x\controller-profile and
            // C:\x\switcher-profile. The Chrome override wins over --udf when both are given, and
            // the temp folder is used when no parent directory can be found.
            string baseDir = Path.GetDirectoryName(chromeProfilesOverride ?? udfOverride) ?? Path.GetTempPath();
            _controllerProfileDir = Path.Combine(baseDir, "controller-profile");
            _switcherProfileDir = Path.Combine(baseDir, "switcher-profile");
        }

        if (!_isIsolatedInstance)
        {
            // With initiallyOwned true, the creator owns the mutex at once, and createdNew is
            // false when another process already holds the name.
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out bool createdNew);
            _ownsMutex = createdNew;
            if (!createdNew)
            {
                // Another instance owns the controller, so this one only hands the dashboard over
                // (unless --no-browser) and ends, whether or not the hand-over worked.
                if (!suppressBrowser)
                {
                    await TryOpenExistingDashboardAsync(e.Args);
                }
                try { _singleInstanceMutex.Dispose(); } catch { }
                _singleInstanceMutex = null;
                Shutdown(0);
                return;
            }
        }

        try
        {
            _controller = new GameWindowController(Dispatcher, null, udfOverride, settingsOverride, chromeProfilesOverride, null);
            _controller.ShutdownRequested += (_, _) =>
            {
                // BeginInvoke queues the shutdown on the UI Dispatcher instead of running it
                // inside the controller's event handler.
                Dispatcher.BeginInvoke(new Func<Task>(() => ShutdownGracefullyAsync()));
            };
            _controller.QuickSwitcherRequested += (_, _) =>
            {
                // Requests that arrive before the web server has started and has a URL are
                // ignored.
                if (_webServer != null && !string.IsNullOrWhiteSpace(_webServer.DashboardUrl))
                {
                    OpenQuickSwitcherWindow(_webServer.DashboardUrl);
                }
            };

            await _controller.ReconnectChromeWindowsAsync();

            _webServer = new LocalWebServer(_controller, requestedPort, null, true);
            await _webServer.StartAsync(CancellationToken.None);

            if (!_isIsolatedInstance)
            {
                // Publishes the dashboard URL so that a later second instance can hand over to
                // this server.
                WriteActiveServerInfo(_webServer.DashboardUrl);
            }

            if (!_isIsolatedInstance)
            {
                _trayIcon = new TrayIconService(
                    _webServer.DashboardUrl,
                    () => OpenDashboardWindow(_webServer.DashboardUrl),
                    () => OpenQuickSwitcherWindow(_webServer.DashboardUrl),
                    () => _controller.OpenAllAsync(),
                    () => _controller.TileWindowsAsync(),
                    () => _controller.RestAllAsync(),
                    () => _controller.WakeAllAsync(),
                    () => _controller.ReconnectChromeWindowsAsync(),
                    () =>
                    {
                        var loc = LocalizationService.Current;
                        if (MessageBox.Show(
                                loc.Get("confirm.closeAllBody", "ต้องการปิดหน้าต่างเกมที่เปิดอยู่ทั้งหมดตอนนี้ใช่หรือไม่? ข้อมูลล็อกอินของแต่ละโปรไฟล์จะยังคงอยู่เหมือนเดิม"),
                                loc.Get("confirm.closeAllTitle", "ยืนยันการปิดทุกจอ"),
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Warning) == MessageBoxResult.Yes)
                        {
                            _controller.CloseAllAsync();
                        }
                    },
                    () => ShutdownGracefullyAsync());
            }

            if (!suppressBrowser)
            {
                OpenDashboardWindow(_webServer.DashboardUrl);
                if (_controller.GetSettings().AutoOpenQuickSwitcher)
                {
                    OpenQuickSwitcherWindow(_webServer.DashboardUrl);
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure while building the controller, server or tray reports the message and
            // goes through the normal teardown, which also releases the mutex.
            MessageBox.Show(
                LocalizationService.Current.Format("errors.startupFailed", ("detail", ex.Message)),
                "IxveRo Multi Manager",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            await ShutdownGracefullyAsync();
        }
    }

    private async Task ShutdownGracefullyAsync()
    {
        if (_shuttingDown)
        {
            return;
        }
        _shuttingDown = true;

        try { _trayIcon?.Dispose(); } catch { }

        try
        {
            if (!_isIsolatedInstance)
            {
                // Window closing is capped at 1500 ms; WhenAny returns after the delay even if the
                // closes are still running.
                await Task.WhenAny(
                    Task.Run(() =>
                    {
                        DashboardAppLauncher.CloseQuickSwitcherWindow(_switcherProfileDir);
                        DashboardAppLauncher.CloseDashboardWindow(_controllerProfileDir);
                    }),
                    Task.Delay(1500));
            }
        }
        catch { }

        try
        {
            if (_webServer != null)
            {
                // The server is disposed before the controller it was built around.
                await _webServer.DisposeAsync();
            }
        }
        catch { }

        try { _controller?.Dispose(); } catch { }

        try
        {
            if (!_isIsolatedInstance && File.Exists(AppSettings.ActiveServerInfoPath))
            {
                // Deleting the file stops later instances from trying to hand over to a server
                // that is gone.
                File.Delete(AppSettings.ActiveServerInfoPath);
            }
        }
        catch { }

        try
        {
            if (_ownsMutex)
            {
                _singleInstanceMutex?.ReleaseMutex();
            }
            _singleInstanceMutex?.Dispose();
        }
        catch { }

        // Shutdown runs whatever the earlier steps did, because each step swallows its own
        // exceptions.
        Shutdown(0);
    }

    private static async Task<bool> TryOpenExistingDashboardAsync(string[] args)
    {
        try
        {
            if (!File.Exists(AppSettings.ActiveServerInfoPath))
            {
                return false;
            }

            string url = File.ReadAllText(AppSettings.ActiveServerInfoPath).Trim();
            if (!Uri.TryCreate(url, UriKind.Absolute, out var baseUri) || baseUri.Host != "127.0.0.1")
            {
                return false;
            }

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            // The 2-second probe confirms the old server answers before its dashboard is opened; a
            // timeout or refused connection throws and returns false.
            var response = await http.GetAsync(new Uri(baseUri, "/api/status"));
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            await Task.Run(() => DashboardAppLauncher.OpenDashboard(url, AppSettings.ControllerProfileDirectory, args));
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void WriteActiveServerInfo(string url)
    {
        try
        {
            Directory.CreateDirectory(AppSettings.DataDirectory);
            // Best effort: if the write fails, the only effect is that later instances cannot hand
            // over.
            File.WriteAllText(AppSettings.ActiveServerInfoPath, url);
        }
        catch { }
    }

    private void OpenDashboardWindow(string url)
    {
        // The launch runs on the thread pool so the UI thread is not held up.
        Task.Run(() => DashboardAppLauncher.OpenDashboard(url, _controllerProfileDir, _startupArgs));
    }

    private void OpenQuickSwitcherWindow(string url)
    {
        Task.Run(() => DashboardAppLauncher.OpenQuickSwitcher(url, _switcherProfileDir, _startupArgs));
    }

    private static int ParsePortArg(string[] args)
    {
        // A missing flag, "--port abc" or "--port 70000" all give 0.
        if (!int.TryParse(ParseValueArg(args, "--port"), out int port) || port < 0 || port > 65535)
        {
            return 0;
        }
        return port;
    }

    private static string? ParseValueArg(string[] args, string flag)
    {
        // The loop stops one short of the end so a flag always has a following value; a flag given
        // as the last argument yields null.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }
        return null;
    }
}
