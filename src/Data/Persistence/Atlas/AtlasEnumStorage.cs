/*
 * Converts enum values to and from snake_case text for database columns through an EF Core value
 * converter. ToSnake derives the text from the member name by putting an underscore before each
 * capital. FromSnake maps known strings back through hand-written tables for eight Atlas enum
 * types, and each table falls back to a default member instead of failing. Any other enum goes
 * through case-insensitive Enum.Parse. Converter pairs the two, so a column holding "pop_sentinel"
 * reads back as AtlasMeshRoleKind.PopSentinel.
 */
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Data.Persistence.Atlas;

internal static class AtlasEnumStorage
{
    /// <summary>
    /// The typeof comparisons depend only on T, so for a given T exactly one branch can match;
    /// unlisted enum types reach Enum.Parse at the end.
    /// </summary>
    internal static T FromSnake<T>(string raw) where T : struct, Enum
    {
        if (typeof(T) == typeof(AtlasMeshRoleKind))
        {
            // Text with no case here, including the "none" that ToSnake writes for None, reads as
            // None.
            var meshRole = raw switch
            {
                "subnet_sentinel" => AtlasMeshRoleKind.SubnetSentinel,
                "pop_sentinel" => AtlasMeshRoleKind.PopSentinel,
                "diagnostic" => AtlasMeshRoleKind.Diagnostic,
                _ => AtlasMeshRoleKind.None
            };
            // The typeof check has proven that T is AtlasMeshRoleKind, so Unsafe.As reinterprets
            // the local as T without boxing; each later branch relies on the same check.
            return Unsafe.As<AtlasMeshRoleKind, T>(ref meshRole);
        }

        // The five current source names get their own member; every other value, including the
        // retired kinds below, reads as Unknown.
        if (typeof(T) == typeof(AtlasGeoReferenceSourceKind))
        {
            var source = raw switch
            {
                "ripe_probe" => AtlasGeoReferenceSourceKind.RipeProbe,
                "traceroute_discovered" => AtlasGeoReferenceSourceKind.TracerouteDiscovered,
                "nlnog_ring" => AtlasGeoReferenceSourceKind.NlnogRing,
                "operator_custom" => AtlasGeoReferenceSourceKind.OperatorCustom,
                "triangulation_bootstrap" => AtlasGeoReferenceSourceKind.TriangulationBootstrap,
                // Legacy evidence row kinds.
                "ripe_atlas_anchor" or "tier1_router" => AtlasGeoReferenceSourceKind.Unknown,
                _ => AtlasGeoReferenceSourceKind.Unknown
            };
            return Unsafe.As<AtlasGeoReferenceSourceKind, T>(ref source);
        }

        // Any unrecognized or empty text reads as Pending, not NotNeeded.
        if (typeof(T) == typeof(AtlasHopRefinementStatusKind))
        {
            var refinementStatus = raw switch
            {
                "not_needed" => AtlasHopRefinementStatusKind.NotNeeded,
                "pending" => AtlasHopRefinementStatusKind.Pending,
                "in_progress" => AtlasHopRefinementStatusKind.InProgress,
                "complete" => AtlasHopRefinementStatusKind.Complete,
                _ => AtlasHopRefinementStatusKind.Pending
            };
            return Unsafe.As<AtlasHopRefinementStatusKind, T>(ref refinementStatus);
        }

        if (typeof(T) == typeof(AtlasGeoTriangulationStatusKind))
        {
            // As with hop refinement, unrecognized text reads as Pending; only the exact string
            // "failed" gives Failed.
            var triangulationStatus = raw switch
            {
                "pending" => AtlasGeoTriangulationStatusKind.Pending,
                "in_progress" => AtlasGeoTriangulationStatusKind.InProgress,
                "complete" => AtlasGeoTriangulationStatusKind.Complete,
                "failed" => AtlasGeoTriangulationStatusKind.Failed,
                _ => AtlasGeoTriangulationStatusKind.Pending
            };
            return Unsafe.As<AtlasGeoTriangulationStatusKind, T>(ref triangulationStatus);
        }

        if (typeof(T) == typeof(AtlasPopConfidenceKind))
        {
            // No case lists "unknown", but ToSnake's "unknown" still reads back as Unknown through
            // the fallback.
            var confidence = raw switch
            {
                "manual" => AtlasPopConfidenceKind.Manual,
                "high" => AtlasPopConfidenceKind.High,
                "candidate" => AtlasPopConfidenceKind.Candidate,
                _ => AtlasPopConfidenceKind.Unknown
            };
            return Unsafe.As<AtlasPopConfidenceKind, T>(ref confidence);
        }

        if (typeof(T) == typeof(AtlasCarrierKind))
        {
            // "unknown" is listed explicitly and is also what the fallback returns, so the first
            // arm does not change the result.
            var carrier = raw switch
            {
                "unknown" => AtlasCarrierKind.Unknown,
                "cogent" => AtlasCarrierKind.Cogent,
                "sparkle" => AtlasCarrierKind.Sparkle,
                "telia" => AtlasCarrierKind.Telia,
                _ => AtlasCarrierKind.Unknown
            };
            return Unsafe.As<AtlasCarrierKind, T>(ref carrier);
        }

        // No arm names PathChange. ToSnake writes "path_change", which reaches the fallback and
        // reads back as PathChange, as does any other unrecognized text.
        if (typeof(T) == typeof(AtlasIncidentClassificationKind))
        {
            var incidentClass = raw switch
            {
                "single_agent_isolated" => AtlasIncidentClassificationKind.SingleAgentIsolated,
                "pop_degraded" => AtlasIncidentClassificationKind.PopDegraded,
                "inter_pop_path_degraded" => AtlasIncidentClassificationKind.InterPopPathDegraded,
                "subnet_degraded" => AtlasIncidentClassificationKind.SubnetDegraded,
                "protocol_regression" => AtlasIncidentClassificationKind.ProtocolRegression,
                _ => AtlasIncidentClassificationKind.PathChange
            };
            return Unsafe.As<AtlasIncidentClassificationKind, T>(ref incidentClass);
        }

        // ToSnake(None) gives "none", which reads back as None through the fallback.
        if (typeof(T) == typeof(AtlasRipeMeasurementPurposeKind))
        {
            var purpose = raw switch
            {
                "probe_landmark_sync" => AtlasRipeMeasurementPurposeKind.ProbeLandmarkSync,
                "pop_geo_bootstrap" => AtlasRipeMeasurementPurposeKind.PopGeoBootstrap,
                "agent_geo" => AtlasRipeMeasurementPurposeKind.AgentGeo,
                "hop_geo_paired" => AtlasRipeMeasurementPurposeKind.HopGeoPaired,
                "hop_geo_probe_refinement" => AtlasRipeMeasurementPurposeKind.HopGeoProbeRefinement,
                "hop_geolocation" => AtlasRipeMeasurementPurposeKind.HopGeolocation,
                _ => AtlasRipeMeasurementPurposeKind.None
            };
            return Unsafe.As<AtlasRipeMeasurementPurposeKind, T>(ref purpose);
        }

        if (typeof(T) == typeof(AtlasRipeMeasurementStatusKind))
        {
            // Unrecognized text reads as Queued, the first state in this table.
            var status = raw switch
            {
                "queued" => AtlasRipeMeasurementStatusKind.Queued,
                "polling" => AtlasRipeMeasurementStatusKind.Polling,
                "completed" => AtlasRipeMeasurementStatusKind.Completed,
                "failed" => AtlasRipeMeasurementStatusKind.Failed,
                _ => AtlasRipeMeasurementStatusKind.Queued
            };
            return Unsafe.As<AtlasRipeMeasurementStatusKind, T>(ref status);
        }

        // Enum.Parse ignores case but not underscores. A one-word member such as "active"
        // round-trips, but a two-word name written as "foo_bar" matches no FooBar member, and
        // Parse throws ArgumentException.
        return Enum.Parse<T>(raw, ignoreCase: true);
    }

    /// <summary>Writes a member name as snake_case text (PopSentinel becomes "pop_sentinel").</summary>
    internal static string ToSnake<T>(T value) where T : struct, Enum
    {
        // A value with no named member prints as digits, and digits have no capitals, so they pass
        // through unchanged.
        var name = value.ToString();
        // The eight extra characters leave room for underscores; a name needing more simply grows
        // the builder.
        var sb = new StringBuilder(name.Length + 8);
        for (var i = 0; i < name.Length; i++)
        {
            // The i > 0 test keeps a leading capital from producing a leading underscore. Each
            // later capital gets its own underscore, so "SubnetSentinel" becomes
            // "subnet_sentinel", and a run of capitals splits letter by letter, as in "ABc"
            // becoming "a_bc".
            if (char.IsUpper(name[i]) && i > 0)
                sb.Append('_');
            sb.Append(char.ToLowerInvariant(name[i]));
        }
        return sb.ToString();
    }

    /// <summary>Column converter pairing <see cref="ToSnake{T}" /> with <see cref="FromSnake{T}" />.</summary>
    internal static ValueConverter<T, string> Converter<T>() where T : struct, Enum =>
        new(v => ToSnake(v), v => FromSnake<T>(v));
}
