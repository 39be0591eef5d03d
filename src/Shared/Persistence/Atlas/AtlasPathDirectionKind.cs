using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Atlas;

/// <summary>Direction of a traced path: outbound (agent to target) or return.</summary>
[JsonConverter(typeof(AtlasPathDirectionKindJsonConverter))]
public enum AtlasPathDirectionKind
{
    Outbound = 0,
    Return = 1,
}
