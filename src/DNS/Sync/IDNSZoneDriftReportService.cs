/*
 * Builds zone drift reports: asynchronously by DNS name, synchronously from a loaded domain entity
 * and its records, and filtered against draft pending operations.
 */
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.DNS.Sync;

public interface IDNSZoneDriftReportService
{
    Task<ZoneDriftReportResponse> ComputeReportAsync(string DNSName, CancellationToken ct = default);

    ZoneDriftReportResponse BuildReport(DNSDomainEntity domain, IReadOnlyList<DNSRecordEntity> records);

    Task<ZoneDriftReportResponse> FilterReportForDraftPendingOpsAsync(
        ZoneDriftReportResponse report,
        string DNSName,
        CancellationToken ct = default);
}
