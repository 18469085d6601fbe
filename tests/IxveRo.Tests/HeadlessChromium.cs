/*
 * Starts a headless chromium process on one URL and polls its DevTools HTTP endpoint, so the
 * constructor returns only once the debug port answers. EvaluateAsync reads the target list over
 * HTTP and opens a WebSocket to the first page target. It sends one Runtime.evaluate command and
 * skips every other message until the reply with the same id arrives. Dispose kills the process
 * tree and removes the profile directory made for this instance.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace IxveRo.Tests;

/// <summary>
/// Debian's chromium, started headless on a free loopback debug port with a new user-data-dir,
/// for the tests that need a real browser. EvaluateAsync runs script in the first page target.
/// </summary>
public sealed class HeadlessChromium : IDisposable
{
    private readonly Process _process;
    private readonly string _userDataDir = Path.Combine(Path.GetTempPath(), "ixvero-chromium-" + Guid.NewGuid().ToString("N"));

    public int DebugPort { get; }

    public HeadlessChromium(string url)
    {
        DebugPort = FreePort();
        var psi = new ProcessStartInfo("chromium") { RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var arg in new[] { "--headless", "--no-sandbox", "--disable-gpu", "--disable-quic", "--no-first-run",
                     "--disable-background-networking", "--disable-component-update", "--disable-sync",
                     "--remote-debugging-address=127.0.0.1", $"--remote-debugging-port={DebugPort}",
                     $"--user-data-dir={_userDataDir}", url })
            psi.ArgumentList.Add(arg);
        _process = Process.Start(psi)!;
        // Both output streams are redirected and read asynchronously, so chromium never blocks on
        // a full pipe.
        _process.BeginErrorReadLine();
        _process.BeginOutputReadLine();
        using var http = new HttpClient();
        // There are up to 150 tries, each waiting at most 1 s for /json/version plus a 100 ms
        // pause. A refused connection surfaces from Wait as AggregateException and counts as one
        // more failed try.
        for (var i = 0; i < 150; i++)
        {
            try
            {
                if (http.GetStringAsync($"http://127.0.0.1:{DebugPort}/json/version").Wait(1000)) return;
            }
            catch (AggregateException) { }
            Thread.Sleep(100);
        }
        throw new InvalidOperationException("chromium did not open its debug port");
    }

    public bool HasExited => _process.HasExited;

    /// <summary>
    /// Binds port 0 on loopback so the OS picks an unused port, reads it, then releases it for
    /// chromium to take.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Evaluates a JavaScript expression in the page and returns its value as JSON.</summary>
    public async Task<JsonElement> EvaluateAsync(string expression)
    {
        using var http = new HttpClient();
        var targets = JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{DebugPort}/json")).RootElement;
        var page = targets.EnumerateArray().First(t => t.GetProperty("type").GetString() == "page");
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri(page.GetProperty("webSocketDebuggerUrl").GetString()!), CancellationToken.None);
        // Id 1 tags the reply. returnByValue sends the result as JSON rather than as a remote
        // object handle, and awaitPromise waits for a promise to settle.
        var request = JsonSerializer.Serialize(new { id = 1, method = "Runtime.evaluate", @params = new { expression, returnByValue = true, awaitPromise = true } });
        await ws.SendAsync(Encoding.UTF8.GetBytes(request), WebSocketMessageType.Text, true, CancellationToken.None);
        // One 1 MiB buffer is used, and a message arriving in several frames is appended after the
        // bytes already received.
        var buffer = new byte[1 << 20];
        while (true)
        {
            var count = 0;
            WebSocketReceiveResult result;
            do
            {
                result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
                count += result.Count;
            } while (!result.EndOfMessage);
            var message = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, count)).RootElement;
            // The value is cloned so it outlives the parsed document. A result without a value
            // field, such as undefined, gives a default JsonElement.
            if (message.TryGetProperty("id", out var id) && id.GetInt32() == 1)
                return message.GetProperty("result").GetProperty("result").TryGetProperty("value", out var value) ? value.Clone() : default;
        }
    }

    public void Dispose()
    {
        // Kill(true) ends chromium's whole process tree before the profile directory is deleted
        // below.
        try { if (!_process.HasExited) _process.Kill(true); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        try { Directory.Delete(_userDataDir, true); } catch (IOException) { }
    }
}
