/*
 * Two System.Text.Json converters turn draft actions and commit-plan actions into lowercase JSON
 * strings and read them back. On reading, they accept either an integer ordinal or a string,
 * ignoring case and surrounding whitespace. Unrecognized numbers and strings fall back to the
 * first value, Create or Add. Writing goes through the public static ToJsonValue, so code outside
 * serialization gets the same string.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Persistence;

/// <summary>
/// Serializes <see cref="DNSRecordDraftAction"/> as JSON strings (<c>create</c>, <c>update</c>, …).
/// Numeric JSON values are read as ordinals; unknown numbers or strings yield
/// <see cref="DNSRecordDraftAction.Create"/>.
/// </summary>
public sealed class DNSRecordDraftActionJsonConverter : JsonConverter<DNSRecordDraftAction>
{
    public override DNSRecordDraftAction Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Ordinal path: 1 to 3 map to specific actions, while 0 and any other integer give Create;
        // for example, 7 reads as Create.
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var i))
        {
            return i switch
            {
                1 => DNSRecordDraftAction.Update,
                2 => DNSRecordDraftAction.Delete,
                3 => DNSRecordDraftAction.Import,
                _ => DNSRecordDraftAction.Create
            };
        }

        // For a JSON null token this yields null, which falls through to Create along with empty
        // or blank strings.
        var s = reader.GetString();
        if (string.IsNullOrWhiteSpace(s))
        {
            return DNSRecordDraftAction.Create;
        }

        // Trimming and invariant lowercasing let " Update " or "DELETE" match the lowercase names.
        return s.Trim().ToLowerInvariant() switch
        {
            "update" => DNSRecordDraftAction.Update,
            "delete" => DNSRecordDraftAction.Delete,
            "import" => DNSRecordDraftAction.Import,
            _ => DNSRecordDraftAction.Create
        };
    }

    public override void Write(Utf8JsonWriter writer, DNSRecordDraftAction value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(ToJsonValue(value));
    }

    /// <summary>
    /// The default arm covers Create and any undefined enum value, so every input writes one of
    /// four strings.
    /// </summary>
    public static string ToJsonValue(DNSRecordDraftAction value)
    {
        return value switch
        {
            DNSRecordDraftAction.Update => "update",
            DNSRecordDraftAction.Delete => "delete",
            DNSRecordDraftAction.Import => "import",
            _ => "create"
        };
    }
}

/// <summary>
/// JSON string ⇄ <see cref="DNSRecordCommitPlanAction"/>: <c>add</c>, <c>delete</c>, <c>import</c>, <c>skip</c>.
/// </summary>
public sealed class DNSRecordCommitPlanActionJsonConverter : JsonConverter<DNSRecordCommitPlanAction>
{
    public override DNSRecordCommitPlanAction Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Same scheme as the draft converter, but here ordinal 3 is NoChange and 0 or any other
        // integer gives Add.
        if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var i))
        {
            return i switch
            {
                1 => DNSRecordCommitPlanAction.Delete,
                2 => DNSRecordCommitPlanAction.Import,
                3 => DNSRecordCommitPlanAction.NoChange,
                _ => DNSRecordCommitPlanAction.Add
            };
        }

        var s = reader.GetString();
        if (string.IsNullOrWhiteSpace(s))
        {
            return DNSRecordCommitPlanAction.Add;
        }

        // Three spellings are read as NoChange, but Write emits only "skip", so "no_change" comes
        // back as "skip" after a round trip.
        return s.Trim().ToLowerInvariant() switch
        {
            "delete" => DNSRecordCommitPlanAction.Delete,
            "import" => DNSRecordCommitPlanAction.Import,
            "no_change" or "nochange" or "skip" => DNSRecordCommitPlanAction.NoChange,
            _ => DNSRecordCommitPlanAction.Add
        };
    }

    public override void Write(Utf8JsonWriter writer, DNSRecordCommitPlanAction value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(ToJsonValue(value));
    }

    /// <summary>
    /// NoChange is written as "skip", a spelling Read accepts; Add and any undefined value write
    /// "add".
    /// </summary>
    public static string ToJsonValue(DNSRecordCommitPlanAction value)
    {
        return value switch
        {
            DNSRecordCommitPlanAction.Delete => "delete",
            DNSRecordCommitPlanAction.Import => "import",
            DNSRecordCommitPlanAction.NoChange => "skip",
            _ => "add"
        };
    }
}
