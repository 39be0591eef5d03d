/*
 * Alarm status strings: open, or resolved either automatically or by an operator.
 */
namespace AlreLio.Shared.Persistence;

public static class OperatorAlarmStatusKinds
{
  public const string Open = "open";

  public const string ResolvedAuto = "resolved_auto";

  public const string ResolvedOperator = "resolved_operator";
}
