/*
 * Defines the dashboard trend record, with tone and direction serialized under explicit camelCase
 * JSON names.
 */
using System.Text.Json.Serialization;

namespace AlreLio.Api.Endpoints.Management;

public sealed record PkiDashboardTrendResponse(
    string Label,
    [property: JsonPropertyName("toneKind")] string ToneKind,
    [property: JsonPropertyName("directionKind")] string DirectionKind);
