/*
 * Response shape of a zone drift report: per-provider observation staleness, last sync time,
 * blocking issues and rrset drift, plus an optional rollback apply id.
 */
using AlreLio.Shared.Configuration;

namespace AlreLio.DNS.Sync;

public sealed record ZoneDriftReportResponse(
    string SnapshotId,
    IReadOnlyList<ProviderDriftReportDto> Providers,
    Guid? RollbackOfApplyId = null);

public sealed record ProviderDriftReportDto(
    Guid ProviderId,
    DNSProviderType ProviderType,
    bool IsObservationStale,
    DateTime? LastSyncedAtUtc,
    IReadOnlyList<string> BlockingIssues,
    IReadOnlyList<RrsetDriftDto> Rrsets);
