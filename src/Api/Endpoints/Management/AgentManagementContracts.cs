namespace AlreLio.Api.Endpoints.Management;

/// <summary>Agent kaydı oluşturma isteği.</summary>
public sealed record CreateAgentRequest(string Name, string Description);

/// <summary>Agent kaydını kısmi günceller.</summary>
public sealed record PatchAgentRequest(string? Name, string? Description, string? Status);

/// <summary>Agent listesi öğesi.</summary>
public sealed record AgentListItemResponse(
    Guid Id,
    string Name,
    string Description,
    string Status,
    string AgentStatus,
    bool HasOperationalIssues,
    DateTime? LastSeenAtUtc,
    string? LastSeenIp,
    DateTime CreatedAtUtc);

/// <summary>Agent detayı.</summary>
public sealed record AgentResponse(
    Guid Id,
    string Name,
    string Description,
    string Status,
    string AgentStatus,
    bool HasOperationalIssues,
    IReadOnlyList<OperationalIssueResponse> OperationalIssues,
    DateTime? LastSeenAtUtc,
    string? LastSeenIp,
    DateTime CreatedAtUtc);

/// <summary>Operasyonel bir sorun özeti.</summary>
public sealed record OperationalIssueResponse(string IssueKind, string Summary);
