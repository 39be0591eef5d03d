namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// Operational issue report supplied by an agent.
/// </summary>
public sealed record AgentOperationalIssueReport(
    string IssueKind,
    string Summary);
