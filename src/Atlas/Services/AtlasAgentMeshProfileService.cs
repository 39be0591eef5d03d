/*
 * Returns an agent's Atlas mesh profile, creating an enabled one the first time it is requested.
 * Lookups skip soft-deleted rows and return untracked entities, and each call opens its own
 * short-lived context from the factory, so results are not shared between calls.
 */
using AlreLio.Data;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace AlreLio.Atlas.Services;

public sealed class AtlasAgentMeshProfileService(IDbContextFactory<AlreLioDbContext> dbFactory) : IAtlasAgentMeshProfileService
{
    public async Task<AtlasAgentMeshProfileEntity> GetOrCreateProfileAsync(Guid agentId, CancellationToken cancellationToken = default)
    {
        // Reading first means the common case, where the profile already exists, never attempts an
        // insert.
        var existing = await FindProfileAsync(agentId, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            return existing;
        }

        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // A new profile starts enabled and without a deletion timestamp, so FindProfileAsync will
        // see it once it is saved.
        var profile = new AtlasAgentMeshProfileEntity
        {
            Id = Guid.NewGuid(),
            IdAgent = agentId,
            Enabled = true,
            CreatedAtUtc = DateTime.UtcNow
        };
        db.AtlasAgentMeshProfiles.Add(profile);
        try
        {
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return profile;
        }
        catch (DbUpdateException ex) when (ex.InnerException is PostgresException { SqlState: "23505" })
        {
            // A concurrent first request of the same agent created the row; use that one.
            return await FindProfileAsync(agentId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"Atlas mesh profile for agent {agentId} could not be created.");
        }
    }

    /// <summary>
    /// Returns null when the agent has no live row; a soft-deleted profile is invisible here, so
    /// GetOrCreateProfileAsync will add a fresh profile alongside it.
    /// </summary>
    public async Task<AtlasAgentMeshProfileEntity?> FindProfileAsync(Guid agentId, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await db.AtlasAgentMeshProfiles.AsNoTracking()
            .FirstOrDefaultAsync(x => x.IdAgent == agentId && x.DeletedAt == null, cancellationToken)
            .ConfigureAwait(false);
    }
}
