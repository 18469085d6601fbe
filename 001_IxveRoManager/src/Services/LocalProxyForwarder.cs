/*
 * Runs a loopback-only HTTP proxy on a port picked by the OS. It accepts clients that send no
 * credentials and forwards each connection to a configured upstream proxy, which is reached over
 * SOCKS5, over TLS ("https") or otherwise as plain HTTP, with the upstream credentials supplied
 * here. Start binds the listener and launches an accept loop, and each accepted client gets its
 * own task. That task reads the request header block and sends CONNECT to the tunnel path and
 * every other method to the plain-HTTP path. Both paths open a new upstream TCP connection per
 * client, do the SOCKS5 handshake or send rewritten HTTP headers, and then relay bytes both ways
 * until one direction ends. A lock guards the upstream endpoint and error text shared with the
 * per-client tasks, and Dispose cancels the shared token, stops the listener and forbids any later
 * Start.
 */
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace IxveRo.Manager.Services;

/// <summary>
/// Local unauthenticated HTTP/HTTPS proxy that forwards traffic to an authenticated upstream
/// proxy.
/// </summary>
public sealed class LocalProxyForwarder : IDisposable
{
    /// <summary>
    /// Taken by the public methods and by client handlers whenever they read the upstream endpoint
    /// or record an error.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Set by Start and cleared by Dispose; Start's early return and IsRunning both test it.
    /// </summary>
    private TcpListener? _listener;
    /// <summary>
    /// Its token goes to the accept loop and to every client handler, so cancelling it in Dispose
    /// also ends open relays.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _acceptLoop;
    /// <summary>
    /// Each client handler copies this under the lock once, so a replacement applies only to
    /// connections whose handler starts after it, not to open tunnels.
    /// </summary>
    private UpstreamProxyEndpoint _upstream;
    /// <summary>
    /// Holds only the latest tunnel failure. Start and UpdateUpstream clear it, and GetStatus
    /// reports it.
    /// </summary>
    private string? _lastError;
    private bool _disposed;

    public LocalProxyForwarder(UpstreamProxyEndpoint upstream)
    {
        _upstream = upstream ?? throw new ArgumentNullException(nameof(upstream));
    }

    /// <summary>
    /// Zero until Start binds the listener, and reset to zero by Dispose, which makes
    /// ProxyServerUrl null.
    /// </summary>
    public int LocalPort { get; private set; }

    public bool IsRunning => _listener is not null && !_disposed;

    /// <summary>
    /// Address for clients to use as their proxy; null whenever the listener is not running.
    /// </summary>
    public string? ProxyServerUrl => LocalPort > 0 && IsRunning ? $"http://127.0.0.1:{LocalPort}" : null;

    /// <summary>
    /// Replaces the endpoint for later connections and clears any error left by the previous
    /// endpoint.
    /// </summary>
    public void UpdateUpstream(UpstreamProxyEndpoint upstream)
    {
        lock (_sync)
        {
            _upstream = upstream ?? throw new ArgumentNullException(nameof(upstream));
            _lastError = null;
        }
    }

    /// <summary>
    /// Reads all four values under one lock so the snapshot is consistent with a concurrent Start
    /// or Dispose.
    /// </summary>
    public ForwarderStatusSnapshot GetStatus()
    {
        lock (_sync)
        {
            return new ForwarderStatusSnapshot(IsRunning, LocalPort, ProxyServerUrl, _lastError);
        }
    }

    /// <summary>
    /// Calling it again while running does nothing. After Dispose it throws, because _disposed is
    /// never reset.
    /// </summary>
    public void Start()
    {
        lock (_sync)
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(LocalProxyForwarder));
            if (_listener is not null)
                return;

            // Port 0 asks the OS for a free port, which is read back from LocalEndpoint once the
            // listener has started. Binding to Loopback keeps the proxy reachable only from this
            // machine.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            LocalPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            _listener = listener;
            _cts = new CancellationTokenSource();
            _lastError = null;
            _acceptLoop = Task.Run(() => AcceptLoopAsync(listener, _cts.Token));
        }
    }

    /// <summary>
    /// Accepts clients until the token is cancelled or the listener is disposed. A SocketException
    /// that arrives without cancellation is ignored, and the loop keeps accepting.
    /// </summary>
    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient? client = null;
            try
            {
                client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                client.NoDelay = true;
                // Each client is handled without being awaited; HandleClientAsync catches its own
                // failures, so nothing is left unobserved here.
                _ = Task.Run(() => HandleClientAsync(client, ct), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException)
            {
                if (ct.IsCancellationRequested)
                    break;
            }
            catch
            {
                // Any other failure, for example while setting NoDelay, drops only this client and
                // the loop continues.
                client?.Dispose();
            }
        }
    }

    /// <summary>
    /// Parses the client's request line and sends the connection to the CONNECT or plain-HTTP path.
    /// The using block closes the client socket whichever way the handler ends.
    /// </summary>
    private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            var clientStream = client.GetStream();
            UpstreamProxyEndpoint upstream;
            // Copies the endpoint once under the lock so the whole connection uses one consistent
            // upstream.
            lock (_sync)
                upstream = _upstream;

            byte[] headerBlock;
            byte[] leftover;
            try
            {
                (headerBlock, leftover) = await ReadHttpHeaderBlockAsync(clientStream, ct).ConfigureAwait(false);
            }
            catch
            {
                // A client that fails or is cancelled while sending headers is dropped silently,
                // without setting _lastError.
                return;
            }

            // An empty block means the client closed the connection before sending any byte.
            if (headerBlock.Length == 0)
                return;

            var requestText = Encoding.ASCII.GetString(headerBlock);
            var firstLineEnd = requestText.IndexOf("\r\n", StringComparison.Ordinal);
            // Also rejects a block that begins with a bare CRLF, where the index would be 0.
            if (firstLineEnd <= 0)
                return;

            var requestLine = requestText[..firstLineEnd];
            // Splits into at most three tokens, so "CONNECT host:443 HTTP/1.1" gives the method,
            // the target and the version; a line with fewer tokens is dropped.
            var parts = requestLine.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
                return;

            var method = parts[0];
            var target = parts[1];
            var httpVersion = parts[2];

            try
            {
                // The method name is compared without regard to case, so "connect" also opens a
                // tunnel.
                if (string.Equals(method, "CONNECT", StringComparison.OrdinalIgnoreCase))
                {
                    await HandleConnectAsync(clientStream, target, httpVersion, leftover, upstream, ct).ConfigureAwait(false);
                }
                else
                {
                    await HandlePlainHttpAsync(clientStream, method, target, httpVersion, requestText, leftover, upstream, ct)
                        .ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Upstream rejections, handshake errors and timeouts that do not surface as
                // cancellation end up here. The client connection is simply closed, and only the
                // latest message is kept.
                lock (_sync)
                    _lastError = $"[LocalProxyForwarder] Tunnel failed: {ex.Message}";
            }
        }
    }

    /// <summary>
    /// Builds a tunnel for a CONNECT request. A SOCKS5 upstream is asked to connect to the
    /// destination directly, and an HTTP or HTTPS upstream is sent its own authenticated CONNECT.
    /// </summary>
    private async Task HandleConnectAsync(
        Stream clientStream,
        string authority,
        string httpVersion,
        byte[] leftover,
        UpstreamProxyEndpoint upstream,
        CancellationToken ct)
    {
        // "host:443" gives host and 443, "[::1]:8443" gives "::1" and 8443, and an authority
        // without a port defaults to 443.
        if (!TryParseHostPort(authority, defaultPort: 443, out var destHost, out var destPort))
            throw new InvalidOperationException($"Invalid CONNECT authority '{authority}'.");

        using var upstreamTcp = new TcpClient { NoDelay = true };
        // A linked token cancels the connect after 15 seconds or on shutdown, whichever happens
        // first.
        await ConnectWithTimeoutAsync(upstreamTcp, upstream.Host, upstream.Port, TimeSpan.FromSeconds(15), ct)
            .ConfigureAwait(false);
        Stream upstreamStream = upstreamTcp.GetStream();
        SslStream? sslStream = null;
        try
        {
            // For SOCKS5 the client's CONNECT line is never forwarded; this method answers the
            // client itself once the handshake succeeds.
            if (string.Equals(upstream.Type, "socks5", StringComparison.OrdinalIgnoreCase))
            {
                await PerformSocks5ConnectAsync(
                        upstreamStream,
                        destHost,
                        destPort,
                        upstream.Username,
                        upstream.Password,
                        ct)
                    .ConfigureAwait(false);

                // The HTTP version in the reply is copied from the client's own request line.
                var established = Encoding.ASCII.GetBytes($"{httpVersion} 200 Connection Established\r\n\r\n");
                await clientStream.WriteAsync(established, ct).ConfigureAwait(false);
            }
            else
            {
                if (string.Equals(upstream.Type, "https", StringComparison.OrdinalIgnoreCase))
                {
                    // Opens TLS to the proxy itself, checked against the proxy's host name, before
                    // any CONNECT is sent. Passing false means that disposing sslStream also
                    // closes the network stream.
                    sslStream = new SslStream(upstreamStream, false);
                    await sslStream.AuthenticateAsClientAsync(
                            new SslClientAuthenticationOptions { TargetHost = upstream.Host },
                            ct)
                        .ConfigureAwait(false);
                    upstreamStream = sslStream;
                }

                // HTTPS/HTTP proxy: authenticated CONNECT to upstream proxy.
                var connectReq = new StringBuilder();
                // Sends the client's authority text exactly as received, always as HTTP/1.1,
                // whatever version the client used.
                connectReq.Append($"CONNECT {authority} HTTP/1.1\r\n");
                connectReq.Append($"Host: {authority}\r\n");
                connectReq.Append("Proxy-Connection: Keep-Alive\r\n");
                // The Basic header is added only when either credential is non-empty; it is the
                // UTF-8 string "username:password" in Base64.
                if (!string.IsNullOrEmpty(upstream.Username) || !string.IsNullOrEmpty(upstream.Password))
                {
                    var token = Convert.ToBase64String(
                        Encoding.UTF8.GetBytes($"{upstream.Username}:{upstream.Password}"));
                    connectReq.Append($"Proxy-Authorization: Basic {token}\r\n");
                }

                connectReq.Append("\r\n");
                var connectBytes = Encoding.ASCII.GetBytes(connectReq.ToString());
                await upstreamStream.WriteAsync(connectBytes, ct).ConfigureAwait(false);

                // Bytes that arrive after the upstream's blank line already belong to the tunnel
                // and are returned separately.
                var (responseHeaders, respLeftover) = await ReadHttpHeaderBlockAsync(upstreamStream, ct).ConfigureAwait(false);
                // A malformed status line parses as 0, which then falls into the non-2xx rejection
                // below.
                var statusCode = ParseHttpStatusCode(Encoding.ASCII.GetString(responseHeaders));
                // A 407 gets its own message so that bad credentials can be told apart from other
                // rejections in _lastError.
                if (statusCode == 407)
                    throw new InvalidOperationException("Proxy authentication failed (HTTP 407).");
                if (statusCode < 200 || statusCode >= 300)
                    throw new InvalidOperationException($"Upstream proxy rejected CONNECT (HTTP {statusCode}).");

                var established = Encoding.ASCII.GetBytes($"{httpVersion} 200 Connection Established\r\n\r\n");
                await clientStream.WriteAsync(established, ct).ConfigureAwait(false);

                // Any destination data the upstream sent straight after its response headers is
                // delivered to the client before relaying starts.
                if (respLeftover.Length > 0)
                    await clientStream.WriteAsync(respLeftover, ct).ConfigureAwait(false);
            }

            // The client may have sent tunnel data, such as a TLS ClientHello, right after its
            // CONNECT headers. The header reader has already consumed those bytes, so they must be
            // written first or they are lost.
            if (leftover.Length > 0)
                await upstreamStream.WriteAsync(leftover, ct).ConfigureAwait(false);

            await RelayBidirectionalAsync(clientStream, upstreamStream, ct).ConfigureAwait(false);
        }
        finally
        {
            // Only the TLS wrapper needs explicit disposal here; the using declaration disposes
            // upstreamTcp.
            sslStream?.Dispose();
        }
    }

    /// <summary>
    /// Forwards one non-CONNECT request. The request line and headers are rewritten for the
    /// upstream type, and everything after them is relayed unchanged.
    /// </summary>
    private async Task HandlePlainHttpAsync(
        Stream clientStream,
        string method,
        string target,
        string httpVersion,
        string originalHeaderText,
        byte[] leftover,
        UpstreamProxyEndpoint upstream,
        CancellationToken ct)
    {
        using var upstreamTcp = new TcpClient { NoDelay = true };
        await ConnectWithTimeoutAsync(upstreamTcp, upstream.Host, upstream.Port, TimeSpan.FromSeconds(15), ct)
            .ConfigureAwait(false);
        Stream upstreamStream = upstreamTcp.GetStream();
        SslStream? sslStream = null;
        try
        {
            if (string.Equals(upstream.Type, "socks5", StringComparison.OrdinalIgnoreCase))
            {
                // SOCKS5 needs the destination host, so the target must be absolute-form; an
                // origin-form "/path" is rejected.
                if (!Uri.TryCreate(target, UriKind.Absolute, out var requestUri))
                    throw new InvalidOperationException($"Invalid HTTP proxy URI '{target}'.");

                // When the URI has no explicit port, Uri supplies the scheme's default, so an http
                // target connects to port 80.
                await PerformSocks5ConnectAsync(
                        upstreamStream,
                        requestUri.Host,
                        requestUri.Port,
                        upstream.Username,
                        upstream.Password,
                        ct)
                    .ConfigureAwait(false);

                // Because the SOCKS5 tunnel reaches the origin server directly, the request line
                // changes to origin form. An absolute target with path /a and query ?b becomes
                // "GET /a?b HTTP/1.1".
                var rewritten = RewriteHttpRequestForDirectOrigin(
                    method,
                    requestUri.PathAndQuery,
                    httpVersion,
                    originalHeaderText);
                var rewrittenBytes = Encoding.ASCII.GetBytes(rewritten);
                await upstreamStream.WriteAsync(rewrittenBytes, ct).ConfigureAwait(false);
            }
            else
            {
                if (string.Equals(upstream.Type, "https", StringComparison.OrdinalIgnoreCase))
                {
                    sslStream = new SslStream(upstreamStream, false);
                    await sslStream.AuthenticateAsClientAsync(
                            new SslClientAuthenticationOptions { TargetHost = upstream.Host },
                            ct)
                        .ConfigureAwait(false);
                    upstreamStream = sslStream;
                }

                // An HTTP or HTTPS proxy keeps the client's request line as it is, and only the
                // header block is changed.
                var rewritten = InjectProxyAuthorizationHeader(originalHeaderText, upstream.Username, upstream.Password);
                var rewrittenBytes = Encoding.ASCII.GetBytes(rewritten);
                await upstreamStream.WriteAsync(rewrittenBytes, ct).ConfigureAwait(false);
            }

            // Bytes already read past the header, such as the start of a request body, go out
            // before the raw relay.
            if (leftover.Length > 0)
                await upstreamStream.WriteAsync(leftover, ct).ConfigureAwait(false);

            // After the first header block the relay copies bytes without parsing them, so later
            // requests on the same connection are not rewritten.
            await RelayBidirectionalAsync(clientStream, upstreamStream, ct).ConfigureAwait(false);
        }
        finally
        {
            sslStream?.Dispose();
        }
    }

    /// <summary>
    /// Rebuilds the header block for a direct origin request. Proxy-Connection, Connection and
    /// Proxy-Authorization are dropped, and one "Connection: close" is appended.
    /// </summary>
    private static string RewriteHttpRequestForDirectOrigin(
        string method,
        string pathAndQuery,
        string httpVersion,
        string originalHeaderText)
    {
        // Index 0 is the old request line and is replaced. The loop stops at the first empty line,
        // which ends the headers and skips the empty pieces left by the final CRLFCRLF.
        var headerLines = originalHeaderText.Split("\r\n", StringSplitOptions.None);
        var sb = new StringBuilder();
        sb.Append($"{method} {pathAndQuery} {httpVersion}\r\n");
        for (var i = 1; i < headerLines.Length; i++)
        {
            var line = headerLines[i];
            if (line.Length == 0)
                break;
            if (line.StartsWith("Proxy-Connection:", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase)
                || line.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            sb.Append(line).Append("\r\n");
        }
        // Forcing close ends the client connection after this request, because any later request
        // on it would reach the origin unrewritten through the raw relay.
        sb.Append("Connection: close\r\n");
        sb.Append("\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Copies the request line unchanged, then the filtered headers, then the credential header
    /// when credentials exist. Without credentials only the client's Proxy-Authorization is removed
    /// and its connection headers stay.
    /// </summary>
    private static string InjectProxyAuthorizationHeader(
        string originalHeaderText,
        string username,
        string password)
    {
        var headerLines = originalHeaderText.Split("\r\n", StringSplitOptions.None);
        var withCredentials = !string.IsNullOrEmpty(username) || !string.IsNullOrEmpty(password);
        var sb = new StringBuilder();
        if (headerLines.Length > 0)
            sb.Append(headerLines[0]).Append("\r\n");

        for (var i = 1; i < headerLines.Length; i++)
        {
            var line = headerLines[i];
            if (line.Length == 0)
                break;
            // Any client-supplied Proxy-Authorization is dropped, so at most one, built from our
            // credentials, reaches the upstream. With credentials the client's connection headers
            // go too, as the connection is closed after this request (see below).
            if (line.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase)
                || withCredentials && (line.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase)
                                       || line.StartsWith("Proxy-Connection:", StringComparison.OrdinalIgnoreCase)))
                continue;
            sb.Append(line).Append("\r\n");
        }

        if (withCredentials)
        {
            var token = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"));
            sb.Append($"Proxy-Authorization: Basic {token}\r\n");
            // Later requests on a kept-alive connection would be relayed raw, without the header,
            // so the client is made to open a new connection for each request.
            sb.Append("Connection: close\r\n");
        }

        sb.Append("\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Does the SOCKS5 handshake and CONNECT to destHost:destPort on an open stream. It returns
    /// only after the proxy's full reply is consumed, so the next byte read is tunnel data.
    /// </summary>
    internal static async Task PerformSocks5ConnectAsync(
        Stream stream,
        string destHost,
        int destPort,
        string username,
        string password,
        CancellationToken ct)
    {
        // The greeting is version 5 and a method count. It offers no-auth (0x00) and also
        // username/password (0x02) when either credential is non-empty.
        var greeting = !string.IsNullOrEmpty(username) || !string.IsNullOrEmpty(password)
            ? new byte[] { 0x05, 0x02, 0x00, 0x02 }
            : new byte[] { 0x05, 0x01, 0x00 };
        await stream.WriteAsync(greeting, ct).ConfigureAwait(false);

        var choice = new byte[2];
        await ReadExactAsync(stream, choice, ct).ConfigureAwait(false);
        // The first byte of the reply must be version 5, and the second names the method the proxy
        // chose.
        if (choice[0] != 0x05)
            throw new InvalidOperationException("Upstream server is not a valid SOCKS5 proxy.");

        // Username/password sub-negotiation is version 1, then a length byte and the user, then a
        // length byte and the password. User "ab" with password "c" gives 01 02 'a' 'b' 01 'c', 3
        // + 2 + 1 = 6 bytes.
        if (choice[1] == 0x02)
        {
            var userBytes = Encoding.UTF8.GetBytes(username);
            var passBytes = Encoding.UTF8.GetBytes(password);
            if (userBytes.Length > 255 || passBytes.Length > 255)
                throw new InvalidOperationException("SOCKS5 username/password exceeds 255 bytes.");

            var authReq = new byte[3 + userBytes.Length + passBytes.Length];
            authReq[0] = 0x01;
            authReq[1] = (byte)userBytes.Length;
            Buffer.BlockCopy(userBytes, 0, authReq, 2, userBytes.Length);
            authReq[2 + userBytes.Length] = (byte)passBytes.Length;
            Buffer.BlockCopy(passBytes, 0, authReq, 3 + userBytes.Length, passBytes.Length);
            await stream.WriteAsync(authReq, ct).ConfigureAwait(false);

            var authResp = new byte[2];
            await ReadExactAsync(stream, authResp, ct).ConfigureAwait(false);
            // Only the status byte is checked, and zero means success.
            if (authResp[1] != 0x00)
                throw new InvalidOperationException("SOCKS5 authentication failed (invalid username or password).");
        }
        else if (choice[1] != 0x00)
        {
            // Any method other than the two offered, including 0xFF for "none acceptable", ends
            // the handshake.
            throw new InvalidOperationException($"SOCKS5 proxy rejected authentication method (0x{choice[1]:X2}).");
        }

        // The request header is version 5, command 1 (CONNECT) and a reserved zero byte.
        using var reqMs = new MemoryStream();
        reqMs.WriteByte(0x05);
        reqMs.WriteByte(0x01);
        reqMs.WriteByte(0x00);

        // An IP literal is sent as type 1 with 4 bytes or type 4 with 16 bytes. Any other host is
        // sent as a domain name (type 3) with a length prefix, so the proxy resolves the name.
        if (IPAddress.TryParse(destHost, out var ip))
        {
            var addr = ip.GetAddressBytes();
            reqMs.WriteByte(addr.Length == 4 ? (byte)0x01 : (byte)0x04);
            reqMs.Write(addr, 0, addr.Length);
        }
        else
        {
            var domainBytes = Encoding.ASCII.GetBytes(destHost);
            if (domainBytes.Length > 255)
                throw new InvalidOperationException("Destination host exceeds 255 bytes for SOCKS5.");
            reqMs.WriteByte(0x03);
            reqMs.WriteByte((byte)domainBytes.Length);
            reqMs.Write(domainBytes, 0, domainBytes.Length);
        }

        // The port goes out big-endian, so 443 is written as 0x01 then 0xBB.
        reqMs.WriteByte((byte)((destPort >> 8) & 0xFF));
        reqMs.WriteByte((byte)(destPort & 0xFF));

        await stream.WriteAsync(reqMs.ToArray(), ct).ConfigureAwait(false);

        var replyHead = new byte[4];
        await ReadExactAsync(stream, replyHead, ct).ConfigureAwait(false);
        // Reply byte 1 is the status code, and only 0x00 is success.
        if (replyHead[0] != 0x05 || replyHead[1] != 0x00)
            throw new InvalidOperationException($"SOCKS5 CONNECT failed (reply code 0x{replyHead[1]:X2}).");

        // The length of the bound address in the reply depends on its type; a domain name is
        // preceded by its own length byte.
        var bndLen = replyHead[3] switch
        {
            0x01 => 4,
            0x04 => 16,
            0x03 => await ReadSingleByteAsync(stream, ct).ConfigureAwait(false),
            _ => throw new InvalidOperationException($"Unsupported SOCKS5 address type 0x{replyHead[3]:X2}.")
        };

        // Reads and discards the bound address plus its 2-byte port, so that no handshake bytes
        // leak into the relayed stream.
        var bndRest = new byte[bndLen + 2];
        await ReadExactAsync(stream, bndRest, ct).ConfigureAwait(false);
    }

    private static async Task<int> ReadSingleByteAsync(Stream stream, CancellationToken ct)
    {
        var one = new byte[1];
        await ReadExactAsync(stream, one, ct).ConfigureAwait(false);
        return one[0];
    }

    /// <summary>
    /// ReadAsync may return fewer bytes than asked for, so the loop repeats until the buffer is
    /// full. End of stream before that throws.
    /// </summary>
    private static async Task ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(offset, buffer.Length - offset), ct).ConfigureAwait(false);
            if (n <= 0)
                throw new EndOfStreamException("Unexpected EOF from upstream proxy.");
            offset += n;
        }
    }

    /// <summary>
    /// Reads until the first CRLFCRLF and returns the header, including that terminator, together
    /// with any bytes read past it. For example, one read of 300 header bytes plus 100 body bytes
    /// gives a 300-byte header and 100 bytes of leftover.
    /// </summary>
    private static async Task<(byte[] Header, byte[] Leftover)> ReadHttpHeaderBlockAsync(Stream stream, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        var buf = new byte[4096];
        // Reading stops once at least 64 KiB is buffered, which can overshoot by up to one
        // 4096-byte read.
        while (ms.Length < 65_536)
        {
            var n = await stream.ReadAsync(buf, ct).ConfigureAwait(false);
            if (n <= 0)
                break;
            ms.Write(buf, 0, n);
            // The whole buffer is searched again after each read, so a terminator split across two
            // reads is still found.
            var data = ms.ToArray();
            var end = FindHeaderEnd(data);
            if (end >= 0)
            {
                var headerLength = end + 4;
                var header = new byte[headerLength];
                Buffer.BlockCopy(data, 0, header, 0, headerLength);
                var leftoverLength = data.Length - headerLength;
                var leftover = leftoverLength > 0 ? new byte[leftoverLength] : Array.Empty<byte>();
                if (leftoverLength > 0)
                    Buffer.BlockCopy(data, headerLength, leftover, 0, leftoverLength);
                return (header, leftover);
            }
        }

        // On end of stream or at the cap, everything read so far comes back as the header with no
        // leftover.
        return (ms.ToArray(), Array.Empty<byte>());
    }

    /// <summary>
    /// Returns the index of the first CRLFCRLF, or -1 when there is none, which includes any input
    /// shorter than 4 bytes.
    /// </summary>
    private static int FindHeaderEnd(byte[] data)
    {
        for (var i = 0; i <= data.Length - 4; i++)
        {
            if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n')
                return i;
        }

        return -1;
    }

    /// <summary>
    /// "HTTP/1.1 407 Proxy Authentication Required" gives 407. A missing or non-numeric second
    /// token gives 0.
    /// </summary>
    private static int ParseHttpStatusCode(string responseHeaders)
    {
        var statusLineEnd = responseHeaders.IndexOf("\r\n", StringComparison.Ordinal);
        var statusLine = statusLineEnd > 0 ? responseHeaders[..statusLineEnd] : responseHeaders;
        var parts = statusLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length >= 2 && int.TryParse(parts[1], out var code) ? code : 0;
    }

    /// <summary>
    /// Splits an authority into host and port and requires ports to be in 1–65535. A missing port
    /// leaves defaultPort in place.
    /// </summary>
    private static bool TryParseHostPort(string authority, int defaultPort, out string host, out int port)
    {
        host = string.Empty;
        port = defaultPort;
        if (string.IsNullOrWhiteSpace(authority))
            return false;

        var trimmed = authority.Trim();
        // For a bracketed IPv6 host, "[::1]" gives "::1" with the default port. "[]" fails because
        // the closing bracket must come after at least one character.
        if (trimmed.StartsWith('['))
        {
            var close = trimmed.IndexOf(']');
            if (close <= 1)
                return false;
            host = trimmed.Substring(1, close - 1);
            if (close + 1 < trimmed.Length && trimmed[close + 1] == ':')
                return int.TryParse(trimmed.Substring(close + 2), out port) && port is >= 1 and <= 65535;
            return true;
        }

        // The last colon splits the authority, so "proxy:8080" gives "proxy" and 8080. A colon at
        // index 0 is not treated as a separator.
        var colon = trimmed.LastIndexOf(':');
        if (colon > 0)
        {
            host = trimmed[..colon];
            return int.TryParse(trimmed[(colon + 1)..], out port) && port is >= 1 and <= 65535;
        }

        host = trimmed;
        return host.Length > 0;
    }

    private static async Task ConnectWithTimeoutAsync(
        TcpClient tcp,
        string host,
        int port,
        TimeSpan timeout,
        CancellationToken ct)
    {
        // A linked source so that either the caller's shutdown token or the timeout cancels the
        // connect.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        await tcp.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies both directions at once. As soon as either copy stops, on end of stream or on error,
    /// the other is cancelled too, so one side closing ends the whole tunnel.
    /// </summary>
    private static async Task RelayBidirectionalAsync(Stream a, Stream b, CancellationToken ct)
    {
        using var relayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var t1 = CopyStreamSafeAsync(a, b, relayCts.Token);
        var t2 = CopyStreamSafeAsync(b, a, relayCts.Token);
        await Task.WhenAny(t1, t2).ConfigureAwait(false);
        relayCts.Cancel();

        try
        {
            // Waits for both copies to finish, so the caller's disposal of the streams happens
            // only after all copying has stopped.
            await Task.WhenAll(t1, t2).ConfigureAwait(false);
        }
        catch
        {
            // Ignored — relay is best-effort.
        }
    }

    /// <summary>
    /// Copies in 16 KiB chunks until end of stream. Any exception, including cancellation, simply
    /// ends the copy without propagating.
    /// </summary>
    private static async Task CopyStreamSafeAsync(Stream src, Stream dst, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        try
        {
            while (true)
            {
                var n = await src.ReadAsync(buffer, ct).ConfigureAwait(false);
                if (n <= 0)
                    break;
                await dst.WriteAsync(buffer.AsMemory(0, n), ct).ConfigureAwait(false);
            }
        }
        catch
        {
            // Ignored — relay is best-effort.
        }
    }

    /// <summary>
    /// Runs its body only once, under the lock. Each step swallows its own exceptions, so a failing
    /// Cancel or Stop cannot stop the rest of the shutdown.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;
            _disposed = true;

            try
            {
                // Cancelling first stops the accept loop and every relay that shares this token
                // before the listener goes away.
                _cts?.Cancel();
            }
            catch
            {
            }

            try
            {
                _listener?.Stop();
            }
            catch
            {
            }

            _listener = null;
            LocalPort = 0;

            try
            {
                _cts?.Dispose();
            }
            catch
            {
            }

            _cts = null;
        }
    }
}
