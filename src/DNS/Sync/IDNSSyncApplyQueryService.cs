/*
 * Read queries for a domain's sync applies: list them, fetch one apply's detail, and compute the
 * inverse drift diff for an apply.
 */
using AlreLio.Shared.Persistence;

namespace AlreLio.DNS.Sync;

public interface IDNSSyncApplyQueryService
{
    Task<IReadOnlyList<DNSSyncApplyListItemDto>> ListForDomainAsync(string DNSName, CancellationToken ct = default);

    Task<DNSSyncApplyDetailDto> GetDetailAsync(string DNSName, Guid applyId, CancellationToken ct = default);

    Task<ZoneDriftReportResponse> ComputeInverseDiffAsync(string DNSName, Guid applyId, CancellationToken ct = default);
}
