/*
 * Declares a single call that builds the domain dashboard summary; callers pass nothing but a
 * cancellation token, so the implementation sets its scope.
 */
using AlreLio.Data.Persistence.Domain;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Shared.Persistence.Domain;

/// <summary>Implemented by <see cref="DomainDashboardSummaryService" />.</summary>
public interface IDomainDashboardSummaryService
{
    Task<DomainDashboardSummary> ComputeSummaryAsync(CancellationToken ct = default);
}
