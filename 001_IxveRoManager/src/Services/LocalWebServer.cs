/*
 * Hosts a small HTTP server, bound only to the IPv4 loopback address, that serves a browser
 * dashboard and a JSON API for the profiles, windows, settings, sounds and Telegram options held
 * by an IGameWindowController. StartAsync builds the whole pipeline in one pass. It adds a guard
 * middleware for /api paths, the two HTML pages with the session token written into them, static
 * files from the web root, and one endpoint per controller operation. Each endpoint is a thin
 * adapter that forwards route and body values to the controller and maps its result to 200, 400,
 * 404 or 409. Once the server is running, the real port is read back and pushed into the
 * controller, and DisposeAsync stops the server and releases it.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Net.Http.Headers;

namespace IxveRo.Manager.Services;

/// <summary>
/// Instances can be started once and disposed once. A second StartAsync after a successful start
/// does nothing, and DisposeAsync before any start does nothing.
/// </summary>
public sealed class LocalWebServer : IAsyncDisposable
{
    /// <summary>
    /// Does the actual work behind every API endpoint; the server itself keeps no profile or window
    /// state.
    /// </summary>
    private readonly IGameWindowController _controller;
    /// <summary>
    /// A value of 0 (the default) lets Kestrel pick a free port, which is why the real port has to
    /// be discovered after start.
    /// </summary>
    private readonly int _requestedPort;
    private readonly string _webRootPath;
    /// <summary>
    /// When false, the API guard is never given the session token as an expected value, on any
    /// request.
    /// </summary>
    private readonly bool _enforceSessionToken;
    /// <summary>
    /// Stays null until StartAsync has fully finished, and is reset to null by DisposeAsync; both
    /// methods use it as their "already running" check.
    /// </summary>
    private WebApplication? _app;
    /// <summary>
    /// Holds 0 until StartAsync completes, so DashboardUrl is empty before then.
    /// </summary>
    public int BoundPort { get; private set; }
    public string DashboardUrl => BoundPort <= 0 ? string.Empty : $"http://127.0.0.1:{BoundPort}/";
    /// <summary>
    /// Built from 24 random bytes, giving 48 lowercase hex characters, and created anew for every
    /// instance. A page rendered by an earlier instance therefore carries a token this one does not
    /// issue.
    /// </summary>
    public string SessionToken { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public LocalWebServer(IGameWindowController controller, int requestedPort = 0, string? webRootPath = null, bool enforceSessionToken = false)
    {
        _controller = controller ?? throw new ArgumentNullException(nameof(controller));
        _requestedPort = requestedPort;
        _webRootPath = webRootPath ?? Path.Combine(AppContext.BaseDirectory, "wwwroot");
        _enforceSessionToken = enforceSessionToken;
    }

    /// <summary>
    /// Call before reading BoundPort or DashboardUrl. Every route and middleware is registered
    /// here, before app.StartAsync, because the pipeline cannot change once the host runs.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Returns early on a repeat call instead of binding a second listener.
        if (_app is not null) return;

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory
        });

        // Removes all logging providers, so the server writes no log output.
        builder.Logging.ClearProviders();
        // Listens only on the IPv4 loopback address, so other machines cannot reach the server
        // through this listener.
        builder.WebHost.ConfigureKestrel(options => { options.Listen(IPAddress.Loopback, _requestedPort); });

        // Makes JSON produced by the endpoints use camelCase property names, which the dashboard
        // scripts read.
        builder.Services.ConfigureHttpJsonOptions(opts =>
        {
            opts.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
        });

        var app = builder.Build();

        // Security Headers & Web Guardrails
        app.Use(async (context, next) =>
        {
            // Set on every response, including pages and static files, before the /api check runs.
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";

            if (context.Request.Path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase))
            {
                // GET /api/status is the one case where the guard is not handed the session token
                // as an expected value; every other /api request gets it when enforcement is on.
                var isPublicReadOnly = HttpMethods.IsGet(context.Request.Method)
                                       && context.Request.Path.Equals("/api/status", StringComparison.OrdinalIgnoreCase);

                // Passes the client address, Host, method, Origin, Sec-Fetch-Site, client and
                // token headers and the bound port to LocalApiSecurity. The request goes on to the
                // endpoints only if the result is Allowed.
                var securityCheck = LocalApiSecurity.ValidateRequest(
                    context.Connection.RemoteIpAddress,
                    context.Request.Host.Value,
                    context.Request.Method,
                    context.Request.Headers.Origin.ToString(),
                    context.Request.Headers["Sec-Fetch-Site"].ToString(),
                    context.Request.Headers[LocalApiSecurity.ClientHeaderName].ToString(),
                    BoundPort,
                    _enforceSessionToken && !isPublicReadOnly ? SessionToken : null,
                    context.Request.Headers[LocalApiSecurity.SessionTokenHeaderName].ToString()
                );

                // A rejected request is answered here with the guard's status code and a JSON
                // error, and next() is never called.
                if (!securityCheck.Allowed)
                {
                    context.Response.StatusCode = securityCheck.StatusCode;
                    await context.Response.WriteAsJsonAsync(new { error = securityCheck.ErrorMessage });
                    return;
                }
            }

            await next();
        });

        // Reads index.html from disk on each request, so edits to the file show up without a
        // restart. A missing file gives 404.
        app.MapGet("/", async (HttpContext ctx) =>
        {
            var path = Path.Combine(_webRootPath, "index.html");
            if (!File.Exists(path))
                return Results.NotFound("Dashboard index.html not found.");

            var html = await File.ReadAllTextAsync(path);
            // Puts the token into the page so its scripts can send it back in X-IxveRo-Token.
            html = html.Replace("__SESSION_TOKEN__", SessionToken, StringComparison.Ordinal);

            // no-store keeps browsers from caching a page that holds this instance's token; a
            // cached copy would carry a token that a later instance does not issue.
            ctx.Response.Headers.CacheControl = "no-store";
            return Results.Content(html, "text/html; charset=utf-8");
        });

        // Works the same way as the "/" handler, applied to the quick switcher page.
        app.MapGet("/quick-switch", async (HttpContext ctx) =>
        {
            var path = Path.Combine(_webRootPath, "quick-switch.html");
            if (!File.Exists(path))
                return Results.NotFound("Quick Switcher quick-switch.html not found.");

            var html = await File.ReadAllTextAsync(path);
            html = html.Replace("__SESSION_TOKEN__", SessionToken, StringComparison.Ordinal);

            ctx.Response.Headers.CacheControl = "no-store";
            return Results.Content(html, "text/html; charset=utf-8");
        });

        // Static files are served only if the web root folder exists when the server starts. Each
        // file is also marked no-store.
        if (Directory.Exists(_webRootPath))
        {
            var fileProvider = new PhysicalFileProvider(_webRootPath);
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = fileProvider,
                OnPrepareResponse = ctx =>
                {
                    ctx.Context.Response.Headers.CacheControl = "no-store";
                }
            });
        }

        // The GET and PUT endpoints below hand their JSON bodies to the controller as typed
        // request records. A success returns the updated object, and a failure returns 400 with an
        // error message.
        app.MapGet("/api/status", () => Results.Ok(_controller.GetStatus()));
        app.MapGet("/api/profiles", () => Results.Ok(_controller.GetProfiles()));

        app.MapPut("/api/profiles/{id}", async (string id, ProfileRenameRequest body) =>
        {
            var (success, message, profile) = await _controller.UpdateProfileDisplayNameAsync(id, body.DisplayName);
            return success ? Results.Ok(profile) : Results.BadRequest(new { error = message });
        });

        app.MapPut("/api/profiles/{id}/alert", (string id, ProfileAlertToggleRequest body) =>
        {
            var (success, message, profile) = _controller.UpdateProfileHealthAlert(id, body.HealthAlertEnabled);
            return success ? Results.Ok(profile) : Results.BadRequest(new { error = message });
        });

        app.MapPut("/api/profiles/{id}/auto-rest", (string id, ProfileAutoRestToggleRequest body) =>
        {
            var (success, message, profile) = _controller.UpdateProfileAutoRest(id, body.AutoRestEnabled);
            return success ? Results.Ok(profile) : Results.BadRequest(new { error = message });
        });

        app.MapPut("/api/profiles/{id}/death-alert", (string id, ProfileDeathAlertToggleRequest body) =>
        {
            var (success, message, profile) = _controller.UpdateProfileDeathAlert(id, body.DeathAlertEnabled);
            return success ? Results.Ok(profile) : Results.BadRequest(new { error = message });
        });

        // The controller returns ready-made JSON text, which is written out unchanged rather than
        // serialized again. A success with null json is also sent as 400.
        app.MapGet("/api/profiles/{id}/hud-inspect", async (string id) =>
        {
            var (success, message, json) = await _controller.InspectProfileHudAsync(id);
            return success && json != null
                ? Results.Content(json, "application/json; charset=utf-8")
                : Results.BadRequest(new { error = message });
        });

        app.MapPost("/api/profiles/add", async () =>
        {
            var result = await _controller.AddProfileSlotAsync();
            return result.Success ? Results.Ok(result) : Results.BadRequest(new { error = result.Message, profile = result.Profile });
        });

        // deleteProfile is an optional query value and counts as false when left out. A failed
        // delete's status code picks 404 or 409, and any other code becomes 400.
        app.MapDelete("/api/profiles/{id}", async (string id, bool? deleteProfile) =>
        {
            var (success, statusCode, message) = await _controller.DeleteProfileSlotAsync(id, deleteProfile ?? false);
            if (success)
                return Results.Ok(new { success = true, message });

            return statusCode switch
            {
                404 => Results.NotFound(new { error = message }),
                409 => Results.Conflict(new { error = message }),
                _ => Results.BadRequest(new { error = message })
            };
        });

        // A null proxy from the controller is reported as an invalid ID with 400.
        app.MapGet("/api/profiles/{id}/proxy", (string id) =>
        {
            var proxy = _controller.GetProfileProxy(id);
            return proxy is null ? Results.BadRequest(new { error = $"Invalid profile ID '{id}'." }) : Results.Ok(proxy);
        });

        app.MapPut("/api/profiles/{id}/proxy", (string id, ProxyUpdateRequest body) =>
        {
            var (success, message, proxy) = _controller.UpdateProfileProxy(id, body);
            return success ? Results.Ok(proxy) : Results.BadRequest(new { error = message, proxy });
        });

        app.MapDelete("/api/profiles/{id}/proxy", (string id) =>
        {
            var (success, message, proxy) = _controller.DeleteProfileProxy(id);
            return success ? Results.Ok(proxy) : Results.BadRequest(new { error = message, proxy });
        });

        // Reads the body by hand so that an empty body is allowed and leaves draft as null for the
        // controller.
        app.MapPost("/api/profiles/{id}/proxy/test", async (string id, HttpRequest req) =>
        {
            ProxyUpdateRequest? draft = null;
            // Any read or JSON failure in this block becomes a 400 before the controller is
            // called.
            try
            {
                using var sr = new StreamReader(req.Body);
                var body = (await sr.ReadToEndAsync()).Trim();
                // After trimming, a body of two characters or fewer, such as "" or "{}", is
                // skipped. For example, "{}" leaves draft null instead of an empty draft.
                if (body.Length > 2)
                {
                    draft = JsonSerializer.Deserialize<ProxyUpdateRequest>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
            }
            catch
            {
                return Results.BadRequest(new { error = "Invalid proxy test payload." });
            }

            var result = await _controller.TestProfileProxyAsync(id, draft);
            return Results.Ok(result);
        });

        app.MapPost("/api/profiles/{id}/open", async (string id) =>
        {
            var result = await _controller.OpenProfileAsync(id);
            return result.Success ? Results.Ok(result) : Results.BadRequest(new { error = result.Message, profile = result.Profile });
        });

        app.MapPost("/api/profiles/{id}/focus", async (string id) =>
        {
            var result = await _controller.FocusProfileAsync(id);
            return result.Success ? Results.Ok(result) : Results.Conflict(new { error = result.Message, profile = result.Profile });
        });

        app.MapPost("/api/profiles/{id}/reload", async (string id) =>
        {
            var result = await _controller.ReloadProfileAsync(id);
            if (result.Success)
                return Results.Ok(result);

            // A failure that still returns a profile is reported as 409; one without a profile is
            // reported as 400.
            return result.Profile is not null
                ? Results.Conflict(new { error = result.Message, profile = result.Profile })
                : Results.BadRequest(new { error = result.Message, profile = result.Profile });
        });

        app.MapPost("/api/profiles/{id}/restart", async (string id) =>
        {
            var result = await _controller.RestartProfileAsync(id);
            return result.Success ? Results.Ok(result) : Results.BadRequest(new { error = result.Message, profile = result.Profile });
        });

        app.MapPost("/api/profiles/{id}/close", async (string id) =>
        {
            var result = await _controller.CloseProfileAsync(id);
            return result.Success ? Results.Ok(result) : Results.BadRequest(new { error = result.Message, profile = result.Profile });
        });

        app.MapPost("/api/profiles/{id}/rest", async (string id) =>
        {
            var result = await _controller.RestProfileAsync(id);
            return result.Success ? Results.Ok(result) : Results.Conflict(new { error = result.Message, profile = result.Profile });
        });

        app.MapPost("/api/profiles/{id}/wake", async (string id) =>
        {
            var result = await _controller.WakeProfileAsync(id);
            return result.Success ? Results.Ok(result) : Results.Conflict(new { error = result.Message, profile = result.Profile });
        });

        app.MapPost("/api/profiles/{id}/dismiss-alert", (string id) =>
        {
            var result = _controller.DismissProfileAlert(id);
            return result.Success ? Results.Ok(result) : Results.BadRequest(new { error = result.Message, profile = result.Profile });
        });

        // These bulk window actions pass the controller's result straight through as 200, so any
        // per-window failures appear only inside that result.
        app.MapPost("/api/windows/tile", async () => Results.Ok(await _controller.TileWindowsAsync()));
        
        app.MapPost("/api/windows/resize", async (WindowPresetRequest body) =>
        {
            var result = await _controller.ApplyWindowPresetToAllAsync(body.Preset);
            return Results.Ok(result);
        });

        app.MapPost("/api/windows/open-all", async () => Results.Ok(await _controller.OpenAllAsync()));
        app.MapPost("/api/windows/rest-all", async () => Results.Ok(await _controller.RestAllAsync()));
        app.MapPost("/api/windows/wake-all", async () => Results.Ok(await _controller.WakeAllAsync()));
        app.MapPost("/api/windows/reconnect", async () => Results.Ok(await _controller.ReconnectChromeWindowsAsync()));
        app.MapPost("/api/windows/quick-switch", () => Results.Ok(_controller.OpenQuickSwitcher()));
        app.MapPost("/api/windows/close-all", async () => Results.Ok(await _controller.CloseAllAsync()));

        app.MapGet("/api/resources", async () => Results.Ok(await _controller.GetResourcesAsync()));

        app.MapGet("/api/settings", () => Results.Ok(_controller.GetSettings()));

        app.MapPut("/api/settings", async (SettingsUpdateRequest body) =>
        {
            var (success, message, updated) = await _controller.UpdateSettingsAsync(body);
            if (!success)
                return Results.BadRequest(new { error = message });
            return Results.Ok(updated);
        });

        app.MapGet("/api/sounds", () => Results.Ok(_controller.GetCustomSoundAvailability()));

        // Sends the stored bytes as application/octet-stream, and answers 404 when the controller
        // has no data for this kind.
        app.MapGet("/api/sounds/{kind}", (string kind) =>
        {
            if (!_controller.TryReadCustomSound(kind, out var data))
                return Results.NotFound();

            return Results.File(data, "application/octet-stream");
        });

        // The raw request body is the audio file itself; it is not a form or JSON.
        app.MapPost("/api/sounds/{kind}", async (string kind, HttpRequest req) =>
        {
            using var ms = new MemoryStream();
            var buffer = new byte[16 * 1024];
            var total = 0;
            int read;
            // Reads in 16 KB chunks and checks the running total after each chunk, so an oversized
            // upload is cut off before all of it is buffered.
            while ((read = await req.Body.ReadAsync(buffer.AsMemory())) > 0)
            {
                total += read;
                // Once the total goes past MaxSoundFileBytes, even by one byte, the request fails
                // and the bytes already buffered are discarded.
                if (total > AlertSoundService.MaxSoundFileBytes)
                    return Results.BadRequest(new { error = "Audio file exceeds 5 MB limit." });
                ms.Write(buffer, 0, read);
            }

            // Only an upload within the limit reaches the controller, which decides whether the
            // kind and data are accepted.
            var (success, message) = _controller.SaveCustomSound(kind, ms.ToArray());
            return success ? Results.Ok(new { success = true }) : Results.BadRequest(new { error = message });
        });

        app.MapDelete("/api/sounds/{kind}", (string kind) =>
        {
            return _controller.ResetCustomSound(kind) ? Results.Ok(new { success = true }) : Results.BadRequest(new { error = "Invalid sound category." });
        });

        app.MapGet("/api/telegram", () => Results.Ok(_controller.GetTelegramStatus()));

        app.MapPut("/api/telegram", (TelegramUpdateRequest body) =>
        {
            var (success, message, status) = _controller.UpdateTelegramConfig(body);
            return success ? Results.Ok(status) : Results.BadRequest(new { error = message });
        });

        app.MapPost("/api/telegram/test", async () =>
        {
            var (success, message) = await _controller.SendTelegramTestAsync();
            return success ? Results.Ok(new { success = true }) : Results.BadRequest(new { error = message });
        });

        // Replies at once and requests shutdown on a background task.
        app.MapPost("/api/shutdown", () =>
        {
            _ = Task.Run(async () =>
            {
                // The short delay gives the OK response time to be sent before the controller
                // begins shutting down.
                await Task.Delay(150);
                _controller.RequestShutdown();
            });
            return Results.Ok(new { success = true });
        });

        // The listener is live once this returns. The steps below read the address Kestrel
        // actually bound, which is the only way to learn the port when 0 was requested.
        await app.StartAsync(cancellationToken);

        var addrFeature = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
                              .Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>();
        var dashboardBase = addrFeature?.Addresses.FirstOrDefault();
        // If the address is missing or cannot be parsed, the method throws and _app stays unset.
        if (dashboardBase is null || !Uri.TryCreate(dashboardBase, UriKind.Absolute, out var uri))
            throw new InvalidOperationException("Failed to determine Kestrel loopback port.");

        BoundPort = uri.Port;
        // Gives the controller the port and URL so it can show or open the dashboard.
        _controller.BoundPort = BoundPort;
        _controller.DashboardUrl = DashboardUrl;
        _app = app;
    }

    /// <summary>
    /// Stops the host with a three-second limit, then disposes it. Errors while stopping, including
    /// the timeout, are ignored so that disposal always runs.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_app is null) return;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await _app.StopAsync(cts.Token);
        }
        catch { }
        // Runs even when StopAsync failed or timed out. _app is cleared afterwards, so a later
        // call returns straight away.
        await _app.DisposeAsync();
        _app = null;
    }
}
