/*
 * Whether a hop needs refinement and how far that refinement has got; NotNeeded is the zero
 * default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Atlas;

[JsonConverter(typeof(AtlasHopRefinementStatusKindJsonConverter))]
public enum AtlasHopRefinementStatusKind
{
    NotNeeded = 0,
    Pending = 1,
    InProgress = 2,
    Complete = 3,
}
