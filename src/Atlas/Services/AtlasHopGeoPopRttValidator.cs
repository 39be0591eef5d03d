/*
 * Checks whether a hop's registered coordinate fits its RTT relative to the PoP anchors at either
 * end of a path. TryGetPopAnchorViolation splits the path's endpoint RTT at the hop and picks the
 * anchor nearer by RTT. It passes that anchor, the hop coordinate and the RTT budget to
 * AtlasHopGeoRttPhysics.DescribePopRttGeoBandViolation and wraps any band violation in a
 * diagnostics record. ViolatesPopAnchors reduces that result to a boolean.
 */
namespace AlreLio.Atlas.Services;

internal static class AtlasHopGeoPopRttValidator
{
    /// <summary>
    /// Latitude and longitude of a PoP, passed unchanged to the physics check as the anchor point.
    /// </summary>
    internal sealed record PopRttAnchor(double Latitude, double Longitude);

    /// <summary>
    /// Detects hop coordinates that conflict with the source and/or destination PoP anchor of a path.
    /// Returns <see langword="null"/> when there is no geographic conflict.
    /// </summary>
    internal static PopAnchorViolationDiagnostics? TryGetPopAnchorViolation(
        double hopLatitude,
        double hopLongitude,
        PopRttAnchor? sourcePop,
        PopRttAnchor? destinationPop,
        double hopRttMs,
        double? pathEndpointRttMs)
    {
        // Null, zero and negative endpoint RTTs all become 0.0, which makes remainingRttMs 0.0 and
        // so turns off both anchor checks below.
        var endpointRtt = pathEndpointRttMs is > 0 ? pathEndpointRttMs.Value : 0.0;
        // This is the RTT left on the path after the hop, e.g. endpoint 40 ms and hop 10 ms give
        // 30 ms; a hop RTT above the endpoint RTT gives a negative value.
        var remainingRttMs = endpointRtt > 0.0 && hopRttMs >= 0.0
            ? endpointRtt - hopRttMs
            : 0.0;

        // The source is tested only when the hop lies in the RTT half nearer the source: with
        // 40/10 ms, 30 > 10 passes and the budget is the hop's own 10 ms.
        if (sourcePop is not null && hopRttMs > 0.0 && remainingRttMs > hopRttMs)
        {
            var hopLatitudeLocal = hopLatitude;
            var hopLongitudeLocal = hopLongitude;
            var band = AtlasHopGeoRttPhysics.DescribePopRttGeoBandViolation(
                hopLatitudeLocal,
                hopLongitudeLocal,
                sourcePop.Latitude,
                sourcePop.Longitude,
                hopRttMs);
            if (band is not null)
            {
                return new PopAnchorViolationDiagnostics(
                    AnchorKind: "source",
                    AnchorLatitude: sourcePop.Latitude,
                    AnchorLongitude: sourcePop.Longitude,
                    AnchorRttMs: hopRttMs,
                    HopRttMs: hopRttMs,
                    PathEndpointRttMs: endpointRtt,
                    RemainingRttMs: remainingRttMs,
                    RegisteredLatitude: hopLatitudeLocal,
                    RegisteredLongitude: hopLongitudeLocal,
                    BandViolation: band);
            }
        }

        // This cannot hold together with the source condition, so each call tests at most one
        // anchor; endpoint 40 and hop 30 leave a 10 ms budget to the destination, while an exact
        // midpoint (hop 20) tests neither.
        if (destinationPop is not null && remainingRttMs > 0.0 && hopRttMs > remainingRttMs)
        {
            var hopLatitudeLocal = hopLatitude;
            var hopLongitudeLocal = hopLongitude;
            var band = AtlasHopGeoRttPhysics.DescribePopRttGeoBandViolation(
                hopLatitudeLocal,
                hopLongitudeLocal,
                destinationPop.Latitude,
                destinationPop.Longitude,
                remainingRttMs);
            if (band is not null)
            {
                return new PopAnchorViolationDiagnostics(
                    AnchorKind: "destination",
                    AnchorLatitude: destinationPop.Latitude,
                    AnchorLongitude: destinationPop.Longitude,
                    AnchorRttMs: remainingRttMs,
                    HopRttMs: hopRttMs,
                    PathEndpointRttMs: endpointRtt,
                    RemainingRttMs: remainingRttMs,
                    RegisteredLatitude: hopLatitudeLocal,
                    RegisteredLongitude: hopLongitudeLocal,
                    BandViolation: band);
            }
        }

        // Also reached whenever no positive endpoint RTT was given, since both conditions need
        // remainingRttMs above zero.
        return null;
    }

    /// <summary>
    /// AnchorRttMs is the budget actually passed to the physics check: the hop RTT for the source,
    /// the remaining RTT for the destination.
    /// </summary>
    internal sealed record PopAnchorViolationDiagnostics(
        string AnchorKind,
        double AnchorLatitude,
        double AnchorLongitude,
        double AnchorRttMs,
        double HopRttMs,
        double PathEndpointRttMs,
        double RemainingRttMs,
        double RegisteredLatitude,
        double RegisteredLongitude,
        AtlasHopGeoRttPhysics.PopRttGeoBandViolation BandViolation);

    /// <summary>
    /// Returns true when the responding hop coordinate breaks the geometric limits implied by the
    /// source or destination PoP anchor and the measured RTTs. The destination anchor is only
    /// checked when <paramref name="pathEndpointRttMs"/> is supplied.
    /// </summary>
    internal static bool ViolatesPopAnchors(
        double hopLatitude,
        double hopLongitude,
        PopRttAnchor? sourcePop,
        PopRttAnchor? destinationPop,
        double hopRttMs,
        double? pathEndpointRttMs)
    {
        // Any non-null diagnostics counts as a violation, and its details are dropped.
        return TryGetPopAnchorViolation(
            hopLatitude,
            hopLongitude,
            sourcePop,
            destinationPop,
            hopRttMs,
            pathEndpointRttMs) is not null;
    }
}
