/*
 * Declares a single computation of the PKI dashboard summary.
 */
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

public interface IPkiDashboardSummaryService
{
  Task<PkiDashboardSummary> ComputeSummaryAsync(CancellationToken ct = default);
}
