/*
 * Builds an unexecuted, no-tracking query for the policy grants that apply to one agent at a given
 * moment.
 */
using System;
using System.Linq;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Certificate;

internal static class CertificatePolicyGrantQuery
{
    public static IQueryable<CertificatePolicyGrantEntity> ActiveGrantsForAgent(
        AlreLioDbContext db,
        Guid agentId,
        DateTime utcNow)
    {
        // A grant qualifies when its expiry is null or later than utcNow, the agent is a member of
        // its group, and that group row exists.
        return db.CertificatePolicyGrants
            .AsNoTracking()
            .Where(g => g.ExpiresAtUtc == null || g.ExpiresAtUtc > utcNow)
            .Where(g => db.AgentGroupAgents.Any(m =>
                m.IdAgent == agentId && m.IdAgentGroup == g.IdAgentGroup))
            .Where(g => db.AgentGroups.Any(ag => ag.Id == g.IdAgentGroup));
    }
}
