/*
 * Classifies an Atlas incident by scope, from one isolated agent through PoP, inter-PoP path and
 * subnet degradation to protocol regressions and path changes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Atlas;

[JsonConverter(typeof(AtlasIncidentClassificationKindJsonConverter))]
public enum AtlasIncidentClassificationKind
{
    SingleAgentIsolated = 0,
    PopDegraded = 1,
    InterPopPathDegraded = 2,
    SubnetDegraded = 3,
    ProtocolRegression = 4,
    PathChange = 5,
}
