/*
 * Hosts an HttpListener on a loopback port that serves a self-contained HTML workload page for any
 * path, and accepts WebSocket connections at /ws to collect heartbeat telemetry for each profile.
 * Start launches a background accept loop, and each request is handled on its own task. Each
 * heartbeat the page sends is parsed by RecordHeartbeat into a MutableTelemetry entry keyed by
 * profile, and every field of that entry is read and written only under its Sync lock.
 * GetAllTelemetry copies every entry into snapshots. Dispose cancels the shared token and stops
 * the listener, which ends the accept loop.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace IxveRo.Manager.Services;

/// <summary>
/// Local benchmark host — never third-party gaming URLs.
/// Serves /sim?profile=NAME with WebSocket /ws heartbeat and Canvas 2D + WebGL workloads.
/// </summary>
public sealed class LocalBenchmarkSimulatorServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Profile names are matched ignoring case, so "Alpha" and "alpha" share one entry. The
    /// dictionary handles concurrent adds, and each entry's fields are guarded by that entry's own
    /// Sync.
    /// </summary>
    private readonly ConcurrentDictionary<string, MutableTelemetry> _telemetry = new(StringComparer.OrdinalIgnoreCase);
    private Task? _acceptLoop;
    private bool _disposed;

    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}/";
    public string WebSocketBaseUrl => $"ws://127.0.0.1:{Port}/ws";

    public LocalBenchmarkSimulatorServer(int? fixedPort = null)
    {
        // Without a fixed port, a free loopback port is probed once. The port then stays fixed
        // because the prefix is registered right after.
        Port = fixedPort ?? FindFreeLoopbackPort();
        // BaseUrl ends with "/", so this one prefix covers every path under it, including /sim and
        // /ws.
        _listener.Prefixes.Add(BaseUrl);
    }

    /// <summary>
    /// The profile is escaped into the query, so "A B" becomes sim?profile=A%20B.
    /// HandleRequestAsync serves the page for any path other than /ws.
    /// </summary>
    public string GetSimulatorUrl(string profileName)
        => $"{BaseUrl}sim?profile={Uri.EscapeDataString(profileName)}";

    public void Start()
    {
        // A second Start returns early instead of starting the listener and accept loop again.
        if (_acceptLoop is not null) return;
        _listener.Start();
        _acceptLoop = Task.Run(() => AcceptLoopAsync(_cts.Token));
    }

    /// <summary>
    /// Removes every profile entry. A profile gets a new entry only when it next opens a WebSocket,
    /// through GetOrAdd.
    /// </summary>
    public void ResetTelemetry() => _telemetry.Clear();

    public IReadOnlyDictionary<string, SimulatorTelemetrySnapshot> GetAllTelemetry()
    {
        // Copying into a new dictionary gives callers point-in-time values that later heartbeats
        // will not change.
        var result = new Dictionary<string, SimulatorTelemetrySnapshot>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in _telemetry)
        {
            // Reading under the lock keeps all fields from the same heartbeat together, so
            // HeartbeatCount and LastJsTickCount always match.
            lock (kv.Value.Sync)
            {
                result[kv.Key] = new SimulatorTelemetrySnapshot(
                    kv.Key,
                    kv.Value.Connected,
                    kv.Value.HeartbeatCount,
                    kv.Value.MaxHeartbeatGapMs,
                    kv.Value.LastJsTickCount,
                    kv.Value.LastRafFrameCount,
                    kv.Value.WebGlActive,
                    kv.Value.LastVisibilityState,
                    kv.Value.LastSeenUtc);
            }
        }
        return result;
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch
            {
                // Stop and Close in Dispose make GetContextAsync throw, which ends the loop. Any
                // other failure ends it as well.
                break;
            }

            // Each request runs without being awaited, so a long WebSocket session does not hold
            // up the next accept.
            _ = Task.Run(() => HandleRequestAsync(ctx, ct), ct);
        }
    }

    private async Task HandleRequestAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        try
        {
            var path = ctx.Request.Url?.AbsolutePath ?? "/";
            // Requests without a profile query all share the "UNKNOWN" entry.
            var profile = ctx.Request.QueryString["profile"] ?? "UNKNOWN";

            // A plain GET to /ws is not a handshake, so it falls through and receives the HTML
            // page.
            if (path.Equals("/ws", StringComparison.OrdinalIgnoreCase) && ctx.Request.IsWebSocketRequest)
            {
                var wsContext = await ctx.AcceptWebSocketAsync(subProtocol: null).ConfigureAwait(false);
                // Awaited, so this handler task lives as long as the socket is open.
                await HandleWebSocketAsync(profile, wsContext.WebSocket, ct).ConfigureAwait(false);
                return;
            }

            var html = BuildSimulatorHtml(profile);
            var bytes = Encoding.UTF8.GetBytes(html);
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "text/html; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            await ctx.Response.OutputStream.WriteAsync(bytes, ct).ConfigureAwait(false);
            ctx.Response.Close();
        }
        catch
        {
            // The inner catch exists because Abort can itself throw once the response has been
            // closed or upgraded.
            try { ctx.Response.Abort(); } catch { }
        }
    }

    private async Task HandleWebSocketAsync(string profile, WebSocket socket, CancellationToken ct)
    {
        // Several tabs with the same profile share this one entry, and OpenSockets counts them.
        var entry = _telemetry.GetOrAdd(profile, _ => new MutableTelemetry());
        lock (entry.Sync)
        {
            entry.OpenSockets++;
            entry.Connected = true;
            entry.LastSeenUtc = DateTime.UtcNow;
        }

        var buffer = new byte[4096];
        try
        {
            while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                // Cancelling ct makes ReceiveAsync throw, and the catch below absorbs it.
                var result = await socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // The close reply uses CancellationToken.None so the handshake can finish even
                    // while ct is being cancelled.
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None)
                        .ConfigureAwait(false);
                    break;
                }

                // Binary and empty frames are skipped and get no ack.
                if (result.MessageType != WebSocketMessageType.Text || result.Count <= 0)
                    continue;

                var json = Encoding.UTF8.GetString(buffer, 0, result.Count);
                RecordHeartbeat(entry, json);

                // An ack is sent for every text message, parsed or not. The page sets no onmessage
                // handler, so it never reads them.
                var ack = Encoding.UTF8.GetBytes("{\"ack\":true}");
                await socket.SendAsync(ack, WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
            }
        }
        catch
        {
            // Connection closed or aborted.
        }
        finally
        {
            // This runs however the loop ended, so Connected drops to false on close, abort or
            // cancellation of the profile's last open socket.
            lock (entry.Sync)
            {
                // With two tabs open, OpenSockets is 2. The first close makes it 1 and Connected
                // stays true; the second close makes it 0 and Connected becomes false.
                entry.Connected = --entry.OpenSockets > 0;
            }
            socket.Dispose();
        }
    }

    private static void RecordHeartbeat(MutableTelemetry entry, string json)
    {
        // The arrival time is taken before parsing, so parse time does not count toward the gap.
        var now = DateTime.UtcNow;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Missing fields default to 0, false or "unknown". A field of the wrong type, such as
            // a string jsTicks, makes GetInt64 throw. That whole heartbeat is then dropped and not
            // counted.
            var jsTicks = root.TryGetProperty("jsTicks", out var jt) ? jt.GetInt64() : 0L;
            var rafFrames = root.TryGetProperty("rafFrames", out var rf) ? rf.GetInt64() : 0L;
            var webgl = root.TryGetProperty("webgl", out var wgl) && wgl.GetBoolean();
            var visibility = root.TryGetProperty("visibility", out var vis) ? vis.GetString() ?? "unknown" : "unknown";

            lock (entry.Sync)
            {
                // The first heartbeat has no earlier one, so no gap is measured. For heartbeats at
                // 0, 1000 and 3500 ms, the gaps are 1000 and 2500, so MaxHeartbeatGapMs becomes
                // 2500. PreviousHeartbeatUtc lives on the entry, so gaps span every socket of the
                // same profile.
                if (entry.PreviousHeartbeatUtc.HasValue)
                {
                    var gapMs = (now - entry.PreviousHeartbeatUtc.Value).TotalMilliseconds;
                    if (gapMs > entry.MaxHeartbeatGapMs)
                        entry.MaxHeartbeatGapMs = gapMs;
                }
                entry.PreviousHeartbeatUtc = now;
                entry.HeartbeatCount++;
                entry.LastJsTickCount = jsTicks;
                entry.LastRafFrameCount = rafFrames;
                entry.WebGlActive = webgl;
                entry.LastVisibilityState = visibility;
                entry.LastSeenUtc = now;
            }
        }
        catch
        {
            // Malformed payload — ignore.
        }
    }

    private static int FindFreeLoopbackPort()
    {
        // Port 0 asks the OS for a free ephemeral port. The probe is disposed on return, which
        // releases the port for HttpListener to bind.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    private static string BuildSimulatorHtml(string profile)
    {
        // HTML-encoded for the title and HUD text.
        var safeProfile = WebUtility.HtmlEncode(profile);
        // The escaped form sits inside a single-quoted JavaScript literal, where
        // decodeURIComponent restores the original name.
        var profileJs = Uri.EscapeDataString(profile);
        // In a $$ raw string, single braces in the CSS and JavaScript stay literal, and only
        // {{...}} is interpolated. The page reconnects its WebSocket one second after a close and
        // sends a heartbeat once a second while the socket is open.
        return $$"""
<!doctype html>
<html>
<head>
  <meta charset="utf-8" />
  <title>Benchmark Simulator — {{safeProfile}}</title>
  <style>
    html, body { margin: 0; padding: 0; width: 100%; height: 100%; background: #0c121d; color: #dbe7f7; font-family: Segoe UI, sans-serif; overflow: hidden; }
    .hud { padding: 6px 10px; font-size: 11px; background: #162133; border-bottom: 1px solid #2a3c58; display: flex; justify-content: space-between; }
    .grid { display: grid; grid-template-columns: 1fr 1fr; height: calc(100vh - 30px); }
    canvas { width: 100%; height: 100%; display: block; }
  </style>
</head>
<body>
  <div class="hud">
    <span><strong>LOCAL SIMULATOR (NOT IXVERO)</strong> • {{safeProfile}}</span>
    <span id="stats">init...</span>
  </div>
  <div class="grid">
    <canvas id="c2d" width="420" height="320"></canvas>
    <canvas id="cgl" width="420" height="320"></canvas>
  </div>
  <script>
    const profile = decodeURIComponent('{{profileJs}}');
    const c2d = document.getElementById('c2d');
    const ctx = c2d.getContext('2d');
    const cgl = document.getElementById('cgl');
    const gl = cgl.getContext('webgl2') || cgl.getContext('webgl');
    const webglActive = !!gl;

    // WebGL shader setup (rotating colored quad mesh for real GPU 3D engine workload)
    let glProg = null, uAngle = null, glVertCount = 0;
    if (gl) {
      const vsSrc = `attribute vec2 aPos; attribute vec3 aCol; uniform float uAngle; varying vec3 vCol;
        void main() {
          float c = cos(uAngle); float s = sin(uAngle);
          vec2 p = vec2(aPos.x * c - aPos.y * s, aPos.x * s + aPos.y * c);
          gl_Position = vec4(p, 0.0, 1.0); vCol = aCol;
        }`;
      const fsSrc = `precision mediump float; varying vec3 vCol;
        void main() { gl_FragColor = vec4(vCol, 1.0); }`;
      function compile(type, src) {
        const sh = gl.createShader(type); gl.shaderSource(sh, src); gl.compileShader(sh); return sh;
      }
      glProg = gl.createProgram();
      gl.attachShader(glProg, compile(gl.VERTEX_SHADER, vsSrc));
      gl.attachShader(glProg, compile(gl.FRAGMENT_SHADER, fsSrc));
      gl.linkProgram(glProg);
      gl.useProgram(glProg);

      const verts = [];
      const rings = 12;
      for (let i = 0; i < rings; i++) {
        const a0 = (i / rings) * Math.PI * 2;
        const a1 = ((i + 1) / rings) * Math.PI * 2;
        const r = 0.72;
        verts.push(0, 0, 0.2, 0.7, 0.95);
        verts.push(Math.cos(a0) * r, Math.sin(a0) * r, 0.9, 0.35, 0.55);
        verts.push(Math.cos(a1) * r, Math.sin(a1) * r, 0.35, 0.9, 0.6);
      }
      glVertCount = verts.length / 5;
      const buf = gl.createBuffer();
      gl.bindBuffer(gl.ARRAY_BUFFER, buf);
      gl.bufferData(gl.ARRAY_BUFFER, new Float32Array(verts), gl.STATIC_DRAW);
      const aPos = gl.getAttribLocation(glProg, 'aPos');
      const aCol = gl.getAttribLocation(glProg, 'aCol');
      gl.enableVertexAttribArray(aPos);
      gl.vertexAttribPointer(aPos, 2, gl.FLOAT, false, 20, 0);
      gl.enableVertexAttribArray(aCol);
      gl.vertexAttribPointer(aCol, 3, gl.FLOAT, false, 20, 8);
      uAngle = gl.getUniformLocation(glProg, 'uAngle');
    }

    let jsTicks = 0;
    let rafFrames = 0;
    let wsBeats = 0;
    let angle = 0;

    // 1. JavaScript Timer (250ms game-logic heartbeat simulation)
    setInterval(() => {
      jsTicks++;
      document.getElementById('stats').textContent =
        `2D+WebGL(${webglActive ? 'ON' : 'OFF'}) | Timer:${jsTicks} | rAF:${rafFrames} | WS:${wsBeats} | Vis:${document.visibilityState}`;
    }, 250);

    // 2. Animation Loop (Canvas 2D + WebGL)
    function renderFrame() {
      rafFrames++;
      angle += 0.035;

      // Canvas 2D workload
      ctx.fillStyle = '#0f1726';
      ctx.fillRect(0, 0, c2d.width, c2d.height);
      for (let i = 0; i < 40; i++) {
        const x = 210 + Math.cos(angle + i * 0.31) * (35 + i * 3.6);
        const y = 160 + Math.sin(angle * 1.2 + i * 0.27) * (28 + i * 2.8);
        ctx.fillStyle = `hsl(${(i * 9 + jsTicks * 3) % 360}, 75%, 58%)`;
        ctx.beginPath();
        ctx.arc(x, y, 5.5, 0, Math.PI * 2);
        ctx.fill();
      }

      // WebGL workload
      if (gl && glProg) {
        gl.viewport(0, 0, cgl.width, cgl.height);
        gl.clearColor(0.06, 0.09, 0.16, 1.0);
        gl.clear(gl.COLOR_BUFFER_BIT);
        gl.uniform1f(uAngle, angle);
        gl.drawArrays(gl.TRIANGLES, 0, glVertCount);
      }

      requestAnimationFrame(renderFrame);
    }
    requestAnimationFrame(renderFrame);

    // 3. WebSocket Heartbeat (1000ms)
    const wsUrl = (location.protocol === 'https:' ? 'wss://' : 'ws://') + location.host + '/ws?profile=' + encodeURIComponent(profile);
    let ws = null;
    function connectWs() {
      ws = new WebSocket(wsUrl);
      ws.onclose = () => setTimeout(connectWs, 1000);
    }
    connectWs();
    setInterval(() => {
      if (ws && ws.readyState === WebSocket.OPEN) {
        wsBeats++;
        ws.send(JSON.stringify({
          profile,
          jsTicks,
          rafFrames,
          webgl: webglActive,
          visibility: document.visibilityState
        }));
      }
    }, 1000);
  </script>
</body>
</html>
""";
    }

    public void Dispose()
    {
        // Makes a repeated Dispose do nothing.
        if (_disposed) return;
        _disposed = true;
        // Cancelling first lets running socket handlers see cancellation before the listener goes
        // away.
        _cts.Cancel();
        try { _listener.Stop(); } catch { }
        try { _listener.Close(); } catch { }
        _cts.Dispose();
    }

    /// <summary>
    /// Mutable state for one profile, shared by all sockets of that profile. Every field is
    /// accessed under Sync.
    /// </summary>
    private sealed class MutableTelemetry
    {
        public readonly object Sync = new();
        public bool Connected;
        /// <summary>
        /// Counts the profile's sockets that are open at once. Connected is derived from it when
        /// each socket ends.
        /// </summary>
        public int OpenSockets;
        public int HeartbeatCount;
        /// <summary>
        /// Null until the first heartbeat arrives, which is how the first gap is skipped.
        /// </summary>
        public DateTime? PreviousHeartbeatUtc;
        public double MaxHeartbeatGapMs;
        public long LastJsTickCount;
        public long LastRafFrameCount;
        public bool WebGlActive;
        public string LastVisibilityState = "unknown";
        public DateTime LastSeenUtc;
    }
}
