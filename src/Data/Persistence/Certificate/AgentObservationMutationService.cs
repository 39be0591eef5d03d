/*
 * Stores the hostname, operating system and kernel last reported for an agent in an observation
 * row. UpsertAsync creates that row on the first report and overwrites it on later ones, and
 * DeleteByAgentAsync removes it. Each method opens and disposes its own context. TrimOrNull
 * normalizes every text value so that blank input is stored as null.
 */
using Microsoft.EntityFrameworkCore;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Data.Persistence.Certificate;

public sealed class AgentObservationMutationService : IAgentObservationMutationService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;

    public AgentObservationMutationService(IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task UpsertAsync(Guid agentId, string? hostname, string? os, string? osKernel, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The agent must exist first, so a report for an unknown id throws instead of adding an
        // observation with no agent.
        var exists = await db.Agents.AnyAsync(a => a.Id == agentId, ct).ConfigureAwait(false);
        if (!exists)
            throw new InvalidOperationException($"Agent \"{agentId}\" was not found.");
        var observation = await db.AgentObservations.FirstOrDefaultAsync(o => o.IdAgent == agentId, ct).ConfigureAwait(false);
        if (observation is null)
        {
            db.AgentObservations.Add(new AgentObservationEntity
            {
                Id = Guid.NewGuid(),
                IdAgent = agentId,
                Hostname = TrimOrNull(hostname),
                OS = TrimOrNull(os),
                OSKernel = TrimOrNull(osKernel)
            });
        }
        else
        {
            // Every field is replaced, not merged, so a later report with a null hostname clears a
            // stored "web1".
            observation.Hostname = TrimOrNull(hostname);
            observation.OS = TrimOrNull(os);
            observation.OSKernel = TrimOrNull(osKernel);
        }
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task DeleteByAgentAsync(Guid agentId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var observation = await db.AgentObservations.FirstOrDefaultAsync(o => o.IdAgent == agentId, ct).ConfigureAwait(false);
        // When no observation exists, nothing is removed and no save is made.
        if (observation is not null)
        {
            db.AgentObservations.Remove(observation);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// For example, "  Linux " becomes "Linux", while null, "" and "   " all become null.
    /// </summary>
    private static string? TrimOrNull(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        return value.Trim();
    }
}
