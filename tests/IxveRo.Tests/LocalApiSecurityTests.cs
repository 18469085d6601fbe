/*
 * Table-driven checks of LocalApiSecurity.ValidateRequest on port 5000. Each row gives the remote
 * address, Host, method, Origin, site and client values, and the expected and provided tokens. It
 * expects either a 200 with no message or a 403 whose message contains the row's fragment.
 */
using System.Net;
using IxveRo.Manager.Services;
using Xunit;

namespace IxveRo.Tests;

public class LocalApiSecurityTests
{
    // expected: null when allowed, otherwise a fragment of the 403 message.
    [Theory]
    [InlineData("127.0.0.1", "127.0.0.1:5000", "GET", null, null, null, null, null, null)]
    [InlineData("::1", "LOCALHOST:5000", "GET", null, "same-site", null, null, null, null)]
    [InlineData(null, "localhost:5000", "GET", null, "none", null, null, null, null)]
    [InlineData("192.168.1.5", "127.0.0.1:5000", "GET", null, null, null, null, null, "loopback")]
    [InlineData("127.0.0.1", "localhost", "GET", null, null, null, null, null, "Host")]
    [InlineData("127.0.0.1", "127.0.0.1:5000", "GET", null, "Cross-Site", null, "tok", null, "cross-site")]
    [InlineData("127.0.0.1", "127.0.0.1:5000", "GET", null, null, null, "tok", "TOK", "token")]
    [InlineData("127.0.0.1", "127.0.0.1:5000", "GET", null, null, null, "tok", null, "token")]
    [InlineData("127.0.0.1", "127.0.0.1:5000", "POST", null, null, null, "tok", "tok", "missing Origin")]
    [InlineData("127.0.0.1", "127.0.0.1:5000", "PATCH", " ", null, "other", null, null, "missing Origin")]
    [InlineData("127.0.0.1", "127.0.0.1:5000", "delete", null, null, "Dashboard", "tok", "tok", null)]
    [InlineData("127.0.0.1", "127.0.0.1:5000", "PUT", "http://LOCALHOST:5000", null, null, null, null, null)]
    [InlineData("127.0.0.1", "127.0.0.1:5000", "POST", "http://evil.example", null, "dashboard", null, null, "Origin does not match")]
    [InlineData("127.0.0.1", "127.0.0.1:5000", "HEAD", null, null, null, null, null, null)]
    [InlineData("127.0.0.1", "127.0.0.1:5000", "OPTIONS", "http://evil.example", null, null, null, null, null)]
    public void ValidateRequest_AppliesTheChecksInOrder(string? ip, string host, string method, string? origin, string? site,
        string? client, string? expectedToken, string? providedToken, string? expected)
    {
        // The rows show precedence. A cross-site request with no token is refused as cross-site,
        // not for the token, and tokens compare case-sensitively. A POST with the right token
        // still needs an Origin; a client of dashboard, in any case, stands in for a missing
        // Origin but not a mismatched one. HEAD and OPTIONS pass even with a foreign Origin.
        var result = LocalApiSecurity.ValidateRequest(ip is null ? null : IPAddress.Parse(ip), host, method, origin, site, client,
            5000, expectedToken, providedToken);

        Assert.Equal(expected is null, result.Allowed);
        Assert.Equal(expected is null ? 200 : 403, result.StatusCode);
        if (expected is null) Assert.Null(result.ErrorMessage);
        else Assert.Contains(expected, result.ErrorMessage);
    }
}
