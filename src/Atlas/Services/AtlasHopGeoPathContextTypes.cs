/*
 * Decides, without any database access, whether a proposed coordinate for one hop of an ordered
 * traceroute fits its neighbouring hops. A proposal is rejected if it lies more than
 * maxContextJumpKm from the midpoint of two located neighbours and its country code matches
 * neither neighbour's. When RTT checks are enabled, it is also rejected if the RTT envelope check
 * fails against a located neighbour whose RTT is known, as is the candidate's own. Every other
 * case accepts.
 */
namespace AlreLio.Atlas.Services;

/// <summary>Ordered traceroute hop geo for spatial context (no database I/O).</summary>
public sealed record AtlasHopGeoPathContextHop(
    string HopIp,
    double? Latitude,
    double? Longitude,
    string? CountryCode,
    double? TraceRttMs
);

/// <summary>Spatial jump and speed-of-light RTT rules for path-context hop geo estimates.</summary>
public static class AtlasHopGeoPathContextValidator
{
    /// <summary>
    /// The checks run in a fixed order: midpoint jump, then the previous-hop RTT, then the next-hop
    /// RTT. The first failure returns false, and reaching the end returns true.
    /// </summary>
    public static bool AcceptsProposedEstimate(
        IReadOnlyList<AtlasHopGeoPathContextHop> orderedHops,
        int candidateIndex,
        double proposedLatitude,
        double proposedLongitude,
        string? proposedCountryCode,
        double maxContextJumpKm,
        double rttPhysicsSlackFactor = 4.0,
        bool rttPhysicsEnabled = true)
    {
        // An empty list or an out-of-range index accepts the estimate instead of throwing.
        if (orderedHops.Count == 0 || candidateIndex < 0 || candidateIndex >= orderedHops.Count)
            return true;

        var prev = candidateIndex > 0 ? orderedHops[candidateIndex - 1] : null;
        var current = orderedHops[candidateIndex];
        var next = candidateIndex < orderedHops.Count - 1 ? orderedHops[candidateIndex + 1] : null;

        // The midpoint rule needs both neighbours with coordinates. At the first or last hop, or
        // when either neighbour lacks coordinates, it is skipped entirely.
        if (prev is { Latitude: { } previousLatitude, Longitude: { } previousLongitude } &&
            next is { Latitude: { } nextLatitude, Longitude: { } nextLongitude })
        {
            // The midpoint is the plain average of the degree values; for example, latitudes 40
            // and 50 give 45.
            var midLatitude = (previousLatitude + nextLatitude) / 2.0;
            var midLongitude = (previousLongitude + nextLongitude) / 2.0;
            var distanceFromMidpointKm = AtlasGeoTriangulationEstimator.HaversineDistanceKm(proposedLatitude, proposedLongitude, midLatitude, midLongitude);
            if (distanceFromMidpointKm > maxContextJumpKm)
            {
                // Codes are trimmed and upper-cased, then compared ordinally, so " de" matches
                // "DE". A far jump is still allowed if the proposed code equals either neighbour's
                // code. A null or blank proposed code always rejects, and a null neighbour code
                // never matches.
                var proposedCc = proposedCountryCode?.Trim().ToUpperInvariant();
                var prevCc = prev.CountryCode?.Trim().ToUpperInvariant();
                var nextCc = next.CountryCode?.Trim().ToUpperInvariant();
                if (string.IsNullOrWhiteSpace(proposedCc) ||
                    (!proposedCc.Equals(prevCc, StringComparison.Ordinal) &&
                     !proposedCc.Equals(nextCc, StringComparison.Ordinal)))
                    return false;
            }
        }

        // When RTT checks are disabled, only the midpoint jump rule can reject.
        if (!rttPhysicsEnabled)
            return true;

        // This check needs the previous hop's coordinates plus both RTTs. The delta is current
        // minus previous and may be zero or negative; ViolatesRttEnvelope decides what that means.
        if (prev is { Latitude: { } prevLat, Longitude: { } prevLon } &&
            current.TraceRttMs is { } currentRtt &&
            prev.TraceRttMs is { } prevRtt)
        {
            var rttDeltaMs = currentRtt - prevRtt;
            if (AtlasHopGeoRttPhysics.ViolatesRttEnvelope(
                    proposedLatitude,
                    proposedLongitude,
                    prevLat,
                    prevLon,
                    rttDeltaMs,
                    rttPhysicsSlackFactor))
                return false;
        }

        // This mirrors the previous-hop check, using next minus current as the delta for the leg
        // toward the following hop.
        if (next is { Latitude: { } nextLat, Longitude: { } nextLon } &&
            current.TraceRttMs is { } curRtt &&
            next.TraceRttMs is { } nextRtt)
        {
            var rttDeltaMs = nextRtt - curRtt;
            if (AtlasHopGeoRttPhysics.ViolatesRttEnvelope(
                    proposedLatitude,
                    proposedLongitude,
                    nextLat,
                    nextLon,
                    rttDeltaMs,
                    rttPhysicsSlackFactor))
                return false;
        }

        return true;
    }
}
