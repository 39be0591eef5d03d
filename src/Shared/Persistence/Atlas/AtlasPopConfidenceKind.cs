using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Atlas;

/// <summary>
/// Confidence of a POP assignment; stored as manual, high, candidate or unknown. The wire form is
/// the lowercased member name, so members must stay single words.
/// </summary>
[JsonConverter(typeof(AtlasPopConfidenceKindJsonConverter))]
public enum AtlasPopConfidenceKind
{
    Unknown = 0,
    Manual = 1,
    High = 2,
    Candidate = 3,
}
