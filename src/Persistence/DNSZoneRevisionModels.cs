/*
 * Records that hold a pending change set for a zone: a snapshot of one record's fields, an item
 * pairing an action with optional before and after snapshots, and a payload listing items under a
 * DNS name.
 */
using System.Text.Json.Serialization;
using AlreLio.Shared.Configuration;

namespace AlreLio.Persistence;

public sealed record DNSRecordDraftSnapshot(
    Guid RecordId,
    string Name,
    string RecordType,
    string Content,
    int? TtlSeconds,
    DNSRecordOrigin Origin,
    Guid? IdDNSProvider,
    string SourceProviderAddress,
    int? Priority = null);

public sealed record DNSRecordDraftItem(
    Guid RecordId,
    DNSRecordDraftAction Action,
    DNSRecordDraftSnapshot? Before,
    DNSRecordDraftSnapshot? After,
    DateTime UpdatedAtUtc);

public sealed record DNSRecordDraftPayload(
    string DNSName,
    List<DNSRecordDraftItem> Items,
    DateTime UpdatedAtUtc);
