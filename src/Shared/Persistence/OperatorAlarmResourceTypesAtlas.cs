/*
 * Resource type strings for operator alarms on Atlas PoPs and incidents.
 */
namespace AlreLio.Shared.Persistence;

public static class OperatorAlarmResourceTypesAtlas
{
  public const string AtlasPop = "atlas_pop";

  public const string AtlasIncident = "atlas_incident";
}
