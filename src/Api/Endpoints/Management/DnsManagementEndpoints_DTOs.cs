/*
 * Defines immutable response records for DNS management endpoints: a stored record with its origin
 * and sync states, the provider sources it came from, and records seen at providers, each flagged
 * against a selected record.
 */
namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// The last three parameters have defaults, so callers may omit pending-push, sync-state and
/// provider name.
/// </summary>
public sealed record DNSRecordResponse(
    Guid Id,
    string Name,
    string RecordType,
    string Content,
    int? Priority,
    int? TtlSeconds,
    AlreLio.Shared.Configuration.DNSRecordOrigin Origin,
    string SourceProviderAddress,
    DNSRecordPendingPushKind PendingPush = DNSRecordPendingPushKind.None,
    DNSRecordCatalogueSyncState CatalogueSyncState = DNSRecordCatalogueSyncState.NotApplicable,
    string? SourceProviderName = null);

/// <summary>
/// ProviderId is nullable, so a source can be identified by server address alone.
/// </summary>
public sealed record DNSRecordProviderSourceResponse(
    Guid? ProviderId,
    string ServerAddress,
    string? Name = null);

/// <summary>
/// Providers lists every source that reported this same observation.
/// </summary>
public sealed record DNSRecordProviderObservationResponse(
    string Name,
    string RecordType,
    string Content,
    int? Priority,
    int? TtlSeconds,
    bool MatchesSelectedRecord,
    DNSRecordProviderSourceResponse[] Providers);

public sealed record DNSProviderComparisonRecordResponse(
    string Name,
    string RecordType,
    string Content,
    int? Priority,
    int? TtlSeconds,
    bool IsSameRrsetAsSelected,
    bool MatchesSelectedRecord);
