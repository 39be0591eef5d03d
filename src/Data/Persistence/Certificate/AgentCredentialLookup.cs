/*
 * Resolves a SHA-256 thumbprint to an agent identity by finding a credential that is not revoked
 * or superseded, has not expired, and belongs to an active, undeleted agent. Each call creates its
 * own context from the factory and disposes it.
 */
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;

using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Certificate;

public sealed class AgentCredentialLookup : IAgentCredentialLookup
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;

    public AgentCredentialLookup(IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<AgentIdentity?> FindByThumbprintAsync(
        string thumbprintSha256,
        CancellationToken ct = default)
    {
        // Null, empty or whitespace-only input returns null without touching the database.
        if (string.IsNullOrWhiteSpace(thumbprintSha256))
            return null;

        // Matching uses exact equality, so " AB12 " is searched as "ab12", and only stored values
        // in that form will match.
        var normalized = thumbprintSha256.Trim().ToLowerInvariant();
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        var credential = await db.AgentCredentials
            .AsNoTracking()
            .Include(c => c.Agent)
            .Where(c =>
                c.ThumbprintSha256 == normalized
                && c.RevokedAtUtc == null
                && c.SupersededAtUtc == null
                && c.Agent.Status == AgentAccessStatus.Active
                && c.Agent.DeletedAt == null
                && c.NotAfterUtc > DateTime.UtcNow)
            .OrderByDescending(c => c.IssuedAtUtc)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        if (credential is null)
            return null;

        return new AgentIdentity
        {
            ClientId = credential.IdAgent,
            ClientName = credential.Agent.Name,
            ThumbprintSha256 = credential.ThumbprintSha256
        };
    }
}
