using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

public interface IAtlasConfidenceScorer
{
    /// <summary>
    /// Scores the raw confidence of an incident of the given kind into 0..1.
    /// </summary>
    double Score(AtlasIncidentClassificationKind kind, double raw);
}
