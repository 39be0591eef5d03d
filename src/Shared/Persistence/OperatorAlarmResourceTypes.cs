/*
 * Resource type strings for operator alarms on DNS domains and on agents.
 */
namespace AlreLio.Shared.Persistence;

public static class OperatorAlarmResourceTypes
{
  public const string DNSDomain = "dns_domain";

  public const string Agent = "agent";
}
