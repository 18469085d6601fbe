/*
 * Keeps one running local forwarder per profile id, with ids matched case-insensitively, and
 * returns status snapshots for them. Every instance method takes the same lock, so starting,
 * stopping, querying and disposal never interleave. After Dispose, EnsureStarted only returns a
 * failed snapshot. TestUpstreamProxyAsync does not touch this table: it starts its own short-lived
 * forwarder, sends requests through it to public IP-echo services, and disposes it in every case.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;

namespace IxveRo.Manager.Services;

/// <summary>Owns one <see cref="LocalProxyForwarder"/> per profile id.</summary>
public sealed class LocalProxyForwarderManager : IDisposable
{
    private readonly object _sync = new();
    private readonly Dictionary<string, LocalProxyForwarder> _forwarders = new(StringComparer.OrdinalIgnoreCase);
    private bool _disposed;

    public ForwarderStatusSnapshot EnsureStarted(string profileId, UpstreamProxyEndpoint upstream)
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return new ForwarderStatusSnapshot(false, 0, null, "Forwarder manager disposed.");
            }

            // A forwarder that is still running for this profile is reused and pointed at the new
            // upstream rather than restarted.
            if (_forwarders.TryGetValue(profileId, out LocalProxyForwarder? existing) && existing.IsRunning)
            {
                existing.UpdateUpstream(upstream);
                return existing.GetStatus();
            }

            // Reached when there is no entry or the entry has stopped; a stopped forwarder is
            // disposed before a new one is built.
            existing?.Dispose();

            var forwarder = new LocalProxyForwarder(upstream);
            try
            {
                forwarder.Start();
                // The entry is stored only after Start succeeds, so a start that throws adds no
                // new entry.
                _forwarders[profileId] = forwarder;
                return forwarder.GetStatus();
            }
            catch (Exception ex)
            {
                forwarder.Dispose();
                return new ForwarderStatusSnapshot(false, 0, null, ex.Message);
            }
        }
    }

    public ForwarderStatusSnapshot GetStatus(string profileId)
    {
        lock (_sync)
        {
            // An unknown profile gives a not-running snapshot with port 0 and no error, rather
            // than throwing.
            return _forwarders.TryGetValue(profileId, out LocalProxyForwarder? f) ? f.GetStatus() : new ForwarderStatusSnapshot(false, 0, null, null);
        }
    }

    public void Stop(string profileId)
    {
        lock (_sync)
        {
            if (_forwarders.Remove(profileId, out LocalProxyForwarder? f))
            {
                f.Dispose();
            }
        }
    }

    /// <summary>Uses SocketsHttpHandler directly with an explicit WebProxy pointing at a temporary local forwarder.</summary>
    public static async Task<(bool Success, string? IpAddress, int LatencyMs, string? Error)> TestUpstreamProxyAsync(UpstreamProxyEndpoint upstream, CancellationToken cancellationToken = default)
    {
        var tempFwd = new LocalProxyForwarder(upstream);
        try
        {
            tempFwd.Start();
            string? local = tempFwd.ProxyServerUrl;
            if (string.IsNullOrWhiteSpace(local))
            {
                return (false, null, 0, "Unable to start local proxy forwarder.");
            }

            using var handler = new SocketsHttpHandler
            {
                Proxy = new WebProxy(local),
                UseProxy = true,
                ConnectTimeout = TimeSpan.FromSeconds(10)
            };

            using var http = new HttpClient(handler);
            http.Timeout = TimeSpan.FromSeconds(12);

            // The stopwatch covers all probes, so the latency reported on success includes the
            // time spent on any probe that failed first.
            var sw = Stopwatch.StartNew();
            string[] probes =
            {
                "https://api.ipify.org",
                "https://ifconfig.me/ip"
            };

            string? lastError = null;
            foreach (string url in probes)
            {
                try
                {
                    using HttpResponseMessage resp = await http.GetAsync(url, cancellationToken).ConfigureAwait(false);
                    string body = (await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Trim();
                    if (resp.IsSuccessStatusCode && IPAddress.TryParse(body, out IPAddress? ip))
                    {
                        sw.Stop();
                        return (true, ip.ToString(), (int)sw.ElapsedMilliseconds, null);
                    }

                    // A non-success status or a body that is not an IP records only the status
                    // code, and the loop moves on to the next probe.
                    lastError = $"HTTP {(int)resp.StatusCode}";
                }
                catch (Exception ex)
                {
                    lastError = ex.InnerException?.Message ?? ex.Message;
                }
            }

            string? fwdErr = tempFwd.GetStatus().LastError;
            // An error reported by the forwarder takes precedence over the last probe error; if
            // there is neither, a generic message is returned.
            return (false, null, (int)sw.ElapsedMilliseconds, string.IsNullOrWhiteSpace(fwdErr) ? lastError ?? "Proxy connection failed." : fwdErr);
        }
        catch (Exception ex)
        {
            // Failures outside the probe loop, such as Start throwing, report zero latency.
            return (false, null, 0, ex.Message);
        }
        finally
        {
            tempFwd.Dispose();
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // Calls after the first return at once.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            foreach (LocalProxyForwarder f in _forwarders.Values)
            {
                f.Dispose();
            }

            _forwarders.Clear();
        }
    }
}
