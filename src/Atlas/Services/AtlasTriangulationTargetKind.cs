namespace AlreLio.Atlas.Services;

/// <summary>
/// What a triangulation locates; see <see cref="AtlasTriangulationTarget.TargetKindLabel"/> for the labels.
/// </summary>
public enum AtlasTriangulationTargetKind
{
    Pop,
    Agent,
    TracerouteHop,
    ManualIp,
}
