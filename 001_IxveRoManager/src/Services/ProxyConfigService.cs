/*
 * Keeps a map of proxy configurations, one per profile, in memory. The map is loaded once from a
 * JSON file at construction and rewritten in full after each change. After construction, every
 * read and change of the map happens under one lock, and each file write happens under it too.
 * SaveProxy validates and normalizes a request, keeps the prior encrypted password when the
 * connection details are unchanged, and clears stale test results. TryBuildUpstream and
 * TryBuildDraftUpstream turn a stored or draft config into an endpoint with the password
 * decrypted. RecordTestResult stores probe outcomes, and BuildPublicDto merges the config with
 * forwarder and browser state into a view that reports only whether a password exists.
 */
using System.IO;
using System.Text.Json;
using IxveRo.Manager.Configuration;
using IxveRo.Manager.Models;

namespace IxveRo.Manager.Services;

public sealed class ProxyConfigService
{
    private readonly string _filePath;
    private readonly object _sync = new();
    /// <summary>
    /// Keys compare case-insensitively, so profile IDs that differ only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, StoredProfileProxy> _configs =
        new(StringComparer.OrdinalIgnoreCase);

    public ProxyConfigService(string? filePathOverride = null)
    {
        _filePath = filePathOverride ?? Path.Combine(AppSettings.DataDirectory, "proxies.json");
        // Loading runs before any other member can be called, so it takes no lock.
        LoadSafe();
    }

    public static readonly string[] ValidModes = ["direct", "builtin"];
    public static readonly string[] ValidTypes = ["http", "https", "socks5"];

    /// <summary>
    /// After trimming and ignoring case, anything other than builtin becomes direct: " BuiltIn "
    /// gives builtin, while null or "socks" gives direct.
    /// </summary>
    public static string NormalizeMode(string? raw) =>
        string.Equals(raw?.Trim(), "builtin", StringComparison.OrdinalIgnoreCase) ? "builtin" : "direct";

    public static string NormalizeType(string? raw)
    {
        // Unknown or missing types fall back to http: " SOCKS5 " gives socks5, while "ftp" and
        // null give http.
        var t = (raw ?? "http").Trim().ToLowerInvariant();
        return ValidTypes.Contains(t, StringComparer.OrdinalIgnoreCase) ? t : "http";
    }

    public StoredProfileProxy? GetStored(string profileId)
    {
        // Returns the stored record itself, including its encrypted password field and last test
        // results.
        lock (_sync) return _configs.TryGetValue(profileId, out var c) ? c : null;
    }

    /// <summary>
    /// Returns false with a null error when the profile has no config or is not in builtin mode, so
    /// callers can tell "no proxy" from a broken one. An error is set only for a bad host or port,
    /// or for a password that cannot be decrypted.
    /// </summary>
    public bool TryBuildUpstream(string profileId, out UpstreamProxyEndpoint? upstream, out string? error)
    {
        upstream = null;
        error = null;
        StoredProfileProxy? c;
        // Only the lookup is locked; validation and decryption work on the fetched record outside
        // the lock.
        lock (_sync) _configs.TryGetValue(profileId, out c);
        if (c is null || !string.Equals(c.Mode, "builtin", StringComparison.OrdinalIgnoreCase))
            return false;
        if (string.IsNullOrWhiteSpace(c.Host) || c.Port is < 1 or > 65535)
        {
            error = "Invalid saved proxy host or port.";
            return false;
        }

        var pass = string.Empty;
        if (!string.IsNullOrEmpty(c.ProtectedPassword))
        {
            // A null result from Unprotect is treated as a decryption failure and stops the build.
            var unprotected = DpapiProtector.Unprotect(c.ProtectedPassword);
            if (unprotected is null)
            {
                error = "Unable to decrypt saved proxy password (please re-enter password).";
                return false;
            }
            pass = unprotected;
        }

        // The type is normalized again and the host trimmed because records read from the file are
        // not validated when they are loaded.
        upstream = new UpstreamProxyEndpoint(NormalizeType(c.Type), c.Host.Trim(), c.Port, c.Username ?? string.Empty, pass);
        return true;
    }

    /// <summary>
    /// With no draft, this falls back to the saved config and returns its error, or a generic
    /// message when nothing is configured. A draft is validated like SaveProxy but is never stored,
    /// so neither the map nor the file changes.
    /// </summary>
    public (bool Ok, string? Error, UpstreamProxyEndpoint? Upstream) TryBuildDraftUpstream(string profileId, ProxyUpdateRequest? draft)
    {
        if (draft is null)
        {
            if (!TryBuildUpstream(profileId, out var storedUp, out var err) || storedUp is null)
                return (false, err ?? "No proxy configured for this profile.", null);
            return (true, null, storedUp);
        }

        if (NormalizeMode(draft.Mode) == "direct")
            return (false, "Proxy is disabled (Direct mode).", null);

        var host = SanitizeHost(draft.Host);
        if (string.IsNullOrEmpty(host))
            return (false, "Proxy host is required.", null);
        if (draft.Port is < 1 or > 65535)
            return (false, "Proxy port must be between 1 and 65535.", null);

        var type = NormalizeType(draft.Type);
        var user = CleanText(draft.Username, 128);
        var pass = draft.Password ?? string.Empty;
        // An empty draft password reuses the saved one only when host, port and username all match
        // the saved values; changing only the type keeps it. For example, saved port 8080 and a
        // draft with port 8081 and no password is rejected.
        if (string.IsNullOrEmpty(pass))
        {
            StoredProfileProxy? existing;
            lock (_sync) _configs.TryGetValue(profileId, out existing);
            if (existing is not null && !string.IsNullOrEmpty(existing.ProtectedPassword))
            {
                var stableTuple = string.Equals(existing.Host, host, StringComparison.OrdinalIgnoreCase) &&
                                  existing.Port == draft.Port &&
                                  string.Equals(existing.Username, user, StringComparison.Ordinal);
                if (!stableTuple)
                    return (false, "When changing proxy Host, Port, or Username, please re-enter the Password.", null);
                // If the saved password cannot be decrypted, the endpoint is built with an empty
                // password rather than failing.
                pass = DpapiProtector.Unprotect(existing.ProtectedPassword) ?? string.Empty;
            }
        }

        return (true, null, new UpstreamProxyEndpoint(type, host, draft.Port, user, pass));
    }

    /// <summary>
    /// Direct mode deletes the profile's entry. Builtin mode validates the host and port,
    /// normalizes the other fields, and replaces the entry whole.
    /// </summary>
    public (bool Ok, string? Error, StoredProfileProxy? Saved) SaveProxy(string profileId, ProxyUpdateRequest request)
    {
        if (!AppSettings.TryNormalizeProfileId(profileId, out var pid))
            return (false, $"Invalid profile ID '{profileId}'.", null);

        var mode = NormalizeMode(request.Mode);
        var note = CleanText(request.Note, 200);
        var name = CleanText(request.Name, 60);

        if (mode == "direct")
        {
            lock (_sync)
            {
                // The file is rewritten even when there was no entry to remove.
                _configs.Remove(pid);
                if (!SaveSafeLocked())
                    return (false, SaveFailedError, null);
            }

            return (true, null, null);
        }

        var host = SanitizeHost(request.Host);
        if (string.IsNullOrEmpty(host))
            return (false, "Proxy host is required.", null);
        if (request.Port is < 1 or > 65535)
            return (false, "Proxy port must be between 1 and 65535.", null);

        var type = NormalizeType(request.Type);
        var user = CleanText(request.Username, 128);

        var pass = request.Password ?? string.Empty;
        lock (_sync)
        {
            _configs.TryGetValue(pid, out var prior);
            // Any change to type, host, port or username, or a newly entered password, marks the
            // saved test results as stale. Editing only the name or note keeps them, and with no
            // prior entry everything counts as dirty.
            var dirty = prior is null ||
                        !string.Equals(prior.Mode, mode, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(prior.Type, type, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(prior.Host, host, StringComparison.OrdinalIgnoreCase) ||
                        prior.Port != request.Port ||
                        !string.Equals(prior.Username, user, StringComparison.Ordinal) ||
                        !string.IsNullOrEmpty(pass);

            string? protectedPass;
            // A new password is encrypted. An empty one keeps the prior ciphertext if the
            // connection identity is unchanged, and with no prior password the stored value is
            // empty.
            if (!string.IsNullOrEmpty(pass))
            {
                protectedPass = DpapiProtector.Protect(pass);
            }
            else if (prior is not null && !string.IsNullOrEmpty(prior.ProtectedPassword))
            {
                var stableAuth = string.Equals(prior.Host, host, StringComparison.OrdinalIgnoreCase) &&
                                 prior.Port == request.Port &&
                                 string.Equals(prior.Username, user, StringComparison.Ordinal);
                // This rejection happens while the lock is held and before any assignment, so the
                // map and the file stay untouched.
                if (!stableAuth)
                    return (false, "When changing proxy Host, Port, or Username, please re-enter the Password.", null);

                protectedPass = prior.ProtectedPassword;
            }
            else
            {
                protectedPass = string.Empty;
            }

            var merged = new StoredProfileProxy(
                mode,
                name,
                type,
                host,
                request.Port,
                user,
                protectedPass,
                note,
                dirty ? null : prior?.LastTestOk,
                dirty ? null : prior?.LastTestIp,
                dirty ? null : prior?.LastTestLatencyMs,
                dirty ? null : prior?.LastTestError,
                dirty ? null : prior?.LastTestedUtc);
            // The map is updated before the file write, so if the write fails the new entry stays
            // in memory while an error is returned.
            _configs[pid] = merged;
            if (!SaveSafeLocked())
                return (false, SaveFailedError, null);
            return (true, null, merged);
        }
    }

    public void RecordTestResult(string profileId, bool ok, string? exitIp, int latencyMs, string? error)
    {
        // Invalid profile IDs and profiles with no saved entry are ignored.
        if (!AppSettings.TryNormalizeProfileId(profileId, out var pid)) return;
        lock (_sync)
        {
            if (!_configs.TryGetValue(pid, out var cur)) return;
            // A failed test keeps the last known exit IP, clears the latency and stores the error;
            // a success clears the error. For example, ok=false after a 120 ms success keeps the
            // IP and sets the latency to null.
            _configs[pid] = cur with
            {
                LastTestOk = ok,
                LastTestIp = ok ? exitIp : cur.LastTestIp,
                LastTestLatencyMs = ok ? latencyMs : null,
                LastTestError = ok ? null : error,
                LastTestedUtc = DateTime.UtcNow
            };
            SaveSafeLocked();
        }
    }

    public void DeleteProxy(string profileId)
    {
        if (!AppSettings.TryNormalizeProfileId(profileId, out var pid)) return;
        lock (_sync)
        {
            // The file is rewritten only when an entry was actually removed.
            if (_configs.Remove(pid))
                SaveSafeLocked();
        }
    }

    /// <summary>
    /// Builds a view of the config together with forwarder and browser state. Only HasPassword is
    /// reported, never the password.
    /// </summary>
    public ProfileProxyDto BuildPublicDto(
        string profileId,
        ForwarderStatusSnapshot forwarder,
        bool isProfileOpen,
        string? activeChromeProxyArg)
    {
        StoredProfileProxy? c;
        lock (_sync) _configs.TryGetValue(profileId, out c);

        // A config counts as saved only in builtin mode with a non-blank host and a positive port.
        // Otherwise the view reports direct while still showing any stored fields.
        var saved = c is not null && string.Equals(c.Mode, "builtin", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(c.Host) && c.Port > 0;

        var chromeHasProxyArg = isProfileOpen && !string.IsNullOrWhiteSpace(activeChromeProxyArg);
        // The browser counts as using the forwarder only when its trimmed proxy argument equals
        // the running forwarder's URL, ignoring case.
        var chromeUsesForwarder = saved && forwarder.Running &&
                                  !string.IsNullOrWhiteSpace(forwarder.ProxyServerUrl) &&
                                  string.Equals(activeChromeProxyArg?.Trim(),
                                      forwarder.ProxyServerUrl, StringComparison.OrdinalIgnoreCase);

        // && binds tighter than ||. A restart is needed when an open profile has a saved proxy
        // that the browser is not routed through, or has no saved proxy but was started with a
        // proxy argument. For example, with the profile open, a saved proxy, forwarder URL X and
        // argument X, the result is false; with no argument it is true.
        var restartRequired = isProfileOpen && (saved && !chromeUsesForwarder || !saved && chromeHasProxyArg);

        return new ProfileProxyDto(
            ProfileId: profileId,
            Mode: saved ? "builtin" : "direct",
            Name: c?.Name ?? string.Empty,
            Type: c?.Type ?? "http",
            Host: c?.Host ?? string.Empty,
            Port: c?.Port ?? 0,
            Username: c?.Username ?? string.Empty,
            HasPassword: !string.IsNullOrEmpty(c?.ProtectedPassword),
            Note: c?.Note ?? string.Empty,
            ForwarderRunning: forwarder.Running,
            ForwarderPort: forwarder.LocalPort,
            ForwarderUrl: forwarder.ProxyServerUrl,
            ForwarderError: forwarder.LastError,
            ChromeUsingProxy: chromeHasProxyArg && chromeUsesForwarder,
            NeedsRestart: restartRequired,
            LastTestOk: c?.LastTestOk,
            LastTestIp: c?.LastTestIp,
            LastTestLatencyMs: c?.LastTestLatencyMs,
            LastTestError: c?.LastTestError,
            LastTestedUtc: c?.LastTestedUtc);
    }

    /// <summary>
    /// Returns empty for any rejected host, so callers treat empty as invalid. Brackets are
    /// stripped, so "[::1]" gives ::1. More than 253 characters, or any whitespace, control
    /// character, @, / or \, gives empty, so "u@h" is rejected.
    /// </summary>
    public static string SanitizeHost(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        var t = raw.Trim().Trim('[', ']');
        if (t.Length > 253)
            return string.Empty;
        if (t.Any(c => char.IsWhiteSpace(c) ||
                       char.IsControl(c) ||
                       c == '@' || c == '/' || c == '\\'))
            return string.Empty;
        return t;
    }

    private static string CleanText(string? raw, int maxLen)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
        // Line breaks become spaces before trimming. Longer text is cut to maxLen and trimmed
        // again: with maxLen 5, "abcd efg" is cut to "abcd " and returns "abcd".
        var t = raw.Replace("\r", " ").Replace("\n", " ").Trim();
        return t.Length <= maxLen ? t : t[..maxLen].Trim();
    }

    private void LoadSafe()
    {
        // A missing, unreadable or malformed file leaves the map empty. Entries whose key fails
        // profile ID normalization, or whose value is null, are skipped.
        try
        {
            if (!File.Exists(_filePath)) return;
            var json = File.ReadAllText(_filePath);
            var dict = JsonSerializer.Deserialize<Dictionary<string, StoredProfileProxy>>(json);
            if (dict is null) return;
            foreach (var kv in dict)
            {
                if (AppSettings.TryNormalizeProfileId(kv.Key, out var id) && kv.Value is not null)
                    _configs[id] = kv.Value;
            }
        }
        catch
        {
            // ignore
        }
    }

    private const string SaveFailedError = "Unable to save proxy settings file.";

    /// <summary>
    /// The caller must hold _sync. Writing to a temp file and moving it over the target replaces
    /// the file whole. Returns false when the file could not be written.
    /// </summary>
    private bool SaveSafeLocked()
    {
        try
        {
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            var opts = new JsonSerializerOptions { WriteIndented = true };
            // The whole map is serialized on each save, so the file always holds every profile,
            // not just the one that changed.
            var payload = JsonSerializer.Serialize(_configs, opts);
            var temp = _filePath + ".tmp";
            File.WriteAllText(temp, payload);
            File.Move(temp, _filePath, overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
    }
}
