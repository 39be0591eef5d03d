/*
 * String constant naming the single agent operational attention kind.
 */
namespace AlreLio.Shared.Persistence;

public static class AgentOperationalAttentionKinds
{
  public const string OperationalIssue = "operational_issue";
}
