namespace IxveRo.Manager.Services;

/// <summary>Upstream proxy that the local forwarder connects to: type (http, https or socks5), host, port and credentials.</summary>
public sealed record UpstreamProxyEndpoint(string Type, string Host, int Port, string Username, string Password);
