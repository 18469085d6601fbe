namespace IxveRo.Manager.Services;

/// <summary>Format intake: host:port:user:pass หรือ URL</summary>
public sealed record UpstreamProxyEndpoint(string Type, string Host, int Port, string Username, string Password);
