/*
 * Turns successive HUD snapshots into a session state of "waiting", "checking", "connected",
 * "disconnected" or "unresponsive". Until the first full connection the state stays "waiting".
 * After that, missing or disconnected snapshots and explicit offline readings each start a timer,
 * and the state escalates to "unresponsive" or "disconnected" once the matching threshold has
 * passed.
 */
using IxveRo.Manager.Models;

namespace IxveRo.Manager.Services;

/// <summary>
/// BecameUnhealthy is true only on the call that moves the state from healthy into "disconnected"
/// or "unresponsive".
/// </summary>
public sealed record SessionHealthResult(string State, bool BecameUnhealthy);

public sealed class SessionHealthMonitor
{
    private readonly TimeSpan _disconnectThreshold;
    private readonly TimeSpan _unresponsiveThreshold;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// Set only by a full connection, meaning online with the HUD detected and a character name
    /// present. Until then, failures never escalate past "waiting".
    /// </summary>
    private bool _connectedOnce;
    /// <summary>
    /// Each holds the start of the current offline or unreadable stretch, and is null when no such
    /// stretch is in progress.
    /// </summary>
    private DateTime? _offlineSinceUtc;
    private DateTime? _unreadableSinceUtc;
    private string _lastState = "waiting";

    public string CurrentState => _lastState;

    public SessionHealthMonitor(TimeSpan? disconnectThreshold = null, TimeSpan? unresponsiveThreshold = null, Func<DateTime>? utcNow = null)
    {
        _disconnectThreshold = disconnectThreshold ?? TimeSpan.FromSeconds(30);
        _unresponsiveThreshold = unresponsiveThreshold ?? TimeSpan.FromSeconds(30);
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
    }

    public void Reset()
    {
        _connectedOnce = false;
        _offlineSinceUtc = null;
        _unreadableSinceUtc = null;
        _lastState = "waiting";
    }

    public SessionHealthResult Observe(GameHudSnapshot? snapshot)
    {
        var now = _utcNow();
        var previous = _lastState;
        string next;

        // With the default 30 s threshold, an unreadable snapshot at 0 s gives "checking", and one
        // still unreadable at 30 s gives "unresponsive".
        if (snapshot is null || !snapshot.Connected)
        {
            if (!_connectedOnce)
                next = "waiting";
            else
            {
                _unreadableSinceUtc ??= now;
                _offlineSinceUtc = null;
                next = now - _unreadableSinceUtc.Value >= _unresponsiveThreshold
                    ? "unresponsive" : "checking";
            }
        }
        else
        {
            _unreadableSinceUtc = null;
            // A null GameOnline falls back to whether the HUD was detected.
            var online = snapshot.GameOnline ?? snapshot.HudDetected;
            if (online && snapshot.HudDetected && !string.IsNullOrWhiteSpace(snapshot.CharacterName))
            {
                _connectedOnce = true;
                _offlineSinceUtc = null;
                next = "connected";
            }
            else if (_connectedOnce && online)
            {
                _offlineSinceUtc = null;
                next = "connected";
            }
            else if (_connectedOnce && snapshot.GameOnline == false)
            {
                _offlineSinceUtc ??= now;
                next = now - _offlineSinceUtc.Value >= _disconnectThreshold ? "disconnected" : "checking";
            }
            else
            {
                _offlineSinceUtc = null;
                next = _connectedOnce ? "connected" : "waiting";
            }
        }

        _lastState = next;
        var wasUnhealthy = previous is "disconnected" or "unresponsive";
        var isUnhealthy = next is "disconnected" or "unresponsive";
        return new SessionHealthResult(next, !wasUnhealthy && isUnhealthy);
    }
}
