/*
 * Turns one source agent's batch of probe results into ClickHouse inserts and into triangulation
 * RTT sample rows. Each insert method builds a single multi-row INSERT … VALUES statement from
 * literals made by AtlasClickHouseSqlLiterals, then runs it on the caller's connection; when
 * nothing qualifies, no command is sent. TryBuildPathTraceLeg decides what counts as a path-trace
 * leg, and three places rely on it: leg inserts, leg RTT rows and the mesh-agent filter.
 * BuildAllRttRows joins the outputs of the row builders, each of which picks its own kind of
 * result. The class holds no state, so methods can be called in any order.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using ClickHouse.Client.ADO;
using AlreLio.Atlas.Services;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.ClickHouse;

/// <summary>
/// Has no fields; every method works only from its arguments and the connection handed to it.
/// </summary>
internal static class AtlasClickHouseBulkInserter
{
    /// <summary>
    /// Writes one atlas_probe_result row per result, in list order. The sourceAgentId argument
    /// fills source_agent_id for every row, and items carry no source of their own.
    /// </summary>
    internal static async Task InsertProbeResultsAsync(
        ClickHouseConnection conn,
        Guid sourceAgentId,
        IReadOnlyList<AtlasProbeResultItem> results,
        CancellationToken cancellationToken)
    {
        // A VALUES clause with no tuples would not be a valid statement, so an empty list returns
        // before the connection is touched.
        if (results.Count == 0)
        {
            return;
        }

        var sb = new StringBuilder();
        // The column order in this header must match the order of the appends below. Adding a
        // column means changing both places.
        sb.Append("""
INSERT INTO atlas_probe_result (
    timestamp, source_agent_id, target_agent_id, target_host,
    protocol_kind, ip_version_kind, status_kind,
    rtt_ms, loss_percent, error_phase_kind, path_hash, asn_path, trace_id, test_key)
VALUES
""");
        for (int i = 0; i < results.Count; i++)
        {
            // Tuples are joined by commas with none before the first, so three results produce
            // (…),(…),(…).
            if (i > 0)
            {
                sb.Append(',');
            }

            AtlasProbeResultItem item = results[i];
            sb.Append('(');
            sb.Append(AtlasClickHouseSqlLiterals.DateTime64Utc(item.TimestampUtc)).Append(',');
            sb.Append(AtlasClickHouseSqlLiterals.Uuid(sourceAgentId)).Append(',');
            sb.Append(AtlasClickHouseSqlLiterals.NullableUuid(item.TargetAgentId)).Append(',');
            sb.Append(AtlasClickHouseSqlLiterals.StringLiteral(item.TargetHost)).Append(',');
            // Enum kinds go through AtlasProbeKindLabels and are stored as quoted text labels, not
            // as numbers.
            sb.Append(AtlasClickHouseSqlLiterals.StringLiteral(AtlasProbeKindLabels.Protocol(item.ProtocolKind))).Append(',');
            sb.Append(AtlasClickHouseSqlLiterals.StringLiteral(AtlasProbeKindLabels.IpVersion(item.IpVersionKind))).Append(',');
            sb.Append(AtlasClickHouseSqlLiterals.StringLiteral(AtlasProbeKindLabels.Status(item.StatusKind))).Append(',');
            sb.Append(AtlasClickHouseSqlLiterals.NullableFloat64(item.RttMs)).Append(',');
            sb.Append(AtlasClickHouseSqlLiterals.NullableFloat64(item.LossPercent)).Append(',');
            sb.Append(AtlasClickHouseSqlLiterals.StringLiteral(item.ErrorPhaseKind)).Append(',');
            sb.Append(AtlasClickHouseSqlLiterals.StringLiteral(item.PathHash)).Append(',');
            sb.Append(AtlasClickHouseSqlLiterals.StringLiteral(item.AsnPath)).Append(',');
            sb.Append(AtlasClickHouseSqlLiterals.NullableUuid(item.TraceId)).Append(',');
            sb.Append(AtlasClickHouseSqlLiterals.StringLiteral(item.TestKey));
            sb.Append(')');
        }

        // await using disposes the command once it has run. The connection belongs to the caller
        // and is left as it is.
        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = sb.ToString();
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes atlas_path_trace_leg rows for results that pass the same checks TryBuildPathTraceLeg
    /// applies. Results that fail are counted by reason and dropped.
    /// </summary>
    internal static async Task InsertPathTraceLegsAsync(
        ClickHouseConnection conn,
        Guid sourceAgentId,
        IReadOnlyList<AtlasProbeResultItem> results,
        CancellationToken cancellationToken)
    {
        var legRows = new List<AtlasProbeResultItem>();
        var skippedNoTraceId = 0;
        var skippedNoTargetAgent = 0;
        var skippedUnknownDirection = 0;
        var skippedNonTraceroute = 0;

        foreach (AtlasProbeResultItem item in results)
        {
            // The checks run in this order: not a traceroute, trace id missing, target agent
            // missing, direction unresolvable. Each result is counted under the first check it
            // fails.
            if (item.ProtocolKind != AtlasProtocolKind.Traceroute)
            {
                skippedNonTraceroute++;
                continue;
            }

            // A Guid.Empty trace id is treated the same as a missing one.
            if (item.TraceId is not { } traceId || traceId == Guid.Empty)
            {
                skippedNoTraceId++;
                continue;
            }

            if (item.TargetAgentId is not { } targetAgentId || targetAgentId == Guid.Empty)
            {
                skippedNoTargetAgent++;
                continue;
            }

            if (!TryBuildPathTraceLeg(item, out _))
            {
                skippedUnknownDirection++;
                continue;
            }

            if (TryBuildPathTraceLeg(item, out _))
            {
                legRows.Add(item);
            }
        }

        // When no result qualifies, no statement is built, for the same reason as the empty check
        // in InsertProbeResultsAsync.
        if (legRows.Count == 0)
        {
            return;
        }

        var sb = new StringBuilder();
        sb.Append("""
INSERT INTO atlas_path_trace_leg (
    captured_at, source_agent_id, target_agent_id, direction_kind,
    trace_id, max_rtt_ms, status_kind, loss_percent, test_key, path_round_id)
VALUES
""");

        for (int i = 0; i < legRows.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }

            AtlasProbeResultItem item = legRows[i];
            // The leg is built again here to get its values. Every item in legRows already passed
            // this check, so leg is filled.
            TryBuildPathTraceLeg(item, out PathTraceLegInsert leg);
            sb.Append(BuildPathTraceLegInsertTuple(sourceAgentId, item, leg));
        }

        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = sb.ToString();
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false and a default leg unless the result is a traceroute with a non-empty trace id,
    /// a non-empty target agent and a resolvable direction. The RTT and loss come from
    /// AtlasTracerouteRtt and may be null even when this returns true.
    /// </summary>
    internal static bool TryBuildPathTraceLeg(
        AtlasProbeResultItem result,
        out PathTraceLegInsert leg)
    {
        leg = default;
        if (result.ProtocolKind != AtlasProtocolKind.Traceroute ||
            result.TraceId is not { } directedTraceId ||
            directedTraceId == Guid.Empty ||
            result.TargetAgentId is not { } directedTargetId ||
            directedTargetId == Guid.Empty)
        {
            return false;
        }

        // A traceroute whose direction can't be resolved is not a leg, even when both ids are
        // present.
        if (ResolvePathDirectionLabel(result) is not { } directionLabel)
        {
            return false;
        }

        leg = new PathTraceLegInsert(
            directionLabel,
            AtlasTracerouteRtt.ResolvePathTraceLegRttMs(result),
            AtlasTracerouteRtt.ResolvePathTraceLegLossPercent(result));
        return true;
    }

    /// <summary>
    /// An explicit PathDirectionKind wins. Otherwise the TestKey suffix decides, matched ordinally
    /// and case-sensitively: "k:return" gives "return", while "k:Return" or a key with no suffix
    /// gives null.
    /// </summary>
    private static string? ResolvePathDirectionLabel(AtlasProbeResultItem result)
    {
        if (result.PathDirectionKind is AtlasPathDirectionKind.Return)
        {
            return "return";
        }

        if (result.PathDirectionKind is AtlasPathDirectionKind.Outbound)
        {
            return "outbound";
        }

        if (result.TestKey.EndsWith(":return", StringComparison.Ordinal))
        {
            return "return";
        }

        if (result.TestKey.EndsWith(":outbound", StringComparison.Ordinal))
        {
            return "outbound";
        }

        return null;
    }

    /// <summary>
    /// Concatenates pop, hop-refinement, mesh-agent and path-leg rows, then per-hop rows for each
    /// traceroute in input order. A single traceroute with hops can therefore add both a leg row
    /// and several hop rows.
    /// </summary>
    internal static IReadOnlyList<AtlasTriangulationRttSampleRow> BuildAllRttRows(
        Guid sourceAgentId,
        Guid? idAtlasPop,
        IReadOnlyList<AtlasProbeResultItem> results)
    {
        var rows = new List<AtlasTriangulationRttSampleRow>();
        rows.AddRange(BuildPopTriangulationRttRows(sourceAgentId, idAtlasPop, results));
        rows.AddRange(BuildHopRefinementRttRows(sourceAgentId, results));
        rows.AddRange(BuildMeshAgentRttRows(sourceAgentId, results));
        rows.AddRange(BuildPathTraceLegRttRows(sourceAgentId, results));
        foreach (AtlasProbeResultItem result in results.Where(static r => r.ProtocolKind == AtlasProtocolKind.Traceroute))
        {
            // BuildPathTraceHopRttRows handles empty hop lists itself. This guard only skips the
            // call.
            if (result.Hops is { Count: > 0 })
            {
                rows.AddRange(BuildPathTraceHopRttRows(sourceAgentId, result));
            }
        }

        return rows;
    }

    /// <summary>
    /// Makes one row per triangulation sample that has a landmark id parsable from its TestKey and
    /// a positive RTT.
    /// </summary>
    internal static IReadOnlyList<AtlasTriangulationRttSampleRow> BuildPopTriangulationRttRows(
        Guid sourceAgentId,
        Guid? idAtlasPop,
        IReadOnlyList<AtlasProbeResultItem> results)
    {
        var rows = new List<AtlasTriangulationRttSampleRow>();
        // When idAtlasPop is present and non-empty, the fallback target names that pop. Otherwise
        // the target has only the Pop kind and no id.
        AtlasTriangulationTarget popTarget = idAtlasPop is { } popId && popId != Guid.Empty
            ? AtlasTriangulationTarget.ForPop(popId)
            : new AtlasTriangulationTarget(AtlasTriangulationTargetKind.Pop);

        foreach (AtlasProbeResultItem item in results)
        {
            if (!AtlasGeoTriangulationEstimator.IsTriangulationSample(item))
            {
                continue;
            }

            // A TestKey that does not parse as a landmark id drops the sample silently.
            if (!AtlasGeoTriangulationEstimator.TryParseLandmarkId(item.TestKey, out Guid landmarkId))
            {
                continue;
            }

            // A null, zero or negative RTT is not a usable distance sample, so the result is
            // skipped.
            if (item.RttMs is not { } rttMs || rttMs <= 0)
            {
                continue;
            }

            string? anycastTargetIp = NormalizeLandmarkTargetIp(item.TargetHost);
            // When the target host passes the public IPv4 check, the target keeps that IP and
            // idAtlasPop exactly as given. The fallback popTarget, by contrast, leaves out an
            // empty id.
            AtlasTriangulationTarget target = anycastTargetIp is not null
                ? new AtlasTriangulationTarget(AtlasTriangulationTargetKind.Pop, idAtlasPop, null, anycastTargetIp)
                : popTarget;

            rows.Add(new AtlasTriangulationRttSampleRow
            {
                TimestampUtc = item.TimestampUtc,
                Target = target,
                ProbeSourceKind = "mesh",
                LandmarkId = landmarkId,
                SourceAgentId = sourceAgentId,
                RttMs = item.RttMs.Value,
                StatusKind = AtlasProbeKindLabels.Status(item.StatusKind),
                TestKey = item.TestKey,
                ProtocolKind = AtlasProbeKindLabels.Protocol(item.ProtocolKind),
            });
        }

        return rows;
    }

    /// <summary>
    /// Returns the trimmed host only when the public-routable IPv4 check accepts it. A null, blank
    /// or rejected host gives null, which sends the caller to the plain pop target. A padded
    /// accepted address comes back without its spaces.
    /// </summary>
    private static string? NormalizeLandmarkTargetIp(string? targetHost)
    {
        if (string.IsNullOrWhiteSpace(targetHost))
        {
            return null;
        }

        string normalized = targetHost.Trim();
        return AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4(normalized)
            ? normalized
            : null;
    }

    /// <summary>
    /// Makes rows targeting the hop IP parsed from the TestKey of each hop-refinement sample.
    /// Samples whose key won't parse, or whose RTT isn't positive, are dropped.
    /// </summary>
    internal static IReadOnlyList<AtlasTriangulationRttSampleRow> BuildHopRefinementRttRows(
        Guid sourceAgentId,
        IReadOnlyList<AtlasProbeResultItem> results)
    {
        var rows = new List<AtlasTriangulationRttSampleRow>();
        foreach (AtlasProbeResultItem item in results)
        {
            if (!AtlasRttTriangulationAdapters.IsHopRefinementSample(item))
            {
                continue;
            }

            if (!AtlasRttTriangulationAdapters.TryParseHopIp(item.TestKey, out string hopIp))
            {
                continue;
            }

            if (item.RttMs is not { } rttMs || rttMs <= 0)
            {
                continue;
            }

            rows.Add(new AtlasTriangulationRttSampleRow
            {
                TimestampUtc = item.TimestampUtc,
                Target = AtlasTriangulationTarget.ForTracerouteHop(hopIp),
                ProbeSourceKind = "mesh",
                SourceAgentId = sourceAgentId,
                RttMs = item.RttMs.Value,
                StatusKind = AtlasProbeKindLabels.Status(item.StatusKind),
                TestKey = item.TestKey,
                ProtocolKind = AtlasProbeKindLabels.Protocol(item.ProtocolKind),
            });
        }

        return rows;
    }

    /// <summary>
    /// Makes one row per hop of a single traceroute, keeping only hops whose IP passes the public
    /// IPv4 check and whose RTT is positive. Rows take their timestamp, TestKey and TraceId from
    /// the parent result, and their status is always "success".
    /// </summary>
    internal static IReadOnlyList<AtlasTriangulationRttSampleRow> BuildPathTraceHopRttRows(
        Guid sourceAgentId,
        AtlasProbeResultItem result)
    {
        if (result.Hops is null || result.Hops.Count == 0)
        {
            return Array.Empty<AtlasTriangulationRttSampleRow>();
        }

        var rows = new List<AtlasTriangulationRttSampleRow>();
        foreach (AtlasTracerouteHopItem hop in result.Hops)
        {
            if (!AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4(hop.HopIp))
            {
                continue;
            }

            if (hop.RttMs is not { } hopRttMs || hopRttMs <= 0)
            {
                continue;
            }

            rows.Add(new AtlasTriangulationRttSampleRow
            {
                TimestampUtc = result.TimestampUtc,
                Target = AtlasTriangulationTarget.ForTracerouteHop(hop.HopIp),
                ProbeSourceKind = "mesh",
                SourceAgentId = sourceAgentId,
                RttMs = hopRttMs,
                StatusKind = "success",
                TestKey = result.TestKey,
                ProtocolKind = AtlasProbeKindLabels.Protocol(result.ProtocolKind),
                TraceId = result.TraceId,
                HopIndex = hop.HopIndex,
                DirectionKind = result.PathDirectionKind is { } direction
                    ? DirectionLabel(direction)
                    : ResolvePathDirectionLabel(result)!,
            });
        }

        return rows;
    }

    /// <summary>
    /// Makes agent-to-agent RTT rows only for results no other builder claims: triangulation
    /// samples, hop-refinement samples, traceroutes and path legs are all skipped. This keeps
    /// BuildAllRttRows from emitting two rows for one result.
    /// </summary>
    internal static IReadOnlyList<AtlasTriangulationRttSampleRow> BuildMeshAgentRttRows(
        Guid sourceAgentId,
        IReadOnlyList<AtlasProbeResultItem> results)
    {
        var rows = new List<AtlasTriangulationRttSampleRow>();
        foreach (AtlasProbeResultItem item in results)
        {
            if (AtlasGeoTriangulationEstimator.IsTriangulationSample(item))
            {
                continue;
            }

            if (AtlasRttTriangulationAdapters.IsHopRefinementSample(item))
            {
                continue;
            }

            if (item.ProtocolKind == AtlasProtocolKind.Traceroute)
            {
                continue;
            }

            if (TryBuildPathTraceLeg(item, out _))
            {
                continue;
            }

            // Without a non-empty target agent there is no agent to attach the RTT to.
            if (item.TargetAgentId is not { } targetAgentId || targetAgentId == Guid.Empty)
            {
                continue;
            }

            if (item.RttMs is not { } rttMs || rttMs <= 0)
            {
                continue;
            }

            rows.Add(new AtlasTriangulationRttSampleRow
            {
                TimestampUtc = item.TimestampUtc,
                Target = AtlasTriangulationTarget.ForAgent(targetAgentId),
                ProbeSourceKind = "mesh",
                SourceAgentId = sourceAgentId,
                RttMs = item.RttMs.Value,
                StatusKind = AtlasProbeKindLabels.Status(item.StatusKind),
                TestKey = item.TestKey,
                ProtocolKind = AtlasProbeKindLabels.Protocol(item.ProtocolKind),
            });
        }

        return rows;
    }

    /// <summary>
    /// Makes agent-targeted rows for path-trace legs. The RTT comes from the leg's MaxRttMs, not
    /// the result's own RttMs, and the row is tagged with the trace id and the leg direction.
    /// </summary>
    internal static IReadOnlyList<AtlasTriangulationRttSampleRow> BuildPathTraceLegRttRows(
        Guid sourceAgentId,
        IReadOnlyList<AtlasProbeResultItem> results)
    {
        var rows = new List<AtlasTriangulationRttSampleRow>();
        foreach (AtlasProbeResultItem item in results)
        {
            if (!TryBuildPathTraceLeg(item, out PathTraceLegInsert leg))
            {
                continue;
            }

            // TryBuildPathTraceLeg has already required this id. The check is repeated here to
            // bind targetAgentId for the row.
            if (item.TargetAgentId is not { } targetAgentId || targetAgentId == Guid.Empty)
            {
                continue;
            }

            // A leg whose computed RTT is null, zero or negative adds no row.
            if (leg.MaxRttMs is not { } rttMs || rttMs <= 0)
            {
                continue;
            }

            rows.Add(new AtlasTriangulationRttSampleRow
            {
                TimestampUtc = item.TimestampUtc,
                Target = AtlasTriangulationTarget.ForAgent(targetAgentId),
                ProbeSourceKind = "mesh",
                SourceAgentId = sourceAgentId,
                RttMs = rttMs,
                StatusKind = AtlasProbeKindLabels.Status(item.StatusKind),
                TestKey = item.TestKey,
                ProtocolKind = AtlasProbeKindLabels.Protocol(item.ProtocolKind),
                TraceId = item.TraceId,
                DirectionKind = leg.DirectionLabel,
            });
        }

        return rows;
    }

    /// <summary>
    /// Writes every hop of one traceroute, private and zero-RTT hops included, unlike
    /// BuildPathTraceHopRttRows. A null TraceId returns quietly. An empty TraceId passes this
    /// guard, but the tuple builder then throws ArgumentException before any SQL is sent.
    /// </summary>
    internal static async Task InsertTracerouteHopsAsync(
        ClickHouseConnection conn,
        Guid sourceAgentId,
        AtlasProbeResultItem result,
        CancellationToken cancellationToken)
    {
        if (result.Hops is null || result.Hops.Count == 0 || result.TraceId is null)
        {
            return;
        }

        var sb = new StringBuilder();
        sb.Append("""
INSERT INTO atlas_traceroute_hop (
    timestamp, source_agent_id, trace_id, hop_index, hop_ip,
    rtt_ms, loss_percent, asn, target_agent_id, direction_kind, reverse_hostname, test_key)
VALUES
""");

        for (int i = 0; i < result.Hops.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }

            AtlasTracerouteHopItem hop = result.Hops[i];
            sb.Append(BuildTracerouteHopInsertTuple(sourceAgentId, result, hop));
        }

        await using DbCommand cmd = conn.CreateCommand();
        cmd.CommandText = sb.ToString();
        await cmd.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Formats one parenthesised tuple whose values follow the atlas_path_trace_leg column order in
    /// InsertPathTraceLegsAsync. It throws ArgumentException when the trace id or the target agent
    /// is missing or empty.
    /// </summary>
    internal static string BuildPathTraceLegInsertTuple(
        Guid sourceAgentId,
        AtlasProbeResultItem result,
        PathTraceLegInsert leg)
    {
        if (result.TraceId is not { } legTraceId || legTraceId == Guid.Empty)
        {
            throw new ArgumentException("trace id is required for path trace leg insert", nameof(result));
        }

        if (result.TargetAgentId is not { } targetAgentId || targetAgentId == Guid.Empty)
        {
            throw new ArgumentException("target agent id is required for path trace leg insert", nameof(result));
        }

        var sb = new StringBuilder();
        sb.Append('(');
        sb.Append(AtlasClickHouseSqlLiterals.DateTime64Utc(result.TimestampUtc)).Append(',');
        sb.Append(AtlasClickHouseSqlLiterals.Uuid(sourceAgentId)).Append(',');
        sb.Append(AtlasClickHouseSqlLiterals.Uuid(targetAgentId)).Append(',');
        sb.Append(AtlasClickHouseSqlLiterals.StringLiteral(leg.DirectionLabel)).Append(',');
        sb.Append(AtlasClickHouseSqlLiterals.Uuid(legTraceId)).Append(',');
        sb.Append(AtlasClickHouseSqlLiterals.NullableFloat64(leg.MaxRttMs)).Append(',');
        sb.Append(AtlasClickHouseSqlLiterals.StringLiteral(AtlasProbeKindLabels.Status(result.StatusKind))).Append(',');
        sb.Append(AtlasClickHouseSqlLiterals.NullableFloat64(leg.LossPercent)).Append(',');
        sb.Append(AtlasClickHouseSqlLiterals.StringLiteral(result.TestKey)).Append(',');
        // A missing PathRoundId is written as the all-zero UUID, so path_round_id always gets a
        // UUID value.
        sb.Append(AtlasClickHouseSqlLiterals.Uuid(result.PathRoundId ?? Guid.Empty));
        sb.Append(')');
        return sb.ToString();
    }

    /// <summary>
    /// Formats one atlas_traceroute_hop tuple, with columns in the order of the header in
    /// InsertTracerouteHopsAsync. A missing or empty trace id throws ArgumentException.
    /// </summary>
    internal static string BuildTracerouteHopInsertTuple(
        Guid sourceAgentId,
        AtlasProbeResultItem result,
        AtlasTracerouteHopItem hop)
    {
        if (result.TraceId is not { } traceId || traceId == Guid.Empty)
        {
            throw new ArgumentException("trace id is required for traceroute hop insert", nameof(result));
        }

        var sb = new StringBuilder();
        sb.Append('(');
        sb.Append(AtlasClickHouseSqlLiterals.DateTime64Utc(result.TimestampUtc)).Append(',');
        sb.Append(AtlasClickHouseSqlLiterals.Uuid(sourceAgentId)).Append(',');
        sb.Append(AtlasClickHouseSqlLiterals.Uuid(traceId)).Append(',');
        // HopIndex is formatted with the invariant culture, so the SQL text does not depend on the
        // server's locale.
        sb.Append(hop.HopIndex.ToString(CultureInfo.InvariantCulture)).Append(',');
        sb.Append(AtlasClickHouseSqlLiterals.StringLiteral(hop.HopIp)).Append(',');
        sb.Append(AtlasClickHouseSqlLiterals.NullableFloat64(hop.RttMs)).Append(',');
        sb.Append(AtlasClickHouseSqlLiterals.NullableFloat64(hop.LossPercent)).Append(',');
        sb.Append(AtlasClickHouseSqlLiterals.NullableInt32(hop.Asn)).Append(',');
        sb.Append(AtlasClickHouseSqlLiterals.NullableUuid(result.TargetAgentId)).Append(',');
        // The direction comes only from the explicit PathDirectionKind. Unlike the hop RTT rows,
        // there is no fallback to the TestKey suffix here, so such hops get whatever StringLiteral
        // makes from null.
        sb.Append(AtlasClickHouseSqlLiterals.StringLiteral(
            result.PathDirectionKind is { } pathDirection
                ? DirectionLabel(pathDirection)
                : null)).Append(',');
        sb.Append(AtlasClickHouseSqlLiterals.StringLiteral(hop.ReverseHostname)).Append(',');
        sb.Append(AtlasClickHouseSqlLiterals.StringLiteral(result.TestKey));
        sb.Append(')');
        return sb.ToString();
    }

    /// <summary>
    /// Maps Return to "return" and every other value to "outbound".
    /// </summary>
    private static string DirectionLabel(AtlasPathDirectionKind direction)
        => direction == AtlasPathDirectionKind.Return ? "return" : "outbound";

    /// <summary>
    /// The result of TryBuildPathTraceLeg. Its default value, returned on failure, has a null
    /// DirectionLabel and null metrics.
    /// </summary>
    internal readonly record struct PathTraceLegInsert(
        string DirectionLabel,
        double? MaxRttMs,
        double? LossPercent);
}
