namespace IxveRo.Manager.Services;

/// <summary>
/// A session whose window can outlive the manager. ProfileLifecycleCoordinator.DetachChromeAndCloseLocal
/// lets go of these instead of closing them.
/// </summary>
public interface IDetachableGameWindowSession
{
    /// <summary>Stops tracking the window and leaves it running; does not raise Closed.</summary>
    void DetachWithoutClosing();
}
