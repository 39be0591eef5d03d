using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Atlas;

[JsonSerializable(typeof(AtlasGeoTriangulateTaskPayload))]
[JsonSerializable(typeof(AtlasMeshPathTraceTaskPayload))]
[JsonSerializable(typeof(AtlasPopPairHopRipeCorrelationTaskPayload))]
[JsonSerializable(typeof(AtlasPopPairHopGeoResetTaskPayload))]
[JsonSerializable(typeof(AtlasTracerouteHopRipeGeoTaskPayload))]
[JsonSerializable(typeof(AtlasTaskProgressPayload))]
internal sealed partial class AtlasTaskJsonContext : JsonSerializerContext;
