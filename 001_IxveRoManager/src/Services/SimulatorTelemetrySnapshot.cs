/*
 * Immutable record of one simulator profile's latest connection, heartbeat, frame and visibility
 * telemetry, with its last-seen UTC time.
 */
using System.Collections.Concurrent;

namespace IxveRo.Manager.Services;

public sealed record SimulatorTelemetrySnapshot(
    string ProfileName,
    bool Connected,
    int HeartbeatCount,
    double MaxHeartbeatGapMs,
    long LastJsTickCount,
    long LastRafFrameCount,
    bool WebGlActive,
    string LastVisibilityState,
    DateTime LastSeenUtc);
