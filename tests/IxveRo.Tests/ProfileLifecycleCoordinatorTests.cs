/*
 * Drives ProfileLifecycleCoordinator with fake sessions whose initialization and closing the tests
 * control, covering open, staggered open-all, close, attach and detach. TaskCompletionSource gates
 * hold a launch at its factory or during Init, so a test can act on the coordinator while that
 * launch is pending. Status messages from the coordinator are collected into _statuses, or into
 * local lists, and compared in order.
 */
using System.Diagnostics;
using IxveRo.Manager.Services;
using Xunit;

namespace IxveRo.Tests;

public class ProfileLifecycleCoordinatorTests
{
    /// <summary>
    /// Bounds every wait, so a deadlock in the coordinator fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
    private readonly ProfileLifecycleCoordinator _coordinator = new();
    private readonly List<string> _statuses = new();

    /// <summary>A session without a window: CloseWindow raises Closed, InitializeWindowAsync runs Init.</summary>
    private class FakeSession(string profileName) : IGameWindowSession
    {
        /// <summary>
        /// By default Init finishes at once; tests swap in gates, hangs or throws.
        /// </summary>
        public Func<CancellationToken, Task> Init { get; set; } = _ => Task.CompletedTask;
        public int CloseCount { get; private set; }
        public string ProfileName { get; } = profileName;
        public int SlotIndex => 0;
        public bool IsResting => false;
        public string RestMode => "hide-render";
        public event EventHandler? Closed;
        public void ActivateWindow() { }
        /// <summary>
        /// Closed is raised synchronously inside CloseWindow, so the coordinator sees the close
        /// before the call returns.
        /// </summary>
        public void CloseWindow() { CloseCount++; RaiseClosed(); }
        public void RaiseClosed() => Closed?.Invoke(this, EventArgs.Empty);
        public void EnterScreenRest(string mode, string windowBehavior, bool muteAudio, bool lowMemoryHint) { }
        public void ExitScreenRest(bool activateWindow = true) { }
        public Task InitializeWindowAsync(CancellationToken cancellationToken) => Init(cancellationToken);
    }

    /// <summary>
    /// Records that it was released instead of closing, which shows DetachChromeAndCloseLocal told
    /// the two kinds apart.
    /// </summary>
    private sealed class DetachableSession(string profileName) : FakeSession(profileName), IDetachableGameWindowSession
    {
        public bool Detached { get; private set; }
        public void DetachWithoutClosing() => Detached = true;
    }

    /// <summary>
    /// The factory ignores its cancellation token and returns the given session, or null.
    /// </summary>
    private static Func<CancellationToken, Task<IGameWindowSession?>> Returns(IGameWindowSession? session)
        => _ => Task.FromResult(session);

    /// <summary>
    /// Every open made through this helper reports into the shared _statuses list.
    /// </summary>
    private Task Open(string id, FakeSession session) => _coordinator.OpenProfileAsync(id, Returns(session), _statuses.Add);

    /// <summary>Init that waits until cancelled; started completes once it runs.</summary>
    private static Func<CancellationToken, Task> Hang(TaskCompletionSource started)
        => async ct => { started.TrySetResult(); await Task.Delay(System.Threading.Timeout.Infinite, ct); };

    /// <summary>
    /// The session is registered under a case-insensitive ID before Init runs, yet it is not listed
    /// as active until Init finishes. A second open during initialization and a third open
    /// afterward both return without calling the factory again.
    /// </summary>
    [Fact]
    public async Task OpenRegistersTheSessionBeforeInitializingAndLaunchesAnIdOnlyOnce()
    {
        var session = new FakeSession("NC-01");
        var gate = new TaskCompletionSource();
        var factoryCalls = 0;
        session.Init = async _ =>
        {
            // Held (and so refused to the reconcile pass) while it initializes, yet not listed as active.
            Assert.True(_coordinator.TryGetSession("nc-01", out var held) && ReferenceEquals(held, session));
            Assert.Empty(_coordinator.GetActiveSessions());
            await gate.Task;
        };
        Func<CancellationToken, Task<IGameWindowSession?>> factory = _ =>
        {
            factoryCalls++;
            return Task.FromResult<IGameWindowSession?>(session);
        };
        // A status callback may take the coordinator's lock from another thread.
        Action<string> status = s =>
        {
            // The check runs on another thread and must finish within Timeout, so it fails if the
            // callback is invoked while the coordinator holds its lock.
            Assert.True(Task.Run(() => _coordinator.IsProfileActive("NC-01")).Wait(Timeout));
            _statuses.Add(s);
        };

        var first = _coordinator.OpenProfileAsync("NC-01", factory, status);
        await _coordinator.OpenProfileAsync("NC-01", factory, status);
        // The second call returned even though the first launch is still held in Init.
        Assert.False(first.IsCompleted);
        gate.SetResult();
        await first.WaitAsync(Timeout);
        await _coordinator.OpenProfileAsync("NC-01", factory, status);

        Assert.Equal(1, factoryCalls);
        Assert.Equal(new[] { "Starting..." }, _statuses);
        Assert.Same(session, Assert.Single(_coordinator.GetActiveSessions()));
        Assert.Equal(1, _coordinator.ActiveCount);
    }

    /// <summary>
    /// Three ways a launch fails: the factory throws, Init throws, or the factory returns null.
    /// Null ends quietly, while the throws reach the caller. Every case reports "Starting..." then
    /// "Closed" and leaves the ID inactive.
    /// </summary>
    [Theory]
    [InlineData("factory")]
    [InlineData("init")]
    [InlineData("null")]
    public async Task AFailedOpenReachesTheCallerAndKeepsNothing(string failure)
    {
        var session = new FakeSession("NC-02");
        if (failure == "init")
        {
            session.Init = _ => throw new InvalidOperationException("no window");
        }
        Func<CancellationToken, Task<IGameWindowSession?>> factory = failure switch
        {
            "factory" => _ => throw new InvalidOperationException("no browser"),
            "null" => Returns(null),
            _ => Returns(session),
        };

        var open = _coordinator.OpenProfileAsync("NC-02", factory, _statuses.Add);
        if (failure == "null")
        {
            await open;
        }
        else
        {
            await Assert.ThrowsAsync<InvalidOperationException>(() => open);
        }

        Assert.False(_coordinator.IsProfileActive("NC-02"));
        Assert.Equal(new[] { "Starting...", "Closed" }, _statuses);
        // Only the Init failure had a session to close, so only that case calls CloseWindow once.
        Assert.Equal(failure == "init" ? 1 : 0, session.CloseCount);
    }

    /// <summary>
    /// NC-03 is already open and is skipped. The rest launch in order, and NC-02's exception
    /// becomes an "Error: boom" status instead of stopping the run. The opened callback fires only
    /// for sessions that came back.
    /// </summary>
    [Fact]
    public async Task OpenAllLaunchesInOrderWithTheStaggerReportsErrorsAndGuardsAgainstASecondRun()
    {
        await Open("NC-03", new FakeSession("NC-03"));
        var launches = new List<(string Id, long Ms)>();
        var statuses = new List<string>();
        var opened = new List<string>();
        var clock = Stopwatch.StartNew();
        Task secondRun = Task.CompletedTask;

        await _coordinator.OpenAllStaggeredAsync(
            new[] { "NC-01", "NC-02", "NC-03", "NC-04" },
            150,
            async (id, _) =>
            {
                Assert.True(_coordinator.IsOpenAllRunning);
                launches.Add((id, clock.ElapsedMilliseconds));
                if (id == "NC-01")
                {
                    // A second open-all started while the first is running must complete without
                    // launching NC-05.
                    secondRun = _coordinator.OpenAllStaggeredAsync(new[] { "NC-05" }, 0, (i, _) => Task.FromResult<IGameWindowSession?>(new FakeSession(i)), (_, _) => { });
                }
                await Task.Yield();
                // The throw expression makes NC-02's launch fail after yielding, so the error
                // comes from an asynchronous launch.
                return id == "NC-02" ? throw new InvalidOperationException("boom") : new FakeSession(id);
            },
            (id, status) => statuses.Add($"{id} {status}"),
            (id, session) => opened.Add(id + "=" + session.ProfileName));

        Assert.True(secondRun.IsCompleted);
        Assert.False(_coordinator.IsOpenAllRunning);
        Assert.Equal(new[] { "NC-01", "NC-02", "NC-04" }, launches.Select(l => l.Id));
        // Consecutive launches must be at least 140 ms apart for a 150 ms stagger, which leaves 10
        // ms for timer tolerance.
        Assert.All(launches.Zip(launches.Skip(1)), pair => Assert.True(pair.Second.Ms - pair.First.Ms >= 140, $"{pair.First} -> {pair.Second}"));
        Assert.Equal(new[] { "NC-01=NC-01", "NC-04=NC-04" }, opened);
        Assert.Contains("NC-02 Error: boom", statuses);
        Assert.False(_coordinator.IsProfileActive("NC-02"));
        Assert.False(_coordinator.IsProfileActive("NC-05"));
        Assert.Equal(new[] { "NC-01", "NC-03", "NC-04" }, _coordinator.GetActiveSessions().Select(s => s.ProfileName).Order());
    }

    /// <summary>
    /// CloseAll closes the held session, cancels the one hanging in Init and never launches NC-04.
    /// A launch still waiting at its factory gets its session closed as soon as the session
    /// arrives.
    /// </summary>
    [Fact]
    public async Task CloseAllCancelsPendingLaunchesAndClosesEverySession()
    {
        var held = new FakeSession("NC-01");
        await Open("NC-01", held);
        var initializing = new FakeSession("NC-02");
        var started = new TaskCompletionSource();
        initializing.Init = Hang(started);
        var late = new FakeSession("NC-03");
        var factoryGate = new TaskCompletionSource<IGameWindowSession?>();
        var statuses = new List<string>();
        var launched = new List<string>();

        var run = _coordinator.OpenAllStaggeredAsync(
            new[] { "NC-02", "NC-04" }, 0,
            (id, _) => { launched.Add(id); return Task.FromResult<IGameWindowSession?>(initializing); },
            (id, status) => statuses.Add($"{id} {status}"));
        var pendingOpen = _coordinator.OpenProfileAsync("NC-03", _ => factoryGate.Task, s => statuses.Add("NC-03 " + s));
        // CloseAll is called only once NC-02 is inside Init, so the cancellation path is the one
        // being tested.
        await started.Task.WaitAsync(Timeout);

        _coordinator.CloseAll();
        await run.WaitAsync(Timeout);
        factoryGate.SetResult(late);
        await pendingOpen.WaitAsync(Timeout);

        Assert.Equal(new[] { "NC-02" }, launched);
        Assert.Equal(new[] { 1, 1, 1 }, new[] { held.CloseCount, initializing.CloseCount, late.CloseCount });
        // Each pending launch reports "Closed" after its own "Starting...", in the order the
        // launches began.
        Assert.Equal(new[] { "NC-02 Starting...", "NC-03 Starting...", "NC-02 Closed", "NC-03 Closed" }, statuses);
        Assert.Equal(new[] { "Starting...", "Closed" }, _statuses);
        Assert.False(_coordinator.IsOpenAllRunning);
        Assert.Equal(0, _coordinator.ActiveCount);
        Assert.False(_coordinator.IsProfileActive("NC-03"));
    }

    /// <summary>
    /// CloseProfile returns true only when it closed a registered session. An unknown ID, one
    /// already closed, or one still waiting at its factory returns false, and the waiting one does
    /// not count as active.
    /// </summary>
    [Fact]
    public async Task CloseProfileSaysWhetherItClosedASession()
    {
        var session = new FakeSession("NC-01");
        await Open("NC-01", session);
        var factoryGate = new TaskCompletionSource<IGameWindowSession?>();
        var pending = _coordinator.OpenProfileAsync("NC-02", _ => factoryGate.Task, _ => { });

        Assert.False(_coordinator.CloseProfile("NC-09"));
        Assert.True(_coordinator.CloseProfile("NC-01"));
        Assert.False(_coordinator.CloseProfile("NC-01"));
        Assert.False(_coordinator.CloseProfile("NC-02"));
        Assert.False(_coordinator.IsProfileActive("NC-02"));
        factoryGate.SetResult(null);
        await pending.WaitAsync(Timeout);

        Assert.Equal(1, session.CloseCount);
        // Closing NC-01 reports "Closed" through the callback given when it was opened.
        Assert.Equal(new[] { "Starting...", "Closed" }, _statuses);
    }

    /// <summary>
    /// Sessions that raise Closed by themselves are removed, including one still in Init, whose
    /// launch then ends. A late Closed from a replaced session must not remove the newer session
    /// under the same ID.
    /// </summary>
    [Fact]
    public async Task ASessionThatClosesByItselfIsDroppedButALateClosedLeavesTheNewerOne()
    {
        var old = new FakeSession("NC-01");
        await Open("NC-01", old);
        await Open("NC-02", new FakeSession("NC-02"));
        var initializing = new FakeSession("NC-03");
        var started = new TaskCompletionSource();
        initializing.Init = Hang(started);
        var launch = Open("NC-03", initializing);
        await started.Task.WaitAsync(Timeout);

        // The list is a copy, so sessions may close while it is walked.
        foreach (var session in _coordinator.GetActiveSessions())
        {
            ((FakeSession)session).RaiseClosed();
        }
        initializing.RaiseClosed();
        await launch.WaitAsync(Timeout);
        Assert.Equal(0, _coordinator.ActiveCount);
        Assert.False(_coordinator.IsProfileActive("NC-03"));

        var newer = new FakeSession("NC-01");
        await Open("NC-01", newer);
        old.RaiseClosed();

        Assert.True(_coordinator.TryGetSession("NC-01", out var held) && ReferenceEquals(held, newer));
        // The three "Closed" statuses come from the old NC-01, NC-02 and NC-03; the stale event
        // from old adds none.
        Assert.Equal(3, _statuses.Count(s => s == "Closed"));
    }

    /// <summary>
    /// Attaching is refused for an ID that is held or still launching. A new ID is registered
    /// without calling Init, which would throw here, and its Closed event removes it like any other
    /// session.
    /// </summary>
    [Fact]
    public async Task AttachRefusesAnIdThatIsHeldOrPendingAndDoesNotInitialize()
    {
        await Open("NC-01", new FakeSession("NC-01"));
        var factoryGate = new TaskCompletionSource<IGameWindowSession?>();
        var pending = _coordinator.OpenProfileAsync("NC-02", _ => factoryGate.Task, _ => { });
        var attached = new FakeSession("NC-03") { Init = _ => throw new InvalidOperationException("initialized") };

        Assert.False(_coordinator.AttachExistingSession(new FakeSession("NC-01"), _statuses.Add));
        Assert.False(_coordinator.AttachExistingSession(new FakeSession("NC-02"), _statuses.Add));
        Assert.True(_coordinator.AttachExistingSession(attached, _statuses.Add));
        Assert.True(_coordinator.TryGetSession("NC-03", out var held) && ReferenceEquals(held, attached));

        attached.RaiseClosed();
        Assert.False(_coordinator.IsProfileActive("NC-03"));
        factoryGate.SetResult(null);
        await pending.WaitAsync(Timeout);
    }

    /// <summary>
    /// Detachable sessions are released without a close, the others are closed, and afterward no
    /// session is listed as active.
    /// </summary>
    [Fact]
    public async Task DetachLetsDetachableSessionsGoAndClosesTheOthers()
    {
        var chrome = new DetachableSession("NC-01");
        var local = new FakeSession("NC-02");
        await Open("NC-01", chrome);
        await Open("NC-02", local);

        _coordinator.DetachChromeAndCloseLocal();

        Assert.True(chrome.Detached);
        Assert.Equal(0, chrome.CloseCount);
        Assert.Equal(1, local.CloseCount);
        Assert.Empty(_coordinator.GetActiveSessions());
    }
}
