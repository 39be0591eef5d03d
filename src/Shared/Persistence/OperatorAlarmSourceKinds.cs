namespace AlreLio.Shared.Persistence;

public static class OperatorAlarmSourceKinds
{
  /// <summary>
  /// Source kind for alarms about domain registration state.
  /// </summary>
  public const string DomainRegistration = "domain_registration";

  /// <summary>
  /// Operator alarms from <em>external</em> zone DNSSEC posture (<c>domain_on_the_wire.zone_dnssec_resolution_state</c>).
  /// Not used for alrelio apex signing orchestration — see <c>domain_dnssec</c> on the domain table.
  /// </summary>
  public const string DomainDnssec = "domain_dnssec";

  /// <summary>
  /// Source kind for reachability alarms from Atlas probes.
  /// </summary>
  public const string AtlasReachability = "atlas_reachability";

  /// <summary>
  /// Source kind for agent operational alarms.
  /// </summary>
  public const string AgentOperational = "agent_operational";
}
