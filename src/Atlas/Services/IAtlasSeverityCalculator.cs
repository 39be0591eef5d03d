/*
 * Maps an incident kind and a confidence value to an integer severity.
 */
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

public interface IAtlasSeverityCalculator
{
    int Calculate(AtlasIncidentClassificationKind kind, double confidence);
}
