/*
 * Builds read-only admin views of agents and their credentials with EF Core. ListAsync and
 * FindAsync share ProjectQuery and differ only in sorting by name or filtering by id.
 * ListCredentialsAsync reads one agent's credential rows directly. Each method disposes its
 * context before returning, so the returned rows are detached plain objects.
 */
using System.Linq.Expressions;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>
/// Read-side queries for the admin agent management screen. Each call creates its own DB context
/// from the factory (one per query); no state leaks between calls beyond the read itself.
/// </summary>
public sealed class AgentCatalogueQuery : IAgentCatalogueQuery
{
    #region Fields ------------------------------------------------------------------------------

    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;

    #endregion


    #region Construction ------------------------------------------------------------------------

    public AgentCatalogueQuery(IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    #endregion


    #region Public API --------------------------------------------------------------------------

    public async Task<IReadOnlyList<AgentManagementRow>> ListAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Captured once before the query runs, so every agent's expiry check compares against the
        // same instant.
        var utcNow = DateTime.UtcNow;
        return await ProjectQuery(db, utcNow).OrderBy(r => r.Name).ToListAsync(ct).ConfigureAwait(false);
    }

    public async Task<AgentManagementRow?> FindAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var utcNow = DateTime.UtcNow;
        // Returns null when no agent row has this id.
        return await ProjectQuery(db, utcNow).Where(r => r.Id == id).FirstOrDefaultAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// No revoked, superseded or DeletedAt filter is applied, so every credential row for agentId
    /// is returned, newest IssuedAtUtc first; an unknown agentId gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<AgentCredentialRow>> ListCredentialsAsync(Guid agentId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await db.AgentCredentials
            .AsNoTracking()
            .Where(c => c.IdAgent == agentId)
            .OrderByDescending(c => c.IssuedAtUtc)
            .Select(c => new AgentCredentialRow
            {
                Id = c.Id,
                ThumbprintSha256 = c.ThumbprintSha256,
                PublicKeyFingerprintSha256 = c.PublicKeyFingerprintSha256,
                CustodyProfile = c.CustodyProfile,
                IssuedAtUtc = c.IssuedAtUtc,
                NotAfterUtc = c.NotAfterUtc,
                RevokedAtUtc = c.RevokedAtUtc,
                SupersededAtUtc = c.SupersededAtUtc
            })
            .ToListAsync(ct).ConfigureAwait(false);
    }

    #endregion


    #region Projection --------------------------------------------------------------------------

    /// <summary>
    /// Returns an unexecuted query that callers extend before it is translated to SQL, so db must
    /// stay undisposed until they enumerate it.
    /// </summary>
    private static IQueryable<AgentManagementRow> ProjectQuery(AlreLioDbContext db, DateTime utcNow)
    {
        // A credential counts as active only if it is not revoked, superseded or deleted and
        // NotAfterUtc is strictly later than utcNow; one expiring exactly at utcNow is inactive.
        // HasOperationalIssues is true if any issue row exists for the agent, whatever its
        // content.
        return db.Agents
            .AsNoTracking()
            .Select(c => new
            {
                c,
                hasActiveCredential = db.AgentCredentials.Any(cr =>
                    cr.IdAgent == c.Id &&
                    cr.RevokedAtUtc == null &&
                    cr.SupersededAtUtc == null &&
                    cr.DeletedAt == null &&
                    cr.NotAfterUtc > utcNow)
            })
            .Select(x => new AgentManagementRow
            {
                Id = x.c.Id,
                Name = x.c.Name,
                Description = x.c.Description,
                Status = x.c.Status,
                CreatedAtUtc = x.c.CreatedAtUtc,
                LastSeenAtUtc = x.c.LastSeenAtUtc,
                LastSeenIp = x.c.LastSeenIp,
                HasActiveCredential = x.hasActiveCredential,
                SetupFailedAtUtc = x.c.SetupFailedAtUtc,
                HasOperationalIssues = db.AgentOperationalIssues.Any(i => i.IdAgent == x.c.Id)
            });
    }

    #endregion
}
