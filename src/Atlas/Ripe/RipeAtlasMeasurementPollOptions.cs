/*
 * Timing for the completion wait: first delay 15 s, capped at 30 s, giving up after 5 minutes.
 */
namespace AlreLio.Atlas.Ripe;

public sealed class RipeAtlasMeasurementPollOptions
{
    public TimeSpan InitialPollInterval { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan MaxPollInterval { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan MaxWait { get; init; } = TimeSpan.FromMinutes(5);
}
