/*
 * Declares one entry point that turns an operator action into an audit record, written through the
 * database context the caller supplies.
 */
using AlreLio.Api.Auth;

namespace AlreLio.Data.Persistence.Dns;

/// <summary>Records management / operator actions from HTTP handlers and already-instrumented <see cref="AlreLio.Protocol.ProtocolResult"/> paths.</summary>
public interface IOperatorAuditLogger
{
    /// <summary>
    /// Failure reason, linked apply id and correlation id default to null; every other argument is
    /// required.
    /// </summary>
    void AddRecord(
            AlreLioDbContext db,
            ManagementPrincipal principal,
            string operationType,
            AuditTarget target,
            string outcome,
            DateTime createdAtUtc,
            DateTime completedAtUtc,
            string requestSummaryJson,
            string responseSummaryJson,
            string? failureReason = null,
            Guid? linkedApplyId = null,
            string? correlationId = null);
}
