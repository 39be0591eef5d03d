/*
 * Plain init-only shapes carry agent group, membership and policy-affiliation data for the
 * management views, with no logic of their own. List rows carry only a member count, while detail
 * rows carry the full condition list. The condition input has the same fields as the condition row
 * but no Id. Non-nullable strings and lists default to empty, so a row built without them never
 * holds null there.
 */
using System;
using System.Collections.Generic;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

public sealed class AgentGroupListRow
{
    public Guid Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public string? Description { get; init; }

    public AgentGroupKind GroupKind { get; init; }

    public AgentGroupConditionMode ConditionMode { get; init; }

    /// <summary>
    /// Holds only a number, not the members.
    /// </summary>
    public int MemberCount { get; init; }

    public DateTime CreatedAtUtc { get; init; }

    public DateTime UpdatedAtUtc { get; init; }

    public DateTime? RefreshedAtUtc { get; init; }
}

public sealed class AgentGroupDetailRow
{
    public Guid Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public string? Description { get; init; }

    public AgentGroupKind GroupKind { get; init; }

    public AgentGroupConditionMode ConditionMode { get; init; }

    public IReadOnlyList<AgentGroupConditionRow> Conditions { get; init; } = Array.Empty<AgentGroupConditionRow>();

    public DateTime CreatedAtUtc { get; init; }

    public DateTime UpdatedAtUtc { get; init; }

    public DateTime? RefreshedAtUtc { get; init; }
}

public sealed class AgentGroupConditionRow
{
    public Guid Id { get; init; }

    public string Parameter { get; init; } = string.Empty;

    /// <summary>
    /// Holds the pattern as plain text; nothing here compiles or checks it.
    /// </summary>
    public string Regex { get; init; } = string.Empty;
}

public sealed class AgentGroupConditionInput
{
    public string Parameter { get; init; } = string.Empty;

    public string Regex { get; init; } = string.Empty;
}

public sealed class AgentGroupMemberRow
{
    public Guid AgentId { get; init; }

    public string AgentName { get; init; } = string.Empty;

    public AgentGroupMemberSourceKind SourceKind { get; init; }
}

public sealed class AgentPolicyAffiliationRow
{
    public Guid PolicyId { get; init; }

    public string PolicyName { get; init; } = string.Empty;

    public bool Enabled { get; init; }

    public int Priority { get; init; }

    public CertificatePolicyActionKind AllowedActions { get; init; }

    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<AgentPolicyGrantingGroupRow> GrantingGroups { get; init; } = Array.Empty<AgentPolicyGrantingGroupRow>();
}

public sealed class AgentPolicyGrantingGroupRow
{
    public Guid GroupId { get; init; }

    public string GroupName { get; init; } = string.Empty;
}
