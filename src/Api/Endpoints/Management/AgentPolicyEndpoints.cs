/*
 * Response records describing which groups an agent belongs to and which policies apply to it.
 */
using Microsoft.AspNetCore.Mvc;

namespace AlreLio.Api.Endpoints.Management;

public sealed record AgentGroupAffiliationResponse(
    Guid GroupId,
    string GroupName,
    string GroupKind,
    string SourceKind);

public sealed record AgentPolicyGrantingGroupResponse(
    Guid GroupId,
    string GroupName);

/// <summary>
/// Each policy entry carries its allowed actions and the groups through which it was granted.
/// </summary>
public sealed record AgentPolicyAffiliationResponse(
    Guid PolicyId,
    string PolicyName,
    bool Enabled,
    int Priority,
    IReadOnlyList<string> AllowedActions,
    IReadOnlyList<AgentPolicyGrantingGroupResponse> GrantingGroups);
