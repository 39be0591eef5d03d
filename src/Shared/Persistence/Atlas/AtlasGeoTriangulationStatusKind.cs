/*
 * Status of a geo triangulation, serialised with a custom JSON converter; Pending is zero and the
 * default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Atlas;

[JsonConverter(typeof(AtlasGeoTriangulationStatusKindJsonConverter))]
public enum AtlasGeoTriangulationStatusKind
{
    Pending = 0,
    InProgress = 1,
    Complete = 2,
    Failed = 3,
}
