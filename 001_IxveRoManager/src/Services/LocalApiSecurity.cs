/*
 * Decides whether a request to the local HTTP API may proceed, returning allowed with status 200
 * or refused with 403 and a message. The checks run in a fixed order and the first failure wins.
 * They cover the loopback peer address, a Host header matching the bound port, Sec-Fetch-Site not
 * being cross-site, and an optional session token. Mutating methods must also carry a matching
 * Origin or, failing that, the client header.
 */
using System.Net;

namespace IxveRo.Manager.Services;

public readonly record struct ApiSecurityResult(
    bool Allowed,
    int StatusCode,
    string? ErrorMessage);

public static class LocalApiSecurity
{
    /// <summary>
    /// Header and value that callers without an Origin header can send instead on POST, PUT, DELETE
    /// or PATCH.
    /// </summary>
    public const string ClientHeaderName = "X-IxveRo-Client";
    public const string ExpectedClientHeaderValue = "dashboard";
    public const string SessionTokenHeaderName = "X-IxveRo-Token";

    public static ApiSecurityResult ValidateRequest(
        IPAddress? remoteIp,
        string? hostHeader,
        string? method,
        string? originHeader,
        string? secFetchSiteHeader,
        string? clientHeader,
        int boundPort,
        string? expectedSessionToken = null,
        string? providedSessionToken = null)
    {
        // A null address skips this check; IPv4 and IPv6 loopback addresses both pass.
        if (remoteIp is not null && !IPAddress.IsLoopback(remoteIp))
        {
            return new ApiSecurityResult(false, 403, "Forbidden: only 127.0.0.1 loopback requests are permitted.");
        }

        // Host header values accepted for the bound loopback port.
        var expectedIpHost = $"127.0.0.1:{boundPort}";
        var expectedLocalhost = $"localhost:{boundPort}";

        if (string.IsNullOrWhiteSpace(hostHeader) ||
            (!string.Equals(hostHeader, expectedIpHost, StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(hostHeader, expectedLocalhost, StringComparison.OrdinalIgnoreCase)))
        {
            return new ApiSecurityResult(false, 403, "Forbidden: invalid Host header.");
        }

        // A missing Sec-Fetch-Site header passes; only the value cross-site is refused.
        if (string.Equals(secFetchSiteHeader, "cross-site", StringComparison.OrdinalIgnoreCase))
        {
            return new ApiSecurityResult(false, 403, "Forbidden: cross-site requests are blocked.");
        }

        // The token is checked only when an expected token is given, and the comparison is
        // case-sensitive.
        if (!string.IsNullOrEmpty(expectedSessionToken) &&
            !string.Equals(providedSessionToken, expectedSessionToken, StringComparison.Ordinal))
        {
            return new ApiSecurityResult(false, 403, "Forbidden: invalid or missing local session token.");
        }

        var isMutatingMethod =
            string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(method, "PUT", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(method, "DELETE", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(method, "PATCH", StringComparison.OrdinalIgnoreCase);

        if (isMutatingMethod)
        {
            var expectedLoopbackOriginIp = $"http://127.0.0.1:{boundPort}";
            var expectedLoopbackOriginLocalhost = $"http://localhost:{boundPort}";

            // A present Origin decides alone and the client header is then ignored. It must match
            // scheme, host and port exactly, so an https origin or one with a trailing slash is
            // refused.
            if (!string.IsNullOrWhiteSpace(originHeader))
            {
                if (!string.Equals(originHeader, expectedLoopbackOriginIp, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(originHeader, expectedLoopbackOriginLocalhost, StringComparison.OrdinalIgnoreCase))
                {
                    return new ApiSecurityResult(false, 403, "Forbidden: Origin does not match local dashboard.");
                }
            }
            else
            {
                if (!string.Equals(clientHeader, ExpectedClientHeaderValue, StringComparison.OrdinalIgnoreCase))
                {
                    return new ApiSecurityResult(false, 403, "Forbidden: missing Origin or X-IxveRo-Client header.");
                }
            }
        }

        return new ApiSecurityResult(true, 200, null);
    }
}
