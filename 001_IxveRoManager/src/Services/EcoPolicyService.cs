/*
 * Picks one of two fixed monitoring policies for the manager, using a single flag, and returns it
 * as an immutable snapshot record. The snapshot holds the sampling cadences, stagger delay,
 * diagnostic log cap, UI timer priority, permission flags and display text. Both policies turn off
 * every process-affecting option (suspend, GPU acceleration disabling, JS timer throttling,
 * visibility spoofing, FPS cap or injection, experimental optimizations), and both skip GPU
 * queries when idle. They differ only in cadence, stagger, log cap, timer priority and text.
 */
namespace IxveRo.Manager.Services
{
    /// <summary>
    /// The resource sample interval is in seconds, while the GPU interval and stagger delay are in
    /// milliseconds.
    /// </summary>
    public sealed record EcoPolicySnapshot(
        bool SafeEcoModeEnabled,
        int ResourceSampleIntervalSeconds,
        int GpuMinCollectionIntervalMs,
        int RecommendedStaggerDelayMs,
        int MaxDiagnosticLogLines,
        bool UseBackgroundUiTimerPriority,
        bool SkipGpuQueryWhenIdle,
        bool AllowProcessSuspend,
        bool AllowTrySuspendAsync,
        bool AllowDisableGpuAcceleration,
        bool AllowJsTimerThrottling,
        bool AllowPageVisibilitySpoofing,
        bool AllowFpsCapOrJsInjection,
        bool ExperimentalOptimizationsEnabled,
        string ModeLabel,
        string PolicyDescription
    );

    public static class EcoPolicyService
    {
        /// <summary>
        /// Holds no state: each call builds a new snapshot from constants.
        /// </summary>
        public static EcoPolicySnapshot CreatePolicy(bool safeEcoModeEnabled)
        {
            if (safeEcoModeEnabled)
            {
                // Eco mode keeps the sampler and GPU cadences equal: 5 seconds matches 5000 ms.
                return new EcoPolicySnapshot(
                    SafeEcoModeEnabled: true,
                    ResourceSampleIntervalSeconds: 5,
                    GpuMinCollectionIntervalMs: 5000,
                    RecommendedStaggerDelayMs: 1200,
                    MaxDiagnosticLogLines: 120,
                    UseBackgroundUiTimerPriority: true,
                    SkipGpuQueryWhenIdle: true,
                    AllowProcessSuspend: false,
                    AllowTrySuspendAsync: false,
                    AllowDisableGpuAcceleration: false,
                    AllowJsTimerThrottling: false,
                    AllowPageVisibilitySpoofing: false,
                    AllowFpsCapOrJsInjection: false,
                    ExperimentalOptimizationsEnabled: false,
                    ModeLabel: "SAFE ECO MODE (Manager Low-Overhead)",
                    PolicyDescription: "Manager-side only: 5s sampler & GPU PDH cadence, Background UI timer, zero idle GPU queries, 1200ms stagger. Game processes untouched."
                );
            }

            // The baseline samples faster, at 2 s and 2000 ms, uses an 800 ms stagger and keeps up
            // to 250 log lines.
            return new EcoPolicySnapshot(
                SafeEcoModeEnabled: false,
                ResourceSampleIntervalSeconds: 2,
                GpuMinCollectionIntervalMs: 2000,
                RecommendedStaggerDelayMs: 800,
                MaxDiagnosticLogLines: 250,
                UseBackgroundUiTimerPriority: false,
                SkipGpuQueryWhenIdle: true,
                AllowProcessSuspend: false,
                AllowTrySuspendAsync: false,
                AllowDisableGpuAcceleration: false,
                AllowJsTimerThrottling: false,
                AllowPageVisibilitySpoofing: false,
                AllowFpsCapOrJsInjection: false,
                ExperimentalOptimizationsEnabled: false,
                ModeLabel: "SAFE BASELINE (Standard 2s Monitor)",
                PolicyDescription: "Standard 2s resource & GPU PDH cadence, 800ms stagger, Safe Mode runtime defaults. Game processes untouched."
            );
        }
    }
}
