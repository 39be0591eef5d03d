/*
 * Decides which stored certificate rows an agent may see: its own undeleted rows, plus undeleted
 * catalogue rows whose managed certificate is undeleted, has a key source allowing server-side
 * renewal, and passes a Renew policy check for that agent. The list method loads catalogue rows
 * and their managed certificates in bulk and makes one policy call per group of rows. The
 * single-row method applies the same rules to one row. Both work only through the context passed
 * in and keep no state of their own.
 */
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;

using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Certificate;

internal static class AgentCertificateMaterialVisibility
{
    /// <summary>
    /// The result holds the agent's direct rows first, followed by catalogue rows from groups that
    /// passed the checks.
    /// </summary>
    internal static async Task<IReadOnlyList<CertificateEntity>> ListMaterialRowsForAgentAsync(
        AlreLioDbContext db,
        Guid agentId,
        IPolicyEvaluator policyEvaluator,
        CancellationToken ct)
    {
        var direct = await db.Certificates
            .AsNoTracking()
            .Where(m => m.IdAgent == agentId && m.DeletedAt == null)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var catalogue = await db.Certificates
            .AsNoTracking()
            .Where(m => m.IdAgent == CatalogueIssuanceConstants.CatalogueAgentId
                && m.IdManagedCertificate != null
                && m.DeletedAt == null)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // When there are no catalogue rows, no managed-certificate query or policy call is made.
        if (catalogue.Count == 0) {
            return direct;
        }

        var managedIds = catalogue
            .Select(m => m.IdManagedCertificate!.Value)
            .Distinct()
            .ToList();

        // Managed certificates that are deleted or missing are absent from the dictionary, so the
        // TryGetValue below drops their rows.
        var managedRows = await db.ManagedCertificates
            .AsNoTracking()
            .Where(c => managedIds.Contains(c.Id) && c.DeletedAt == null)
            .ToDictionaryAsync(c => c.Id, ct)
            .ConfigureAwait(false);

        var accessible = new List<CertificateEntity>();
        // Grouping makes one policy call per primary DNS name and managed certificate rather than
        // one per stored row.
        var groups = catalogue
            .GroupBy(m => m.PrimaryDNSName, StringComparer.OrdinalIgnoreCase)
            .SelectMany(g => g.GroupBy(
                m => m.IdManagedCertificate!.Value,
                (_, rows) => (Key: g.Key, Rows: rows)));

        foreach (var group in groups) {
            var first = group.Rows.First();
            // Every row in a group shares one managed certificate and a DNS name (ignoring case),
            // so the rows are kept or dropped together.
            if (!managedRows.TryGetValue(first.IdManagedCertificate!.Value, out var managed)) {
                continue;
            }

            // Rows whose key source does not allow server-side renewal are skipped before any
            // policy call.
            if (!CertificatePrivateKeyRetention.AllowsServerSideRenewal(managed.KeySource)) {
                continue;
            }

            var subject = new CertificateSubjectRequest {
                PrimaryDNSName = group.Key,
                IdDNSDomain = managed.IdDNSDomain
            };

            var decision = await policyEvaluator
                .EvaluateAsync(
                    agentId,
                    CertificatePolicyActionKind.Renew,
                    subject,
                    ct)
                .ConfigureAwait(false);
            // A denied group is dropped silently, and no error is raised.
            if (decision.Allowed) {
                accessible.AddRange(group.Rows);
            }
        }

        return [.. direct, .. accessible];
    }

    /// <summary>
    /// Applies the list method's rules to a single row and queries the database only for catalogue
    /// rows.
    /// </summary>
    internal static async Task<bool> AgentMayAccessMaterialAsync(
        AlreLioDbContext db,
        Guid agentId,
        CertificateEntity material,
        IPolicyEvaluator policyEvaluator,
        CancellationToken ct)
    {
        // The agent's own rows are allowed without a database query or policy call.
        if (material.IdAgent == agentId) {
            return true;
        }

        // A row that belongs to another agent, or a catalogue row without a managed certificate,
        // is refused.
        if (material.IdAgent != CatalogueIssuanceConstants.CatalogueAgentId
            || material.IdManagedCertificate is null) {
            return false;
        }

        var managed = await db.ManagedCertificates
            .AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == material.IdManagedCertificate.Value && c.DeletedAt == null, ct)
            .ConfigureAwait(false);

        if (managed is null || !CertificatePrivateKeyRetention.AllowsServerSideRenewal(managed.KeySource)) {
            return false;
        }

        // The policy sees the row's own DNS name casing here, whereas the list method uses its
        // group key.
        var subject = new CertificateSubjectRequest {
            PrimaryDNSName = material.PrimaryDNSName,
            IdDNSDomain = managed.IdDNSDomain
        };

        var decision = await policyEvaluator
            .EvaluateAsync(
                agentId,
                CertificatePolicyActionKind.Renew,
                subject,
                ct)
            .ConfigureAwait(false);
        return decision.Allowed;
    }
}
