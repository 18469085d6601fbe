/*
 * Drives the local proxy forwarder and its manager end to end on loopback. A raw TCP client speaks
 * HTTP as a browser would, and the test serves its own target and upstream proxies. The HTTP
 * upstream demands exactly the Basic credentials in Auth and the SOCKS5 upstream demands username
 * and password. Both record what they received in _upstreamSaw before relaying bytes to the
 * target. Every listener goes into _listeners, and one 30 s token bounds every accept, read and
 * write, so Dispose cancels and stops them all.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using IxveRo.Manager.Services;
using Xunit;

namespace IxveRo.Tests;

/// <summary>A raw TCP client plays the browser; the upstreams and the target are the test's own, on loopback.</summary>
public sealed class LocalProxyForwarderTests : IDisposable
{
    private const string User = "fwd-user";
    /// <summary>
    /// The password holds ':' and '@', so the assertions catch credentials that get split or
    /// escaped on the way.
    /// </summary>
    private const string Pass = "p@ss:word";
    private static readonly string Auth = "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{User}:{Pass}"));
    private readonly CancellationTokenSource _cts = new(TimeSpan.FromSeconds(30));
    private readonly List<TcpListener> _listeners = new();
    private readonly ConcurrentQueue<string> _upstreamSaw = new();

    public void Dispose()
    {
        _cts.Cancel();
        foreach (var l in _listeners) l.Stop();
        _cts.Dispose();
    }

    /// <summary>
    /// Through an HTTP upstream without CONNECT the request goes on in absolute form, so the target
    /// sees the full URL. Through CONNECT or SOCKS5 it sees only the path and query.
    /// </summary>
    [Theory]
    [InlineData("http", false, "http://127.0.0.1:{0}/hello?q=1")]
    [InlineData("http", true, "/hello?q=1")]
    [InlineData("socks5", false, "/hello?q=1")]
    [InlineData("socks5", true, "/hello?q=1")]
    public async Task BrowserRequest_ReachesTheTargetThroughTheUpstream(string type, bool connect, string targetSees)
    {
        var target = StartTarget();
        using var manager = new LocalProxyForwarderManager();

        var status = manager.EnsureStarted("NC-01", Upstream(type, type == "http" ? StartHttpUpstream() : StartSocksUpstream()));
        var response = await BrowserRequestAsync(status.LocalPort, target, connect);

        Assert.Equal($"http://127.0.0.1:{status.LocalPort}", status.ProxyServerUrl);
        Assert.StartsWith("HTTP/1.1 200 OK", response);
        Assert.EndsWith("target saw " + string.Format(targetSees, target), response);
        // Exactly one connection reached the upstream.
        var saw = Assert.Single(_upstreamSaw);
        if (type == "socks5")
            Assert.Equal($"socks {User}:{Pass}", saw);
        else // The browser's own Proxy-Authorization is replaced, never passed on beside ours.
            Assert.Single(saw.Split("\r\n"), l => l.StartsWith("Proxy-Authorization:"));
        Assert.Null(manager.GetStatus("nc-01").LastError);
    }

    [Fact]
    public async Task EnsureStarted_ReusesTheRunningForwarderWithTheNewUpstream_StopEndsIt()
    {
        var target = StartTarget();
        using var manager = new LocalProxyForwarderManager();
        // The first upstream is a dead port. A successful request through "nc-02" therefore shows
        // the lower-case name reused the forwarder and swapped in the SOCKS5 upstream on the same
        // local port.
        var first = manager.EnsureStarted("NC-02", Upstream("http", DeadPort()));

        var second = manager.EnsureStarted("nc-02", Upstream("socks5", StartSocksUpstream()));
        var response = await BrowserRequestAsync(second.LocalPort, target, connect: true);
        manager.Stop("NC-02");

        Assert.Equal(first.LocalPort, second.LocalPort);
        Assert.EndsWith("target saw /hello?q=1", response);
        // After Stop the status is cleared and the old port refuses connections.
        Assert.Equal(new ForwarderStatusSnapshot(false, 0, null, null), manager.GetStatus("NC-02"));
        using var probe = new TcpClient();
        await Assert.ThrowsAnyAsync<SocketException>(() => probe.ConnectAsync(IPAddress.Loopback, first.LocalPort));
    }

    [Theory]
    [InlineData("dead", "[LocalProxyForwarder] Tunnel failed: ")]
    [InlineData("http", "[LocalProxyForwarder] Tunnel failed: Proxy authentication failed (HTTP 407).")]
    [InlineData("socks5", "[LocalProxyForwarder] Tunnel failed: SOCKS5 authentication failed (invalid username or password).")]
    public async Task FailingUpstream_GivesTheForwardersError(string kind, string expected)
    {
        var port = kind switch { "dead" => DeadPort(), "http" => StartHttpUpstream(), _ => StartSocksUpstream() };
        // The wrong password makes the HTTP upstream answer 407 and the SOCKS5 upstream refuse;
        // the dead case fails before any reply.
        var upstream = Upstream(kind == "dead" ? "http" : kind, port) with { Password = "wrong" };
        using var forwarder = new LocalProxyForwarder(upstream);
        forwarder.Start();

        // With expectTunnel false the CONNECT reply is returned as read, so an empty string means
        // the forwarder closed without answering.
        var response = await BrowserRequestAsync(forwarder.LocalPort, StartTarget(), connect: true, expectTunnel: false);
        var test = await LocalProxyForwarderManager.TestUpstreamProxyAsync(upstream, _cts.Token);

        Assert.Equal("", response);
        Assert.StartsWith(expected, forwarder.GetStatus().LastError);
        Assert.Equal((false, null), (test.Success, test.IpAddress));
        Assert.StartsWith(expected, test.Error);
    }

    [Fact]
    public async Task KeptAliveBrowserConnection_SendsTheCredentialsWithEveryRequest()
    {
        // This upstream keeps its connections alive, answers each request itself and checks the credentials of every one.
        var upstreamPort = Serve(async c =>
        {
            // An empty head means the connection was closed, which ends the loop.
            for (var head = await ReadHeadAsync(c); head.Length > 0; head = await ReadHeadAsync(c))
            {
                var close = head.Contains("\r\nConnection: close\r\n");
                await WriteAsync(c, $"HTTP/1.1 {(head.Contains(Auth + "\r\n") ? "200 OK" : "407 Proxy Authentication Required")}\r\n" +
                                    $"Content-Length: 0\r\n{(close ? "Connection: close\r\n" : "")}\r\n");
                if (close) return;
            }
        });
        using var forwarder = new LocalProxyForwarder(Upstream("http", upstreamPort));
        forwarder.Start();
        // HttpClient keeps its proxy connection alive between the two GETs, so the second request
        // must carry credentials again on a reused connection. game.test is never resolved because
        // the upstream answers itself.
        using var browser = new HttpClient(new HttpClientHandler { Proxy = new WebProxy(forwarder.ProxyServerUrl) });

        var first = await browser.GetAsync("http://game.test/a", _cts.Token);
        var second = await browser.GetAsync("http://game.test/b", _cts.Token);

        Assert.Equal((HttpStatusCode.OK, HttpStatusCode.OK), (first.StatusCode, second.StatusCode));
    }

    private static UpstreamProxyEndpoint Upstream(string type, int port) => new(type, "127.0.0.1", port, User, Pass);

    /// <summary>
    /// Starts a listener and stops it at once, so the returned port was just free and connections
    /// to it are refused.
    /// </summary>
    private int DeadPort()
    {
        var port = Serve(_ => Task.CompletedTask);
        _listeners[^1].Stop();
        return port;
    }

    private async Task<string> BrowserRequestAsync(int forwarderPort, int targetPort, bool connect, bool expectTunnel = true)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, forwarderPort, _cts.Token);
        var s = tcp.GetStream();
        var authority = $"127.0.0.1:{targetPort}";
        if (connect)
        {
            await WriteAsync(s, $"CONNECT {authority} HTTP/1.1\r\nHost: {authority}\r\n\r\n");
            var established = await ReadHeadAsync(s);
            if (!expectTunnel) return established;
            // The forwarder's CONNECT reply must be exactly the status line and a blank line, with
            // no headers.
            Assert.Equal("HTTP/1.1 200 Connection Established\r\n\r\n", established);
        }

        // Through a tunnel the GET uses the path form, otherwise the absolute URL. The browser's
        // own Proxy-Authorization and Proxy-Connection are added for the forwarder to handle.
        await WriteAsync(s, $"GET {(connect ? "" : "http://" + authority)}/hello?q=1 HTTP/1.1\r\nHost: {authority}\r\n" +
                            "Proxy-Authorization: Basic YnJvd3Nlcjp4\r\nProxy-Connection: keep-alive\r\n\r\n");
        // Reads until the connection closes, which the target's Connection: close reply brings
        // about.
        return await new StreamReader(s).ReadToEndAsync(_cts.Token);
    }

    /// <summary>
    /// Accepts clients on a background loop and handles each on its own task. Handler exceptions
    /// are swallowed, and the client is disposed when its handler ends.
    /// </summary>
    private int Serve(Func<NetworkStream, Task> handle)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _listeners.Add(listener);
        _ = Task.Run(async () =>
        {
            while (!_cts.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(_cts.Token);
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try { await handle(client.GetStream()); }
                        catch (Exception) { }
                    }
                });
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private int StartTarget() => Serve(async c =>
    {
        // The second space-separated token of the request line is the request target, echoed back
        // in the body.
        var body = "target saw " + (await ReadHeadAsync(c)).Split(' ')[1];
        // The body is ASCII, so its character count is its byte length.
        await WriteAsync(c, $"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}");
    });

    private int StartHttpUpstream() => Serve(async c =>
    {
        var head = await ReadHeadAsync(c);
        _upstreamSaw.Enqueue(head);
        // Anything but the exact Auth line gets a 407, and the connection closes.
        if (!head.Contains(Auth + "\r\n"))
        {
            await WriteAsync(c, "HTTP/1.1 407 Proxy Authentication Required\r\nContent-Length: 0\r\n\r\n");
            return;
        }

        var connect = head.StartsWith("CONNECT ");
        var uri = new Uri((connect ? "http://" : "") + head.Split(' ')[1]);
        using var t = new TcpClient();
        await t.ConnectAsync(uri.Host, uri.Port, _cts.Token);
        // A CONNECT gets a 200 back to the client; a plain request's head is sent on to the target
        // unchanged.
        await WriteAsync(connect ? c : t.GetStream(), connect ? "HTTP/1.1 200 OK\r\n\r\n" : head);

        await RelayAsync(c, t.GetStream());
    });

    private int StartSocksUpstream() => Serve(async c =>
    {
        // The SOCKS5 greeting is a version byte and a method count, then that many method bytes.
        // 0x02 is username/password, and 0xFF refuses all methods.
        var methods = await ReadAsync(c, (await ReadAsync(c, 2))[1]);
        if (!methods.Contains((byte)0x02))
        {
            await c.WriteAsync(new byte[] { 5, 0xFF });
            return;
        }

        await c.WriteAsync(new byte[] { 5, 2 });
        // The username/password sub-negotiation sends a version byte and the name length, then the
        // name, the password length and the password. The reply status is 0 for success and 1 for
        // failure.
        var user = Encoding.UTF8.GetString(await ReadAsync(c, (await ReadAsync(c, 2))[1]));
        var pass = Encoding.UTF8.GetString(await ReadAsync(c, (await ReadAsync(c, 1))[0]));
        _upstreamSaw.Enqueue($"socks {user}:{pass}");
        var ok = user == User && pass == Pass;
        await c.WriteAsync(new byte[] { 1, ok ? (byte)0 : (byte)1 });
        if (!ok) return;

        // The request header is version, command, reserved byte and address type. Type 1 is four
        // IPv4 bytes; any other type is read as a length-prefixed name.
        var request = await ReadAsync(c, 4);
        var host = request[3] == 1
            ? new IPAddress(await ReadAsync(c, 4)).ToString()
            : Encoding.ASCII.GetString(await ReadAsync(c, (await ReadAsync(c, 1))[0]));
        var port = await ReadAsync(c, 2);
        using var t = new TcpClient();
        // The port is big-endian: bytes 0x13 and 0x8B give 0x13 << 8 | 0x8B = 5003.
        await t.ConnectAsync(host, port[0] << 8 | port[1], _cts.Token);
        await c.WriteAsync(new byte[] { 5, 0, 0, 1, 127, 0, 0, 1, 0, 0 });
        await RelayAsync(c, t.GetStream());
    });

    /// <summary>
    /// Ends as soon as either direction finishes copying.
    /// </summary>
    private async Task RelayAsync(Stream a, Stream b) =>
        await Task.WhenAny(a.CopyToAsync(b, _cts.Token), b.CopyToAsync(a, _cts.Token));

    private Task WriteAsync(Stream s, string text) => s.WriteAsync(Encoding.ASCII.GetBytes(text), _cts.Token).AsTask();

    private async Task<byte[]> ReadAsync(Stream s, int count)
    {
        var buffer = new byte[count];
        await s.ReadExactlyAsync(buffer, _cts.Token);
        return buffer;
    }

    // Byte by byte, so nothing of a tunnel that follows the head is taken.
    private async Task<string> ReadHeadAsync(Stream s)
    {
        var sb = new StringBuilder();
        var one = new byte[1];
        // Stops at the blank line ending the head, at 64 KiB, or at end of stream, which returns
        // whatever was read, possibly nothing.
        while (sb.Length < 65_536 && !sb.ToString().EndsWith("\r\n\r\n"))
        {
            if (await s.ReadAsync(one, _cts.Token) == 0) break;
            sb.Append((char)one[0]);
        }

        return sb.ToString();
    }
}
