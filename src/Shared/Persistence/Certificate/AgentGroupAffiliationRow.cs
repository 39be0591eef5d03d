using System;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>Group affiliation summary for an agent's certificate management view.</summary>
public sealed class AgentGroupAffiliationRow
{
    public Guid GroupId { get; init; }

    public string GroupName { get; init; } = string.Empty;

    /// <summary>
    /// Group kind and source kind let the view show both what the group is and how the agent joined
    /// it.
    /// </summary>
    public AgentGroupKind GroupKind { get; init; }

    public AgentGroupMemberSourceKind SourceKind { get; init; }
}
