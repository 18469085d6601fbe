/*
 * Drives a SessionHealthMonitor through scripted sequences of snapshots on a fake clock, and
 * checks the state and the BecameUnhealthy flag after every step. Each row is split into steps. A
 * step's seconds move the clock, and its kind picks one of the Hud fixtures, except that a reset
 * step calls Reset instead of Observe. Both windows are 30 seconds, so in the first row off at 10
 * turns disconnected at 40. In the fourth row a nohud step at 20 restarts the count, so the
 * disconnect comes at 55.
 */
using IxveRo.Manager.Services;
using Xunit;

namespace IxveRo.Tests;

public class SessionHealthMonitorTests
{
    // Each step is "snapshot@seconds=state", with "!" when that step reports BecameUnhealthy.
    // full: online HUD with a name; off: GameOnline false; on: GameOnline true without HUD;
    // nohud: HUD not detected and GameOnline unknown; noname: HUD without a name; null: no snapshot.
    [Theory]
    [InlineData("full@0=connected off@10=checking off@39=checking off@40=disconnected! off@50=disconnected full@60=connected off@70=checking off@100=disconnected!")]
    [InlineData("null@0=waiting off@0=waiting off@60=waiting noname@90=waiting on@120=waiting nohud@150=waiting null@300=waiting")]
    [InlineData("full@0=connected null@5=checking null@34=checking null@35=unresponsive! null@90=unresponsive off@91=checking on@92=connected")]
    [InlineData("full@0=connected off@0=checking nohud@20=connected off@25=checking off@54=checking off@55=disconnected!")]
    [InlineData("full@0=connected off@0=checking null@20=checking off@40=checking off@69=checking off@70=disconnected!")]
    [InlineData("full@0=connected reset@1=waiting off@100=waiting null@200=waiting")]
    public void Observe_FollowsTheHealthRules(string script)
    {
        var start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var now = start;
        // The clock lambda captures now, so reassigning now in the loop moves the monitor's time
        // without waiting.
        var monitor = new SessionHealthMonitor(TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30), () => now);

        foreach (var step in script.Split(' '))
        {
            var kind = step[..step.IndexOf('@')];
            // The seconds are the text between '@' and '='. For off@39 the clock is set 39 seconds
            // past start.
            now = start.AddSeconds(int.Parse(step[(step.IndexOf('@') + 1)..step.IndexOf('=')]));
            var expected = step[(step.IndexOf('=') + 1)..].TrimEnd('!');
            if (kind == "reset")
            {
                monitor.Reset();
                Assert.Equal(expected, monitor.CurrentState);
                continue;
            }

            var result = monitor.Observe(kind switch
            {
                "null" => null,
                "full" => Hud(true, "Ann", null),
                "off" => Hud(true, "Ann", false),
                "on" => Hud(false, null, true),
                "nohud" => Hud(false, null, null),
                _ => Hud(true, " ", null),
            });

            // The '!' is stripped from the expected state and checked separately against
            // BecameUnhealthy, so a flag raised on a step without '!' fails.
            Assert.Equal((expected, step.EndsWith('!')), (result.State, result.BecameUnhealthy));
            Assert.Equal(expected, monitor.CurrentState);
        }
    }

    private static GameHudSnapshot Hud(bool hud, string? name, bool? online) =>
        new(true, hud, name, null, null, null, null, null, false, null, null, "test", DateTime.UtcNow, GameOnline: online);
}
