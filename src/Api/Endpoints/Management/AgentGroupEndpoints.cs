/*
 * Request and response records for agent-group management: create and patch carry identical
 * fields, preview sends only a condition mode and conditions, and list items add timestamps and a
 * member count.
 */
using AlreLio.Data;
using Microsoft.AspNetCore.Http.HttpResults;

namespace AlreLio.Api.Endpoints.Management;

public sealed record CreateAgentGroupRequest(
    string Name,
    string Description,
    string GroupKind,
    string ConditionMode,
    IReadOnlyList<AgentGroupConditionRequest> Conditions,
    IReadOnlyList<Guid> AgentIds);

public sealed record PatchAgentGroupRequest(
    string Name,
    string Description,
    string GroupKind,
    string ConditionMode,
    IReadOnlyList<AgentGroupConditionRequest> Conditions,
    IReadOnlyList<Guid> AgentIds);

/// <summary>
/// Pairs a parameter with a regular-expression pattern held as a plain string.
/// </summary>
public sealed record AgentGroupConditionRequest(
    string Parameter,
    string Regex);

public sealed record PreviewAgentGroupRequest(
    string ConditionMode,
    IReadOnlyList<AgentGroupConditionRequest> Conditions);

/// <summary>
/// RefreshedAtUtc is nullable, unlike the creation and update timestamps.
/// </summary>
public sealed record AgentGroupListItemResponse(
    Guid Id,
    string Name,
    string Description,
    string GroupKind,
    string ConditionMode,
    DateTime CreatedAtUtc,
    DateTime UpdatedAtUtc,
    DateTime? RefreshedAtUtc,
    int MemberCount);
