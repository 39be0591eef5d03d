/*
 * Turns RIPE ping samples into triangulation RTT rows, one method for a traceroute hop IP target
 * and one for a PoP target. Both apply the same filter: a sample is kept only if it succeeded, has
 * a positive RTT, and its probe id appears in the landmark map supplied by the caller. All rows
 * from one call share one timestamp and target and are tagged "ripe" and "success". Hop rows carry
 * the hop geo id, while PoP rows carry the agent id and put the trimmed IP on the target.
 */
using AlreLio.Atlas.Ripe;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Builds canonical RIPE triangulation rows (<see cref="AtlasTriangulationRttSampleRow"/>) from trace-hop ping fan-out
/// so SQL ingest can share one contract with Rust mesh votes. Mesh landmark ids must be supplied by the caller after
/// resolving probe ids via catalog ingestion.
/// </summary>
internal static class AtlasTriangulationRttSampleRowBuilder
{
    /// <summary>
    /// Maps successful RIPE measurements for a trace-hop IP to landmark-scoped triangulation rows.
    /// </summary>
    internal static IReadOnlyList<AtlasTriangulationRttSampleRow> FromRipeHopSamples(
        string targetIp,
        Guid? idAtlasTracerouteHopGeo,
        Guid? idAtlasRipeMeasurement,
        IReadOnlyList<RipeAtlasProbePingSample> samples,
        IReadOnlyDictionary<int, Guid> landmarkIdByProbeId,
        DateTime? measuredAtUtc = null)
    {
        // A blank IP or an empty sample list gives an empty array.
        if (string.IsNullOrWhiteSpace(targetIp) || samples.Count == 0)
        {
            return Array.Empty<AtlasTriangulationRttSampleRow>();
        }

        // One timestamp is taken for the whole call, defaulting to the current UTC time, so every
        // row from a call has the same time.
        DateTime timestamp = measuredAtUtc ?? DateTime.UtcNow;
        // The IP is trimmed once here, and the same target is reused for every row.
        AtlasTriangulationTarget target = AtlasTriangulationTarget.ForTracerouteHop(targetIp.Trim());
        List<AtlasTriangulationRttSampleRow> rows = new();

        foreach (RipeAtlasProbePingSample sample in samples)
        {
            // The pattern rejects a null RTT. For example, a successful sample with RttMs 0 or
            // null is dropped, while 12.5 is kept.
            if (!sample.Success || sample.RttMs is not { } rttMs || rttMs <= 0)
            {
                continue;
            }

            // Samples whose probe has no landmark are dropped silently, so the result can be
            // shorter than the input or empty.
            if (!landmarkIdByProbeId.TryGetValue(sample.ProbeId, out Guid landmarkId))
            {
                continue;
            }

            rows.Add(new AtlasTriangulationRttSampleRow
            {
                TimestampUtc = timestamp,
                Target = target,
                ProbeSourceKind = "ripe",
                LandmarkId = landmarkId,
                RttMs = rttMs,
                StatusKind = "success",
                IdAtlasTracerouteHopGeo = idAtlasTracerouteHopGeo,
                IdAtlasRipeMeasurement = idAtlasRipeMeasurement
            });
        }

        return rows;
    }

    /// <summary>
    /// Same as <see cref="FromRipeHopSamples"/> but for PoP self-target measurements (<c>IdAtlasPop</c> + catalog landmark per probe).
    /// </summary>
    internal static IReadOnlyList<AtlasTriangulationRttSampleRow> FromRipePopSamples(
        Guid idAtlasPop,
        Guid idAgent,
        string targetIp,
        Guid? idAtlasRipeMeasurement,
        IReadOnlyList<RipeAtlasProbePingSample> samples,
        IReadOnlyDictionary<int, Guid> landmarkIdByProbeId,
        DateTime? measuredAtUtc = null)
    {
        // An empty PoP id also gives an empty array.
        if (idAtlasPop == Guid.Empty || string.IsNullOrWhiteSpace(targetIp) || samples.Count == 0)
        {
            return Array.Empty<AtlasTriangulationRttSampleRow>();
        }

        DateTime timestamp = measuredAtUtc ?? DateTime.UtcNow;
        // The target is keyed by the PoP id; the trimmed IP is added to each row's copy through a
        // with expression.
        AtlasTriangulationTarget target = AtlasTriangulationTarget.ForPop(idAtlasPop);
        List<AtlasTriangulationRttSampleRow> rows = new();

        foreach (RipeAtlasProbePingSample sample in samples)
        {
            if (!sample.Success || sample.RttMs is not { } rttMs || rttMs <= 0)
            {
                continue;
            }

            if (!landmarkIdByProbeId.TryGetValue(sample.ProbeId, out Guid landmarkId))
            {
                continue;
            }

            // Unlike hop rows, these rows set SourceAgentId and leave the hop geo id unset.
            rows.Add(new AtlasTriangulationRttSampleRow
            {
                TimestampUtc = timestamp,
                Target = target with { TargetIp = targetIp.Trim() },
                ProbeSourceKind = "ripe",
                LandmarkId = landmarkId,
                SourceAgentId = idAgent,
                RttMs = rttMs,
                StatusKind = "success",
                IdAtlasRipeMeasurement = idAtlasRipeMeasurement
            });
        }

        return rows;
    }
}
