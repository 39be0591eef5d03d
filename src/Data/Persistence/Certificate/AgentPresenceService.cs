/*
 * Records when, and from which IP address, a known agent last made contact. It loads the agent's
 * row through a fresh database context and stamps the current UTC time and trimmed address on it;
 * unknown or empty ids are ignored without error.
 */
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Certificate;

/// <inheritdoc cref="IAgentPresenceService" />
public sealed class AgentPresenceService(IDbContextFactory<AlreLioDbContext> dbFactory) : IAgentPresenceService
{
    /// <inheritdoc />
    public async Task TouchAsync(Guid clientId, string? clientIp, CancellationToken ct = default)
    {
        // An empty id counts as no agent, so the method returns before any database work.
        if (clientId == Guid.Empty)
        {
            return;
        }

        DateTime utcNow = DateTime.UtcNow;
        // A blank or whitespace address is stored as null, so a later touch without an address
        // clears the one saved before.
        string? ip = string.IsNullOrWhiteSpace(clientIp) ? null : clientIp.Trim();

        await using (AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false))
        {
            Shared.Persistence.Catalogue.AgentEntity? agent = await db.Agents
                .FirstOrDefaultAsync(c => c.Id == clientId, ct)
                .ConfigureAwait(false);

            // No row is created for an unknown id; the call does nothing.
            if (agent is not null)
            {
                agent.LastSeenAtUtc = utcNow;
                agent.LastSeenIp = ip;
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
            }
        }
    }
}
