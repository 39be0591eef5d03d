using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Atlas;

/// <summary>
/// Carrier numbers are persisted; append new ones only.
/// </summary>
[JsonConverter(typeof(AtlasCarrierKindJsonConverter))]
public enum AtlasCarrierKind
{
    Lumen = 0,
    Cogent = 1,
    Sparkle = 2,
    Telia = 3,

    /// <summary>Stored as "unknown": the carrier could not be told.</summary>
    Unknown = 4,
}
