using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Atlas;

/// <summary>
/// Role of an agent in the reachability mesh; stored as subnet_sentinel, pop_sentinel, diagnostic,
/// anything else meaning a regular member (wire "regular").
/// </summary>
[JsonConverter(typeof(AtlasMeshRoleKindJsonConverter))]
public enum AtlasMeshRoleKind
{
    Regular = 0,
    SubnetSentinel = 1,
    PopSentinel = 2,
    Diagnostic = 3,

    /// <summary>Storage name of Regular.</summary>
    None = Regular,
}
