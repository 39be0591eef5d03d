/*
 * Manages agent records in the database: creating, reading, listing, patching and soft-deleting
 * agents, issuing enrollment tokens, revoking credentials, and recording setup failures and
 * reported TPM capability. Each method opens its own short-lived context from the factory and
 * disposes it before returning, so calls share no tracked state and any entity handed back is
 * detached. Writes load the row, change properties in memory and save once. Lookups by a single id
 * throw InvalidOperationException when no row matches, instead of returning null.
 */
using Microsoft.EntityFrameworkCore;
using AlreLio.Shared.Crypto;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Data.Persistence.Certificate;

public sealed class AgentMutationService : IAgentMutationService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;

    public AgentMutationService(IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<AgentEntity> AddAsync(string name, string? description, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Name is required.", nameof(name));
        var trimmedName = name.Trim();
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Both sides are lowercased before comparing, so an existing "Build-01" blocks a new "
        // build-01 ", because the input has already been trimmed to "build-01".
        var exists = await db.Agents.AnyAsync(c => c.Name.ToLower() == trimmedName.ToLower(), ct).ConfigureAwait(false);
        if (exists)
            throw new InvalidOperationException($"An agent named \"{trimmedName}\" already exists.");
        // A blank or whitespace description is stored as null, and every new agent starts in the
        // Active status.
        var entity = new AgentEntity
        {
            Id = Guid.NewGuid(),
            Name = trimmedName,
            Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim(),
            Status = AgentAccessStatus.Active,
            CreatedAtUtc = DateTime.UtcNow
        };
        db.Agents.Add(entity);
        // The returned entity carries the generated Id and creation time set above.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return entity;
    }

    public async Task<AgentEntity> GetAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // AsNoTracking means the returned entity is detached, so editing it changes nothing in the
        // database; use PatchAsync instead.
        var e = await db.Agents.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id, ct).ConfigureAwait(false);
        return e ?? throw new InvalidOperationException($"Agent \"{id}\" was not found.");
    }

    public async Task<IReadOnlyList<AgentEntity>> ListAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await db.Agents.AsNoTracking().OrderBy(c => c.Name).ToListAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Null arguments leave fields untouched. A blank name is ignored rather than cleared. For
    /// description, null keeps the stored value, while "   " clears it to null and " notes "
    /// becomes "notes".
    /// </summary>
    public async Task PatchAsync(Guid id, string? name, string? description, AgentAccessStatus? status, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var a = await db.Agents.FirstOrDefaultAsync(c => c.Id == id, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"Agent \"{id}\" was not found.");
        if (!string.IsNullOrWhiteSpace(name))
            a.Name = name.Trim();
        if (description != null)
            a.Description = string.IsNullOrWhiteSpace(description) ? null : description.Trim();
        if (status.HasValue)
            a.Status = status.Value;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var a = await db.Agents.FirstOrDefaultAsync(c => c.Id == id, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"Agent \"{id}\" was not found.");
        // This is a soft delete: the row stays and only DeletedAt is stamped, and a repeated call
        // overwrites the earlier timestamp.
        a.DeletedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task<int> DeleteManyAsync(IReadOnlyList<Guid> ids, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Duplicates are removed and unknown ids simply match nothing, so the return value counts
        // matched rows only: for ids [A, A, X] with no row X, the result is 1. All matched rows
        // receive the same timestamp.
        var idSet = ids.Distinct().ToArray();
        var rows = await db.Agents.Where(c => idSet.Contains(c.Id)).ToListAsync(ct).ConfigureAwait(false);
        var utcNow = DateTime.UtcNow;
        foreach (var r in rows)
            r.DeletedAt = utcNow;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return rows.Count;
    }

    /// <summary>
    /// Only the hash of the token is stored, so the plain token returned here cannot be recovered
    /// later. Agents in any status other than Revoked may receive one.
    /// </summary>
    public async Task<string> IssueEnrollmentTokenAsync(Guid clientId, TimeSpan? ttl = null, CancellationToken ct = default)
    {
        var token = PlatformCaCrypto.GenerateEnrollmentToken();
        var hash = PlatformCaCrypto.HashEnrollmentToken(token);
        // With no ttl the token expires 24 hours from now; a ttl of 15 minutes gives now plus 15
        // minutes. The expiry is computed before the database work begins.
        var expires = DateTime.UtcNow.Add(ttl ?? TimeSpan.FromHours(24));

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var c = await db.Agents.FirstOrDefaultAsync(x => x.Id == clientId, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"Agent \"{clientId}\" was not found.");
        if (c.Status == AgentAccessStatus.Revoked)
            throw new InvalidOperationException("Cannot issue enrollment token for a revoked agent.");

        db.AgentEnrollmentTokens.Add(new AgentEnrollmentTokenEntity
        {
            Id = Guid.NewGuid(),
            IdAgent = clientId,
            TokenHash = hash,
            ExpiresAtUtc = expires,
            CreatedAtUtc = DateTime.UtcNow
        });
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return token;
    }

    public async Task RevokeCredentialAsync(Guid clientId, Guid credentialId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The credential must belong to the given agent, so a valid credential id paired with
        // another agent's id counts as not found.
        var cred = await db.AgentCredentials.FirstOrDefaultAsync(e => e.Id == credentialId && e.IdAgent == clientId, ct).ConfigureAwait(false)
                   ?? throw new InvalidOperationException("Credential was not found.");
        // Revocation stamps a time and keeps the credential row.
        cred.RevokedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task MarkSetupFailedAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var a = await db.Agents.FirstOrDefaultAsync(c => c.Id == id, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"Agent \"{id}\" was not found.");
        // Setup failure is recorded as a timestamp; ClearSetupFailedAsync resets it to null.
        a.SetupFailedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task ClearSetupFailedAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var a = await db.Agents.FirstOrDefaultAsync(c => c.Id == id, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"Agent \"{id}\" was not found.");
        a.SetupFailedAtUtc = null;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task UpdateReportedTpmAvailabilityAsync(Guid id, bool tpmPkcs11Available, bool tpmSealAvailable, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var row = await db.Agents.FirstOrDefaultAsync(c => c.Id == id, ct).ConfigureAwait(false);
        if (row is null)
            throw new InvalidOperationException($"Agent \"{id}\" was not found.");
        // Both flags are overwritten on each call with the values the agent reports.
        row.TpmPkcs11ReportedAvailable = tpmPkcs11Available;
        row.TpmSealReportedAvailable = tpmSealAvailable;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }
}
