/*
 * Maps confidence to severity 4, 3, 2 or 1 at thresholds 0.9, 0.7 and 0.5, ignoring the kind; for
 * example, 0.65 gives 2.
 */
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

public sealed class AtlasSeverityCalculator : IAtlasSeverityCalculator
{
    public int Calculate(AtlasIncidentClassificationKind kind, double confidence)
    {
        if (confidence >= 0.9) return 4;
        if (confidence >= 0.7) return 3;
        if (confidence >= 0.5) return 2;
        return 1;
    }
}
