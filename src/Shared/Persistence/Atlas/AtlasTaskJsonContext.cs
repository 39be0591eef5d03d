namespace AlreLio.Shared.Persistence.Atlas;

using System.Text.Json.Serialization;

[JsonSerializable(typeof(AtlasGeoTriangulateTaskPayload))]
[JsonSerializable(typeof(AtlasMeshPathTraceTaskPayload))]
[JsonSerializable(typeof(AtlasPopPairHopRipeCorrelationTaskPayload))]
[JsonSerializable(typeof(AtlasPopPairHopGeoResetTaskPayload))]
[JsonSerializable(typeof(AtlasTracerouteHopRipeGeoTaskPayload))]
[JsonSerializable(typeof(AtlasTaskProgressPayload))]
internal sealed partial class AtlasTaskJsonContext : JsonSerializerContext
{
}
