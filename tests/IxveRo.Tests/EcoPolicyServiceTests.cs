using IxveRo.Manager.Services;
using Xunit;

namespace IxveRo.Tests;

public class EcoPolicyServiceTests
{
    [Theory]
    [InlineData(true, 5, 1200, 120, true)]
    [InlineData(false, 2, 800, 250, false)]
    public void CreatePolicy_SlowsOnlyTheManagerAndNeverTouchesTheGame(bool eco, int sampleSeconds, int stagger, int logLines, bool backgroundTimer)
    {
        var policy = EcoPolicyService.CreatePolicy(eco);

        Assert.Equal((eco, sampleSeconds, sampleSeconds * 1000, stagger, logLines, backgroundTimer, true),
            (policy.SafeEcoModeEnabled, policy.ResourceSampleIntervalSeconds, policy.GpuMinCollectionIntervalMs,
             policy.RecommendedStaggerDelayMs, policy.MaxDiagnosticLogLines, policy.UseBackgroundUiTimerPriority, policy.SkipGpuQueryWhenIdle));
        Assert.False(policy.AllowProcessSuspend || policy.AllowTrySuspendAsync || policy.AllowDisableGpuAcceleration || policy.AllowJsTimerThrottling
                     || policy.AllowPageVisibilitySpoofing || policy.AllowFpsCapOrJsInjection || policy.ExperimentalOptimizationsEnabled);
        Assert.Contains($"{sampleSeconds}s", policy.PolicyDescription);
        Assert.Contains($"{stagger}ms", policy.PolicyDescription);
    }
}
