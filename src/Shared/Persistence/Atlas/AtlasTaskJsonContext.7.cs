using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace AlreLio.Shared.Persistence.Atlas;

/// <summary>
/// JSON source-generated context for the Atlas task payloads.
/// </summary>
[JsonSerializable(typeof(AtlasGeoTriangulateTaskPayload))]
[JsonSerializable(typeof(AtlasMeshPathTraceTaskPayload))]
[JsonSerializable(typeof(AtlasPopPairHopRipeCorrelationTaskPayload))]
[JsonSerializable(typeof(AtlasPopPairHopGeoResetTaskPayload))]
[JsonSerializable(typeof(AtlasTracerouteHopRipeGeoTaskPayload))]
[JsonSerializable(typeof(AtlasTaskProgressPayload))]
internal sealed partial class AtlasTaskJsonContext : JsonSerializerContext;
