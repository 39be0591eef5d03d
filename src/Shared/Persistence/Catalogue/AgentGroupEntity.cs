/*
 * Describes an agent group by its name, kind, condition mode, and creation, update and refresh
 * timestamps. It also owns three collections: its conditions, its member link rows and the
 * certificate policy grants made to it. All three start as empty lists rather than null.
 */
using System.Collections.Generic;

namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class AgentGroupEntity
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public AgentGroupKind GroupKind { get; set; }
    public AgentGroupConditionMode ConditionMode { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public DateTime? RefreshedAtUtc { get; set; }
    public ICollection<AgentGroupConditionEntity> Conditions { get; set; } = new List<AgentGroupConditionEntity>();
    public ICollection<AgentGroupAgentEntity> Members { get; set; } = new List<AgentGroupAgentEntity>();
    public ICollection<CertificatePolicyGrantEntity> PolicyGrants { get; set; } = new List<CertificatePolicyGrantEntity>();
    public DateTime? DeletedAt { get; set; }
}
