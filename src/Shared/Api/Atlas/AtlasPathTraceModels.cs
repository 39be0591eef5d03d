/*
 * Defines the responses for path views between two agents or two PoPs, each built from endpoint
 * descriptions, an outbound and a return trace made of ordered hops, and warnings. Other models
 * list past trace runs between PoPs, give a hop device's addresses, hostnames and geolocation, and
 * return the id of a new trace request.
 */
using System.Text.Json.Serialization;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Shared.Api.Atlas;

public sealed class AtlasPathAgentResponse
{
    public Guid Id { get; init; }

    public required string Name { get; init; }

    public double? EffectiveLatitude { get; init; }

    public double? EffectiveLongitude { get; init; }

    public Guid? IdAtlasPop { get; init; }

    public AtlasPopConfidenceKind? PopConfidenceKind { get; init; }
}

public sealed class AtlasPathBetweenResponse
{
    /// <summary>
    /// null! only silences the nullable warning; an instance built without setting FromAgent,
    /// ToAgent, Outbound or Return holds null there, so the code building the response must fill
    /// all four.
    /// </summary>
    public AtlasPathEndpointResponse FromAgent { get; init; } = null!;

    public AtlasPathEndpointResponse ToAgent { get; init; } = null!;

    public AtlasPathTraceResponse Outbound { get; init; } = null!;

    public AtlasPathTraceResponse Return { get; init; } = null!;

    /// <summary>
    /// Empty by default, so a path with nothing to flag serializes an empty list.
    /// </summary>
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

public sealed class AtlasPathBetweenPopsResponse
{
    public AtlasPathPopEndpointResponse FromPop { get; init; } = null!;

    public AtlasPathPopEndpointResponse ToPop { get; init; } = null!;

    /// <summary>
    /// The agent endpoints sit next to the PoP endpoints and, like them, start as null! and must be
    /// set.
    /// </summary>
    public AtlasPathEndpointResponse FromAgent { get; init; } = null!;

    public AtlasPathEndpointResponse ToAgent { get; init; } = null!;

    public AtlasPathTraceResponse Outbound { get; init; } = null!;

    public AtlasPathTraceResponse Return { get; init; } = null!;

    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}

public sealed class AtlasPathBetweenPopsTraceRunListItemResponse
{
    public Guid? SourceAgentId { get; init; }

    public Guid? TargetAgentId { get; init; }

    /// <summary>
    /// Read and written through AtlasUtcDateTimeJsonConverter instead of the default DateTime
    /// handling; AtlasPathTraceResponse.CapturedAtUtc has no such attribute.
    /// </summary>
    [JsonConverter(typeof(AtlasUtcDateTimeJsonConverter))]
    public DateTime CapturedAtUtc { get; init; }

    /// <summary>
    /// Each outbound and return field is nullable on its own, so a run row can describe one
    /// direction while the other is absent.
    /// </summary>
    public Guid? OutboundTraceId { get; init; }

    public Guid? ReturnTraceId { get; init; }

    public AtlasProbeStatusKind? OutboundStatusKind { get; init; }

    public AtlasProbeStatusKind? ReturnStatusKind { get; init; }

    public double? OutboundRttMs { get; init; }

    public double? ReturnRttMs { get; init; }

    public double? OutboundLossPercent { get; init; }

    public double? ReturnLossPercent { get; init; }

    public int? OutboundHopCount { get; init; }

    public int? ReturnHopCount { get; init; }

    public Guid? PathRoundId { get; init; }
}

public sealed class AtlasPathPopEndpointResponse
{
    public Guid Id { get; init; }

    public required string Name { get; init; }

    public double? Latitude { get; init; }

    public double? Longitude { get; init; }

    /// <summary>
    /// Unlike the coordinates, this is non-nullable, so it is always present in the serialized
    /// endpoint.
    /// </summary>
    public Guid RepresentativeAgentId { get; init; }

    public string? PublicEgressIpv4 { get; init; }
}

public sealed class AtlasPathEndpointResponse
{
    public Guid Id { get; init; }

    public required string Name { get; init; }

    public double? Latitude { get; init; }

    public double? Longitude { get; init; }

    public AtlasPopConfidenceKind? ConfidenceKind { get; init; }
}

public sealed class AtlasPathTraceResponse
{
    public Guid? TraceId { get; init; }

    public DateTime? CapturedAtUtc { get; init; }

    /// <summary>
    /// Non-nullable while TraceId and CapturedAtUtc are nullable, so a trace side with no capture
    /// still reports a status.
    /// </summary>
    public AtlasProbeStatusKind StatusKind { get; init; }

    public double? LossPercent { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a trace without hops yields an empty list, not null.
    /// </summary>
    public IReadOnlyList<AtlasPathHopResponse> Hops { get; init; } = Array.Empty<AtlasPathHopResponse>();
}

public sealed class AtlasPathHopResponse
{
    public int HopIndex { get; init; }

    public required string HopIp { get; init; }

    public string? CanonicalHopIp { get; init; }

    public string? Hostname { get; init; }

    public double? Latitude { get; init; }

    public double? Longitude { get; init; }

    public string? City { get; init; }

    public string? CountryCode { get; init; }

    public AtlasCarrierKind? CarrierKind { get; init; }

    /// <summary>
    /// Non-nullable, unlike the geolocation fields above, so every hop reports a refinement status
    /// even when it has no coordinates.
    /// </summary>
    public AtlasHopRefinementStatusKind RefinementStatusKind { get; init; }

    public double? RttMs { get; init; }

    public double? LossPercent { get; init; }

    public int RefinementSampleCount { get; init; }
}

public sealed class AtlasHopDeviceDetailResponse
{
    public Guid DeviceId { get; init; }

    public required string CanonicalHopIp { get; init; }

    public AtlasHopDeviceGeolocationResponse? Geolocation { get; init; }

    /// <summary>
    /// HopIps and Hostnames default to empty arrays, so a device with none serializes empty lists,
    /// while Geolocation stays null when not given.
    /// </summary>
    public IReadOnlyList<string> HopIps { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Hostnames { get; init; } = Array.Empty<string>();
}

public sealed class AtlasHopDeviceGeolocationResponse
{
    public double? Latitude { get; init; }

    public double? Longitude { get; init; }

    public string? City { get; init; }

    public string? CountryCode { get; init; }

    public AtlasHopRefinementStatusKind RefinementStatusKind { get; init; }

    public double? GeoRadiusKm { get; init; }

    public int SampleCount { get; init; }

    public int? Asn { get; init; }

    public AtlasCarrierKind? CarrierKind { get; init; }

    public DateTime? ResolvedAtUtc { get; init; }
}

public sealed class AtlasPathTraceRequestResponse
{
    public required Guid TraceRequestId { get; init; }
}
