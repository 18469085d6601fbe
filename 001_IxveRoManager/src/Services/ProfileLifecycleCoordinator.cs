using System.Diagnostics.CodeAnalysis;

namespace IxveRo.Manager.Services;

/// <summary>
/// Holds at most one game window session per profile id, from launch to close. A launch's session
/// is held (IsProfileActive, TryGetSession, closed by CloseAll) from the moment its factory returns,
/// before InitializeWindowAsync runs; GetActiveSessions and ActiveCount list it only once that has
/// finished, so a scan of running windows does not end a launch that is still waiting for its window.
/// Callbacks, factories and session calls never run under the lock.
/// </summary>
public sealed class ProfileLifecycleCoordinator
{
    private const string StartingStatus = "Starting...";
    private const string ClosedStatus = "Closed";

    private readonly object _sync = new();
    private readonly Dictionary<string, Slot> _slots = new(StringComparer.OrdinalIgnoreCase);
    private CancellationTokenSource? _openAllRun;
    private bool _openAllRunning;

    /// <summary>
    /// One profile's entry. Launch is set while the factory or InitializeWindowAsync runs. The slot
    /// object itself is the identity check: a launch or a Closed handler acts only while its slot is
    /// still the one in the map.
    /// </summary>
    private sealed class Slot(Action<string> status)
    {
        public Action<string> Status { get; } = status;
        public CancellationTokenSource? Launch { get; set; }
        public IGameWindowSession? Session { get; set; }
        public bool IsReady => Session is not null && Launch is null;
    }

    public bool IsOpenAllRunning
    {
        get
        {
            lock (_sync)
            {
                return _openAllRunning;
            }
        }
    }

    public int ActiveCount
    {
        get
        {
            lock (_sync)
            {
                return _slots.Values.Count(s => s.IsReady);
            }
        }
    }

    /// <summary>True while a session is held or a launch is pending for the id.</summary>
    public bool IsProfileActive(string profileId)
    {
        lock (_sync)
        {
            return _slots.ContainsKey(profileId);
        }
    }

    public bool TryGetSession(string profileId, [NotNullWhen(true)] out IGameWindowSession? session)
    {
        lock (_sync)
        {
            session = _slots.TryGetValue(profileId, out var slot) ? slot.Session : null;
            return session is not null;
        }
    }

    /// <summary>A copy of the sessions whose launch has finished.</summary>
    public IReadOnlyList<IGameWindowSession> GetActiveSessions()
    {
        lock (_sync)
        {
            return _slots.Values.Where(s => s.IsReady).Select(s => s.Session!).ToArray();
        }
    }

    /// <summary>
    /// Launches the profile unless it is already held or pending. Exceptions of the factory and of
    /// InitializeWindowAsync reach the caller; a launch cancelled by a close returns quietly.
    /// </summary>
    public async Task OpenProfileAsync(
        string profileId,
        Func<CancellationToken, Task<IGameWindowSession?>> factory,
        Action<string> statusCallback)
    {
        await LaunchAsync(profileId, factory, statusCallback);
    }

    public async Task RestartProfileAsync(
        string profileId,
        Func<CancellationToken, Task<IGameWindowSession?>> factory,
        Action<string> statusCallback)
    {
        CloseProfile(profileId);
        await LaunchAsync(profileId, factory, statusCallback);
    }

    /// <summary>
    /// Launches the ids one after another in the given order, waiting staggerDelayMs between two
    /// launches and skipping ids that are already held or pending. A failing profile is reported as
    /// "Error: message" and the run goes on. Never throws; CloseAll ends the run. A second call while
    /// a run is going returns at once.
    /// </summary>
    public async Task OpenAllStaggeredAsync(
        IReadOnlyList<string> profileIds,
        int staggerDelayMs,
        Func<string, CancellationToken, Task<IGameWindowSession?>> factory,
        Action<string, string> statusCallback,
        Action<string, IGameWindowSession>? onOpened = null)
    {
        CancellationTokenSource run;
        lock (_sync)
        {
            if (_openAllRunning)
            {
                return;
            }

            _openAllRunning = true;
            _openAllRun = run = new CancellationTokenSource();
        }

        try
        {
            var launched = false;
            foreach (var id in profileIds)
            {
                if (run.IsCancellationRequested)
                {
                    break;
                }

                if (IsProfileActive(id))
                {
                    continue;
                }

                if (launched)
                {
                    try
                    {
                        await Task.Delay(Math.Max(0, staggerDelayMs), run.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }

                launched = true;
                try
                {
                    var session = await LaunchAsync(id, ct => factory(id, ct), status => statusCallback(id, status));
                    if (session is not null)
                    {
                        onOpened?.Invoke(id, session);
                    }
                }
                catch (Exception ex)
                {
                    statusCallback(id, $"Error: {ex.Message}");
                }
            }
        }
        finally
        {
            lock (_sync)
            {
                _openAllRunning = false;
                if (_openAllRun == run)
                {
                    _openAllRun = null;
                }
            }
        }
    }

    /// <summary>
    /// Takes over a session whose window already runs; the caller initializes it. False when the id
    /// (session.ProfileName) is already held or pending.
    /// </summary>
    public bool AttachExistingSession(IGameWindowSession session, Action<string> statusCallback)
    {
        var profileId = session.ProfileName;
        var slot = new Slot(statusCallback) { Session = session };
        lock (_sync)
        {
            if (!_slots.TryAdd(profileId, slot))
            {
                return false;
            }
        }

        session.Closed += (_, _) => OnSessionClosed(profileId, slot);
        return true;
    }

    /// <summary>
    /// Cancels a pending launch of the id and closes its session. True only if a session was closed.
    /// </summary>
    public bool CloseProfile(string profileId)
    {
        Slot? slot;
        lock (_sync)
        {
            if (!_slots.Remove(profileId, out slot))
            {
                return false;
            }
        }

        slot.Launch?.Cancel();
        if (slot.Session is null)
        {
            // The launch itself reports Closed once its factory returns.
            return false;
        }

        slot.Session.CloseWindow();
        slot.Status(ClosedStatus);
        return true;
    }

    /// <summary>Cancels every pending launch, including an Open All run, and closes every session.</summary>
    public void CloseAll()
    {
        foreach (var slot in TakeAllAndCancel())
        {
            if (slot.Session is not null)
            {
                slot.Session.CloseWindow();
                slot.Status(ClosedStatus);
            }
        }
    }

    /// <summary>
    /// For the manager's exit with Chrome kept open: cancels pending launches, lets go of detachable
    /// (Chrome) sessions without closing them and closes the rest.
    /// </summary>
    public void DetachChromeAndCloseLocal()
    {
        foreach (var slot in TakeAllAndCancel())
        {
            if (slot.Session is IDetachableGameWindowSession detachable)
            {
                detachable.DetachWithoutClosing();
            }
            else if (slot.Session is not null)
            {
                slot.Session.CloseWindow();
                slot.Status(ClosedStatus);
            }
        }
    }

    private Slot[] TakeAllAndCancel()
    {
        Slot[] slots;
        CancellationTokenSource? run;
        lock (_sync)
        {
            slots = _slots.Values.ToArray();
            _slots.Clear();
            run = _openAllRun;
        }

        run?.Cancel();
        foreach (var slot in slots)
        {
            slot.Launch?.Cancel();
        }

        return slots;
    }

    /// <summary>
    /// factory, then register, then InitializeWindowAsync. Returns the session if it is still held
    /// when initialization ends, null for a duplicate or a launch ended by a close.
    /// </summary>
    private async Task<IGameWindowSession?> LaunchAsync(
        string profileId,
        Func<CancellationToken, Task<IGameWindowSession?>> factory,
        Action<string> statusCallback)
    {
        // The token source is not disposed: a close may still cancel it after the launch ends.
        var launch = new CancellationTokenSource();
        var token = launch.Token;
        var slot = new Slot(statusCallback) { Launch = launch };
        lock (_sync)
        {
            if (!_slots.TryAdd(profileId, slot))
            {
                return null;
            }
        }

        IGameWindowSession? session = null;
        var registered = false;
        try
        {
            statusCallback(StartingStatus);
            session = await factory(token);
            if (session is not null)
            {
                lock (_sync)
                {
                    registered = !token.IsCancellationRequested && IsHeld(profileId, slot);
                    if (registered)
                    {
                        slot.Session = session;
                    }
                }
            }

            if (!registered)
            {
                // No session, or a close came while the factory ran: nothing stays held.
                Release(profileId, slot);
                session?.CloseWindow();
                statusCallback(ClosedStatus);
                return null;
            }

            session!.Closed += (_, _) => OnSessionClosed(profileId, slot);
            await session.InitializeWindowAsync(token);

            lock (_sync)
            {
                if (!IsHeld(profileId, slot))
                {
                    return null;
                }

                slot.Launch = null;
                return session;
            }
        }
        catch (Exception) when (token.IsCancellationRequested)
        {
            // Cancelled by CloseAll, CloseProfile or the session's own close. A registered session
            // was dropped and reported by whoever cancelled.
            if (!registered)
            {
                session?.CloseWindow();
                statusCallback(ClosedStatus);
            }
            return null;
        }
        catch
        {
            // A failed launch keeps nothing: a registered session that is still held is closed.
            var released = Release(profileId, slot);
            if (registered && released)
            {
                session!.CloseWindow();
            }
            if (!registered || released)
            {
                statusCallback(ClosedStatus);
            }
            throw;
        }
    }

    /// <summary>Drops the slot if the session that closed is still the one held for the id.</summary>
    private void OnSessionClosed(string profileId, Slot slot)
    {
        if (!Release(profileId, slot))
        {
            return;
        }

        slot.Launch?.Cancel();
        slot.Status(ClosedStatus);
    }

    private bool IsHeld(string profileId, Slot slot)
        => _slots.TryGetValue(profileId, out var current) && ReferenceEquals(current, slot);

    private bool Release(string profileId, Slot slot)
    {
        lock (_sync)
        {
            return IsHeld(profileId, slot) && _slots.Remove(profileId);
        }
    }
}
