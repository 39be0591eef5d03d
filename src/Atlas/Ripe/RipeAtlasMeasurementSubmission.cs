/*
 * Measurement id and local submit time returned after a successful create request.
 */
namespace AlreLio.Atlas.Ripe;

public sealed class RipeAtlasMeasurementSubmission
{
    public required int MsmId { get; init; }
    public required DateTime SubmittedAtUtc { get; init; }
}
