using System.Text.Json;

namespace QuavaNor.DraroDex.Domain;

/// <summary>Network state exposed by the status response.</summary>
public sealed record NetworkState(DomainEnum? State, DomainEnum? Link, string? Mac, string? Ip,
    string? Gateway, string? Dns, int? AppServerPort, JsonElement Diagnostics);
