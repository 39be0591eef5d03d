/*
 * Lowercase string constants for the status of the RIPE part of a geo triangulation, with a
 * skipped state alongside complete and failed.
 */
namespace AlreLio.Shared.Persistence.Atlas;

public static class AtlasGeoTriangulationRipeStatusKinds
{
    public const string Pending = "pending";
    public const string Running = "running";
    public const string Complete = "complete";
    public const string Failed = "failed";
    public const string Skipped = "skipped";
}
