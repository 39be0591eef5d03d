/*
 * Builds System.Text.Json serialization metadata at compile time for the Atlas inventory,
 * measurement-plan and probe-result types, so these types can be read and written without
 * reflection-based metadata. Both List and IReadOnlyList forms are registered because each
 * declared collection type needs its own entry, and a type with no entry here has no metadata in
 * this context. The class body stays empty because the source generator fills in the rest of the
 * partial class.
 */
#nullable enable

using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Api.Atlas
{
    // Every property name generated here is written in lowercase snake case, so a property named
    // ProbeId would appear in JSON as "probe_id".
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
    [JsonSerializable(typeof(global::AlreLio.Shared.Api.Atlas.AtlasNetworkInventoryRequest))]
    [JsonSerializable(typeof(global::AlreLio.Shared.Api.Atlas.AtlasInterfaceSnapshot))]
    [JsonSerializable(typeof(global::AlreLio.Shared.Api.Atlas.AtlasMeasurementPlanResponse))]
    [JsonSerializable(typeof(global::AlreLio.Shared.Api.Atlas.AtlasMeasurementPlanEntry))]
    [JsonSerializable(typeof(global::AlreLio.Shared.Api.Atlas.AtlasProbeResultBatchRequest))]
    [JsonSerializable(typeof(global::AlreLio.Shared.Api.Atlas.AtlasProbeResultItem))]
    [JsonSerializable(typeof(global::AlreLio.Shared.Api.Atlas.AtlasTracerouteHopItem))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::AlreLio.Shared.Api.Atlas.AtlasInterfaceSnapshot>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::AlreLio.Shared.Api.Atlas.AtlasMeasurementPlanEntry>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::AlreLio.Shared.Api.Atlas.AtlasProbeResultItem>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::AlreLio.Shared.Api.Atlas.AtlasTracerouteHopItem>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<string>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyList<global::AlreLio.Shared.Api.Atlas.AtlasInterfaceSnapshot>))]
    [JsonSerializable(typeof(global::System.Collections.Generic.IReadOnlyList<string>))]
    public sealed partial class AtlasMeshJsonContext : JsonSerializerContext
    {
    }
}
