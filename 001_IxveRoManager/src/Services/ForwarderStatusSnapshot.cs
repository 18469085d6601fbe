namespace IxveRo.Manager.Services;

/// <summary>สรุปสถานะ forwarder สำหรับแดชบอร์ด</summary>
public sealed record ForwarderStatusSnapshot(bool Running, int LocalPort, string ProxyServerUrl, string? LastError);
