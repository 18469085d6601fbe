/*
 * Immutable outcome of one death-state step: the updated dead-sample count, the alert flag, and
 * which actions to take.
 */
using System.Net.Http;

namespace IxveRo.Manager.Services
{
    public readonly record struct DeathTransitionResult(
        int NextConsecutiveDeadSamples,
        bool NextDeathAlertActive,
        bool ShouldRaiseDeathAlert,
        bool ShouldAutoWake,
        bool ShouldClearDeathAlert
    );
}
