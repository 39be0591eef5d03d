/*
 * Writes structured operator log entries for each stage of hop IP geolocation: mesh RTT refinement
 * attempts, RIPE refine and geo-task starts, the choice between the RTT feasible search area and
 * worldwide discovery, a startup audit of stored estimates against the best-probe disk, and
 * completion. Each logging method takes the caller's ILogger and passes values through named
 * placeholders, so they stay as structured properties instead of being pasted into the text. The
 * three mesh-prior methods forward to their search-area counterparts, so both sets of names emit
 * identical messages. FormatLocation turns an inferred country code into readable text for the
 * completion message.
 */
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services;

/// <summary>Operator logging for hop IP geolocation triangulation.</summary>
internal static class AtlasHopGeoTriangulationOperatorLog
{
    internal static void MeshRttRefinementAttempt(ILogger logger, string hopIp)
    {
        logger.LogInformation("Atlas hop mesh RTT refinement attempt for {HopIp}.", hopIp);
    }

    /// <summary>
    /// Logged at Debug rather than Information because it fires on retries while refinement is
    /// already under way or a RIPE geo task is open.
    /// </summary>
    internal static void MeshRttRefinementInProgressDebug(ILogger logger, string hopIp)
    {
        logger.LogDebug(
            "Atlas hop mesh RTT refinement retry for {HopIp} (refinement already in progress or RIPE geo task open).",
            hopIp);
    }

    internal static void MeshStoredSampleRefinementAttempt(ILogger logger, string hopIp)
    {
        logger.LogDebug("Atlas hop mesh stored-sample refinement attempt for {HopIp}.", hopIp);
    }

    internal static void RipeRefineStarted(ILogger logger, string hopIp)
    {
        logger.LogInformation("Atlas hop RIPE refine for {HopIp}.", hopIp);
    }

    internal static void RipeGeoTaskRefineStarted(ILogger logger, string hopIp, Guid taskId)
    {
        logger.LogInformation("Atlas hop RIPE geo task refine for {HopIp} (task {TaskId}).", hopIp, taskId);
    }

    /// <summary>
    /// The radius uses the F0 format, so a radius of 123.6 is logged as "124 km".
    /// </summary>
    internal static void RipeSkippedDiscoveryUsingSearchArea(
        ILogger logger,
        string hopIp,
        double searchRadiusKm)
    {
        logger.LogInformation(
            "Atlas hop RIPE geo skipped worldwide discovery for {HopIp}: using RTT feasible search area (radius {SearchRadiusKm:F0} km).",
            hopIp,
            searchRadiusKm);
    }

    internal static void RipeSearchAreaFallbackToDiscovery(ILogger logger, string hopIp)
    {
        logger.LogInformation(
            "Atlas hop RIPE geo RTT search area had no catalogue countries for {HopIp}; running worldwide discovery.",
            hopIp);
    }

    /// <summary>
    /// The spread is how far the best stored probe RTT leads the second-best, and it is logged next
    /// to the threshold it was compared with.
    /// </summary>
    internal static void RipeSearchAreaRequiresWorldwideDiscovery(
        ILogger logger,
        string hopIp,
        double spreadMs,
        double thresholdMs)
    {
        logger.LogInformation(
            "Atlas hop RIPE geo running worldwide discovery for {HopIp}: best stored probe RTT is {SpreadMs:F1} ms ahead of the second-best (threshold {ThresholdMs:F1} ms); refinement stays inside the RTT feasible search area.",
            hopIp,
            spreadMs,
            thresholdMs);
    }

    /// <summary>
    /// Forwards to RipeSkippedDiscoveryUsingSearchArea, so the mesh prior radius is logged under
    /// the search-area message.
    /// </summary>
    internal static void RipeSkippedDiscoveryUsingMeshPrior(
        ILogger logger,
        string hopIp,
        double geoRadiusKm)
    {
        RipeSkippedDiscoveryUsingSearchArea(logger, hopIp, geoRadiusKm);
    }

    internal static void RipeMeshPriorFallbackToDiscovery(ILogger logger, string hopIp)
    {
        RipeSearchAreaFallbackToDiscovery(logger, hopIp);
    }

    internal static void RipeMeshPriorSkippedDueToBestProbeSpread(
        ILogger logger,
        string hopIp,
        double spreadMs,
        double thresholdMs)
    {
        RipeSearchAreaRequiresWorldwideDiscovery(logger, hopIp, spreadMs, thresholdMs);
    }

    /// <summary>
    /// Coordinates are logged to four decimals, the RTT to two and the disk radius to whole
    /// kilometres.
    /// </summary>
    internal static void CompleteEstimateOutsideBestProbeDisk(
        ILogger logger,
        string hopIp,
        double storedLatitude,
        double storedLongitude,
        double bestProbeLatitude,
        double bestProbeLongitude,
        double bestProbeRttMs,
        double diskRadiusKm)
    {
        logger.LogInformation(
            "Atlas hop geo startup audit: stored estimate for {HopIp} at {StoredLatitude:F4}, {StoredLongitude:F4} is outside the best-probe RTT disk (observer {ProbeLatitude:F4}, {ProbeLongitude:F4}, RTT {BestProbeRttMs:F2} ms, radius {DiskRadiusKm:F0} km).",
            hopIp,
            storedLatitude,
            storedLongitude,
            bestProbeLatitude,
            bestProbeLongitude,
            bestProbeRttMs,
            diskRadiusKm);
    }

    /// <summary>
    /// probeCount is the number of stored contributors the spread was measured across.
    /// </summary>
    internal static void RipeEnqueueRequiredDueToBestProbeSpread(
        ILogger logger,
        string hopIp,
        double spreadMs,
        double thresholdMs,
        int probeCount)
    {
        logger.LogInformation(
            "Atlas hop geo RIPE enqueue required for {HopIp}: best stored probe RTT is {SpreadMs:F1} ms ahead of the second-best (threshold {ThresholdMs:F1} ms) across {ProbeCount} stored contributor(s).",
            hopIp,
            spreadMs,
            thresholdMs,
            probeCount);
    }

    /// <summary>
    /// The Location placeholder is filled by FormatLocation, so a resolvable code appears as "City,
    /// CountryCode" and not as the raw code.
    /// </summary>
    internal static void Completed(
        ILogger logger,
        string hopIp,
        double latitude,
        double longitude,
        string inferredCountryCode,
        double geoRadiusKm)
    {
        logger.LogInformation(
            "Atlas hop IP triangulation completed for {HopIp}: {Latitude:F4}, {Longitude:F4} ({Location}, radius {GeoRadiusKm:F0} km).",
            hopIp,
            latitude,
            longitude,
            FormatLocation(inferredCountryCode),
            geoRadiusKm);
    }

    /// <summary>
    /// A null, empty or whitespace code gives "unknown". Otherwise the trimmed code is looked up. A
    /// hit with a non-blank City gives "City, CountryCode", using the code from the lookup. Any
    /// other case gives the trimmed code in upper case, so " de " with no city found becomes "DE".
    /// </summary>
    internal static string FormatLocation(string? inferredCountryCode)
    {
        if (string.IsNullOrWhiteSpace(inferredCountryCode))
        {
            return "unknown";
        }

        var normalizedCode = inferredCountryCode.Trim();
        // The lookup gets the trimmed code, so surrounding spaces cannot cause a miss.
        if (AtlasLocationCoordinateLookup.TryResolveCountry(normalizedCode, out var resolved)
            && !string.IsNullOrWhiteSpace(resolved.City))
        {
            return $"{resolved.City}, {resolved.CountryCode}";
        }

        return normalizedCode.ToUpperInvariant();
    }
}
