/*
 * String constants naming what a geo triangulation targets: a PoP, a traceroute hop, or a manually
 * given IP.
 */
namespace AlreLio.Shared.Persistence.Atlas;

public static class AtlasGeoTriangulateTargetKinds
{
    public const string Pop = "pop";
    public const string TracerouteHop = "traceroute_hop";
    public const string ManualIp = "manual_ip";
}
