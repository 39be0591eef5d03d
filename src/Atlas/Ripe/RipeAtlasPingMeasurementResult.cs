/*
 * Ping outcome given to both callbacks: measurement id, trimmed target, build time, and per-probe
 * samples.
 */
namespace AlreLio.Atlas.Ripe;

public sealed class RipeAtlasPingMeasurementResult
{
    public required int MsmId { get; init; }
    public required string TargetIpv4 { get; init; }
    public required DateTime CompletedAtUtc { get; init; }
    public required IReadOnlyList<RipeAtlasProbePingSample> Samples { get; init; }
}
