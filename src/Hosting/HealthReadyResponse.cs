using System.Text.Json.Serialization;

namespace AlreLio.Hosting;

/// <summary>Readiness payload returned while workers are starting.</summary>
public sealed record StartupNotReadyResponse(string Status, string Phase, string Message);

/// <summary>Readiness payload returned when the host is prepared to serve traffic.</summary>
public sealed record HealthReadyResponse(string Status, string Phase, DateTime TimestampUtc);
