using AlreLio.Api;
using AlreLio.DomainRegistration;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>JSON converter for DNS record push lifecycle state.</summary>
public sealed class DNSRecordPendingPushKindJsonConverter : JsonConverter<DNSRecordPendingPushKind>
{
    /// <inheritdoc />
    public override DNSRecordPendingPushKind Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // A JSON null reads as null here, so null, empty and whitespace-only text all map to None
        // instead of failing.
        var s = reader.GetString();
        if (string.IsNullOrWhiteSpace(s))
            return DNSRecordPendingPushKind.None;

        // Matching is case-insensitive after trimming, so " Create " reads as Create; any other
        // text fails deserialization with a JsonException rather than falling back to None.
        return s.Trim().ToLowerInvariant() switch
        {
            "none" => DNSRecordPendingPushKind.None,
            "create" => DNSRecordPendingPushKind.Create,
            "update" => DNSRecordPendingPushKind.Update,
            "delete" => DNSRecordPendingPushKind.Delete,
            _ => throw new JsonException("pendingPush must be none, create, update, or delete.")
        };
    }

    /// <inheritdoc />
    public override void Write(
        Utf8JsonWriter writer,
        DNSRecordPendingPushKind value,
        JsonSerializerOptions options)
    {
        // Every value not listed, including None, is written as "none", so the output is always
        // one of the four strings Read accepts.
        writer.WriteStringValue(
            value switch
            {
                DNSRecordPendingPushKind.Create => "create",
                DNSRecordPendingPushKind.Update => "update",
                DNSRecordPendingPushKind.Delete => "delete",
                _ => "none"
            });
    }
}

/// <summary>JSON converter for DNS record catalogue sync state.</summary>
public sealed class DNSRecordCatalogueSyncStateJsonConverter : JsonConverter<DNSRecordCatalogueSyncState>
{
    /// <inheritdoc />
    public override DNSRecordCatalogueSyncState Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // A JSON null, empty or whitespace-only value maps to NotApplicable rather than raising an
        // error.
        var s = reader.GetString();
        if (string.IsNullOrWhiteSpace(s))
            return DNSRecordCatalogueSyncState.NotApplicable;

        // Matching is case-insensitive and ignores surrounding whitespace, and both snake_case and
        // joined spellings are accepted, so " FullSync " reads as FullSync; any other text fails
        // deserialization with a JsonException.
        return s.Trim().ToLowerInvariant() switch
        {
            "pending" => DNSRecordCatalogueSyncState.Pending,
            "full_sync" or "fullsync" => DNSRecordCatalogueSyncState.FullSync,
            "mismatch" => DNSRecordCatalogueSyncState.Mismatch,
            "partial_sync" or "partialsync" => DNSRecordCatalogueSyncState.PartialSync,
            "missing" => DNSRecordCatalogueSyncState.Missing,
            "observed" => DNSRecordCatalogueSyncState.Observed,
            "not_applicable" or "notapplicable" => DNSRecordCatalogueSyncState.NotApplicable,
            _ => throw new JsonException(
                "catalogueSyncState must be pending, full_sync, mismatch, partial_sync, missing, observed, or not_applicable.")
        };
    }

    /// <inheritdoc />
    public override void Write(
        Utf8JsonWriter writer,
        DNSRecordCatalogueSyncState value,
        JsonSerializerOptions options)
    {
        // Write always emits the snake_case spelling, and any value not listed, including
        // NotApplicable, is written as "not_applicable", so every written value reads back through
        // Read.
        writer.WriteStringValue(
            value switch
            {
                DNSRecordCatalogueSyncState.Pending => "pending",
                DNSRecordCatalogueSyncState.FullSync => "full_sync",
                DNSRecordCatalogueSyncState.Mismatch => "mismatch",
                DNSRecordCatalogueSyncState.PartialSync => "partial_sync",
                DNSRecordCatalogueSyncState.Missing => "missing",
                DNSRecordCatalogueSyncState.Observed => "observed",
                _ => "not_applicable"
            });
    }
}

/// <summary>Body for adding a catalogue-only DNS record declaration.</summary>
/// <param name="Name">Record name. Use @ for the zone apex.</param>
/// <param name="RecordType">DNS record type such as A, AAAA, CNAME, MX, or TXT.</param>
/// <param name="Content">Record value.</param>
/// <param name="TtlSeconds">TTL in seconds after validation and catalogue storage.</param>
/// <param name="Priority">MX preference and optional support-record priority.</param>
public sealed record CreateDNSRecordManagementRequest(
    string Name,
    string RecordType,
    string Content,
    int? TtlSeconds,
    int? Priority = null);

/// <summary>Body for updating catalogue-only DNS record fields.</summary>
/// <param name="Name">Record name. Use @ for the zone apex.</param>
/// <param name="RecordType">Target DNS record type.</param>
/// <param name="Content">Target record value.</param>
/// <param name="TtlSeconds">Target TTL in seconds.</param>
/// <param name="Priority">Target MX preference, or null when not supplied.</param>
public sealed record UpdateDNSRecordManagementRequest(
    string Name,
    string RecordType,
    string Content,
    int? TtlSeconds,
    int? Priority = null);
