/*
 * Scores confidence by clamping the raw value to the range 0 to 1; the incident kind is ignored.
 */
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

public sealed class AtlasConfidenceScorer : IAtlasConfidenceScorer
{
    public double Score(AtlasIncidentClassificationKind kind, double raw) => Math.Clamp(raw, 0D, 1D);
}
