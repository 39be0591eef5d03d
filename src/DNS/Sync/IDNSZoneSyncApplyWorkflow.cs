/*
 * Covers a sync apply ticket's life: insert an accepted ticket for a principal's request with an
 * optional correlation ID, run the committed phase for that apply ID, and mark the ticket failed
 * from an exception.
 */
using AlreLio.Api.Auth;

namespace AlreLio.DNS.Sync;

public interface IDNSZoneSyncApplyWorkflow
{
    Task<DNSSyncApplyTicketInsertResult> InsertAcceptedTicketAsync(
        string DNSName,
        ManagementPrincipal principal,
        DNSSyncApplyRequest request,
        string? correlationId,
        CancellationToken ct = default);

    Task RunCommittedPhaseAsync(
        Guid applyId,
        string DNSName,
        DNSSyncApplyRequest request,
        CancellationToken ct = default);

    Task MarkTicketFailedAsync(
        Guid applyId,
        Exception ex,
        CancellationToken ct = default);
}
