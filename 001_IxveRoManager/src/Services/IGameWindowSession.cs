namespace IxveRo.Manager.Services;

/// <summary>
/// One slot's game window. The rest arguments line up with AppSettings ScreenRestMode,
/// ScreenRestWindowBehavior, MuteOnScreenRest and LowMemoryHintOnRest.
/// </summary>
public interface IGameWindowSession
{
    string ProfileName { get; }
    int SlotIndex { get; }
    bool IsResting { get; }
    /// <summary>`hide-render` or `compact-visible`.</summary>
    string RestMode { get; }

    event EventHandler? Closed;

    void ActivateWindow();
    void CloseWindow();

    /// <summary>Enter a reversible rest mode.</summary>
    void EnterScreenRest(string mode, string windowBehavior, bool muteAudio, bool lowMemoryHint);

    /// <summary>Leave rest mode and optionally bring the window to the foreground.</summary>
    void ExitScreenRest(bool activateWindow = true);

    Task InitializeWindowAsync(CancellationToken cancellationToken);
}
