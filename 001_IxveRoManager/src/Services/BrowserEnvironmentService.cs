using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using IxveRo.Manager.Configuration;

namespace IxveRo.Manager.Services;

/// <summary>
/// Owns the single shared <see cref="CoreWebView2Environment"/> instance for all
/// WebView2 controls embedded in the manager process.
/// </summary>
public sealed class BrowserEnvironmentService : IDisposable
{
    private CoreWebView2Environment? _environment;
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Root of all WebView2 cache, cookies and session data for this app.
    /// </summary>
    public string UserDataFolder { get; }

    public BrowserEnvironmentService(string? userDataFolderOverride = null)
    {
        UserDataFolder = string.IsNullOrWhiteSpace(userDataFolderOverride)
            ? Path.Combine(AppSettings.DataDirectory, "WebView2")
            : userDataFolderOverride!;
    }

    /// <summary>Returns the live environment or null before initialization completes.</summary>
    public CoreWebView2Environment? CurrentEnvironment => _environment;

    /// <summary>True once the environment has been successfully created.</summary>
    public bool IsInitialized => _environment is not null;

    /// <summary>
    /// Returns (and lazily creates) the shared environment.
    /// Subsequent calls return the same instance immediately.
    /// </summary>
    public async Task<CoreWebView2Environment> GetEnvironmentAsync(
        CancellationToken cancellationToken = default)
    {
        // Once created, the environment is returned without touching the semaphore.
        if (_environment is not null)
        {
            return _environment;
        }

        // The token cancels only the wait for the gate. Creation itself is not cancellable.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // A caller that waited on the gate may find the environment already created by the
            // caller ahead of it.
            if (_environment is not null)
            {
                return _environment;
            }

            Directory.CreateDirectory(UserDataFolder);
            // The field is assigned only on success. If creation throws, it stays null, the gate
            // is still released, and the next call tries again.
            _environment = await CoreWebView2Environment.CreateAsync(
                browserExecutableFolder: null,
                userDataFolder: UserDataFolder,
                options: null);
            return _environment;
        }
        finally
        {
            _gate.Release();
        }
    }

    public void Dispose() => _gate.Dispose();
}
