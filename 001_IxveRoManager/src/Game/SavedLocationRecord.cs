namespace IxveRo.Manager.Game;

/// <summary>
/// Last known in-game location of one profile (map and channel from the HUD), kept by
/// LocationTrackerService and shown on the profile card as <c>lastLocation</c>.
/// </summary>
public sealed record SavedLocationRecord(string MapName, string? Channel, DateTime ObservedUtc);
