/*
 * Converts Atlas enum values to and from lowercase snake_case JSON strings, and DateTime values to
 * and from a fixed UTC ISO-8601 string. Every enum converter except the source-kind one reads
 * through SnakeEnum.Read, which normalizes the token, checks it against the converter's allowed
 * list and turns the match into a member name. Writing uses an explicit switch or the lowercased
 * member name. The source-kind converter reads with its own switch so that several older strings
 * fold into one member. The date converter gives every parsed or written value UTC kind, so what
 * it reads and writes stays on one clock.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Atlas;

/// <summary>snake_case enum wire form.</summary>
internal static class SnakeEnum
{
    /// <summary>
    /// Takes the reader by value, which is enough here because it only reads the current token's
    /// string and never advances. The allowed strings serve both as the accept list and as the
    /// source of the member name.
    /// </summary>
    internal static T Read<T>(Utf8JsonReader reader, string label, params string[] allowed)
        where T : struct, Enum
    {
        // Trimming and lowercasing make " Pop_Sentinel " match "pop_sentinel"; a JSON null gives
        // null here and ends in the "is required" error.
        var s = reader.GetString()?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(s))
        {
            throw new JsonException(label + " is required.");
        }

        foreach (var a in allowed)
        {
            // Ordinal comparison against already-lowercased input, so every allowed entry must be
            // written in lowercase or it can never match.
            if (s == a)
            {
                // Each allowed string must turn into a real member name, e.g. "in_progress"
                // becomes "InProgress"; ignoreCase lets "ipv4" become "Ipv4" and still match. An
                // entry with no matching member makes Enum.Parse throw ArgumentException rather
                // than JsonException.
                return Enum.Parse<T>(PascalFromSnake(a), ignoreCase: true);
            }
        }

        // The message lists the full allowed set in the order the caller passed it.
        throw new JsonException(label + " must be one of: " + string.Join(", ", allowed) + ".");
    }

    /// <summary>
    /// Splits on underscores and drops empty pieces, then uppercases each piece's first character
    /// and keeps the rest, so "not_needed" gives "Not" + "Needed" = "NotNeeded" and "a__b" gives
    /// "AB".
    /// </summary>
    private static string PascalFromSnake(string snake) =>
        string.Concat(snake.Split('_', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
}

/// <summary>Accepts snake_case or PascalCase enum strings.</summary>
public sealed class AtlasMeshRoleKindJsonConverter : JsonConverter<AtlasMeshRoleKind>
{
    public override AtlasMeshRoleKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return SnakeEnum.Read<AtlasMeshRoleKind>(
            reader,
            "mesh role",
            "regular",
            "subnet_sentinel",
            "pop_sentinel",
            "diagnostic");
    }

    /// <summary>
    /// The default arm covers Regular and any undefined numeric value, so both are written as
    /// "regular".
    /// </summary>
    public override void Write(Utf8JsonWriter writer, AtlasMeshRoleKind value, JsonSerializerOptions options) =>
        writer.WriteStringValue(
            value switch
            {
                AtlasMeshRoleKind.SubnetSentinel => "subnet_sentinel",
                AtlasMeshRoleKind.PopSentinel => "pop_sentinel",
                AtlasMeshRoleKind.Diagnostic => "diagnostic",
                _ => "regular",
            });
}

/// <summary>Accepts <c>triangulation_bootstrap</c> and legacy pool kind strings on read.</summary>
public sealed class AtlasGeoReferenceSourceKindJsonConverter : JsonConverter<AtlasGeoReferenceSourceKind>
{
    public override AtlasGeoReferenceSourceKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var s = reader.GetString()?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(s))
        {
            throw new JsonException("source kind is required.");
        }

        // Three strings map to TriangulationBootstrap, so reading "tier1_router" and writing it
        // back yields "triangulation_bootstrap"; the older spellings are accepted on read but
        // never written.
        return s switch
        {
            "traceroute_discovered" => AtlasGeoReferenceSourceKind.TracerouteDiscovered,
            "nlnog_ring" => AtlasGeoReferenceSourceKind.NlnogRing,
            "operator_custom" => AtlasGeoReferenceSourceKind.OperatorCustom,
            "ripe_probe" => AtlasGeoReferenceSourceKind.RipeProbe,
            // Legacy wire/enum values before pool cleanup.
            "triangulation_bootstrap" or "ripe_atlas_anchor" or "tier1_router" =>
                AtlasGeoReferenceSourceKind.TriangulationBootstrap,
            _ => throw new JsonException(
                "source kind must be one of: triangulation_bootstrap, traceroute_discovered, "
                + "nlnog_ring, operator_custom, ripe_probe, ripe_atlas_anchor, tier1_router."),
        };
    }

    public override void Write(Utf8JsonWriter writer, AtlasGeoReferenceSourceKind value, JsonSerializerOptions options) =>
        writer.WriteStringValue(ToSnake(value));

    /// <summary>
    /// Shared by Write; the default arm covers TriangulationBootstrap and any undefined value.
    /// Adding a member means adding an arm here and a case in Read, or it is written as
    /// "triangulation_bootstrap".
    /// </summary>
    internal static string ToSnake(AtlasGeoReferenceSourceKind value) =>
        value switch
        {
            AtlasGeoReferenceSourceKind.TracerouteDiscovered => "traceroute_discovered",
            AtlasGeoReferenceSourceKind.NlnogRing => "nlnog_ring",
            AtlasGeoReferenceSourceKind.OperatorCustom => "operator_custom",
            AtlasGeoReferenceSourceKind.RipeProbe => "ripe_probe",
            _ => "triangulation_bootstrap",
        };
}

/// <summary>Traceroute hop refinement wire: not_needed, pending, in_progress, complete.</summary>
public sealed class AtlasHopRefinementStatusKindJsonConverter : JsonConverter<AtlasHopRefinementStatusKind>
{
    public override AtlasHopRefinementStatusKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        SnakeEnum.Read<AtlasHopRefinementStatusKind>(
            reader,
            "refinement status",
            "not_needed",
            "pending",
            "in_progress",
            "complete");

    /// <summary>
    /// Pending has no explicit arm and is written through the default, as is any undefined value.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, AtlasHopRefinementStatusKind value, JsonSerializerOptions options) =>
        writer.WriteStringValue(
            value switch
            {
                AtlasHopRefinementStatusKind.NotNeeded => "not_needed",
                AtlasHopRefinementStatusKind.InProgress => "in_progress",
                AtlasHopRefinementStatusKind.Complete => "complete",
                _ => "pending",
            });
}

public sealed class AtlasPathDirectionKindJsonConverter : JsonConverter<AtlasPathDirectionKind>
{
    public override AtlasPathDirectionKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        SnakeEnum.Read<AtlasPathDirectionKind>(reader, "path direction", "outbound", "return");

    /// <summary>
    /// Any value other than Return, including undefined ones, is written as "outbound".
    /// </summary>
    public override void Write(Utf8JsonWriter writer, AtlasPathDirectionKind value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value == AtlasPathDirectionKind.Return ? "return" : "outbound");
}

/// <summary>AI incident classification wire form.</summary>
public sealed class AtlasIncidentClassificationKindJsonConverter : JsonConverter<AtlasIncidentClassificationKind>
{
    public override AtlasIncidentClassificationKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        SnakeEnum.Read<AtlasIncidentClassificationKind>(
            reader,
            "classification",
            "single_agent_isolated",
            "pop_degraded",
            "inter_pop_path_degraded",
            "subnet_degraded",
            "protocol_regression",
            "path_change");

    /// <summary>
    /// PathChange and any undefined value share the default arm and are written as "path_change".
    /// </summary>
    public override void Write(Utf8JsonWriter writer, AtlasIncidentClassificationKind value, JsonSerializerOptions options) =>
        writer.WriteStringValue(
            value switch
            {
                AtlasIncidentClassificationKind.SingleAgentIsolated => "single_agent_isolated",
                AtlasIncidentClassificationKind.PopDegraded => "pop_degraded",
                AtlasIncidentClassificationKind.InterPopPathDegraded => "inter_pop_path_degraded",
                AtlasIncidentClassificationKind.SubnetDegraded => "subnet_degraded",
                AtlasIncidentClassificationKind.ProtocolRegression => "protocol_regression",
                _ => "path_change",
            });
}

/// <summary>Carrier wire: lumen, cogent, sparkle, telia.</summary>
public sealed class AtlasCarrierKindJsonConverter : JsonConverter<AtlasCarrierKind>
{
    public override AtlasCarrierKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        SnakeEnum.Read<AtlasCarrierKind>(reader, "carrier kind", "lumen", "cogent", "sparkle", "telia");

    /// <summary>
    /// Relies on each member name lowercasing to its wire string, e.g. Cogent becomes "cogent"; a
    /// multi-word member would lose its underscore and need an explicit arm.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, AtlasCarrierKind value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString().ToLowerInvariant());
}

/// <summary>geo triangulation wire: pending, in_progress, complete, failed.</summary>
public sealed class AtlasGeoTriangulationStatusKindJsonConverter : JsonConverter<AtlasGeoTriangulationStatusKind>
{
    public override AtlasGeoTriangulationStatusKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        SnakeEnum.Read<AtlasGeoTriangulationStatusKind>(
            reader,
            "geo triangulation status",
            "pending",
            "in_progress",
            "complete",
            "failed");

    /// <summary>
    /// Pending and any undefined value are written through the default arm as "pending".
    /// </summary>
    public override void Write(Utf8JsonWriter writer, AtlasGeoTriangulationStatusKind value, JsonSerializerOptions options) =>
        writer.WriteStringValue(
            value switch
            {
                AtlasGeoTriangulationStatusKind.InProgress => "in_progress",
                AtlasGeoTriangulationStatusKind.Complete => "complete",
                AtlasGeoTriangulationStatusKind.Failed => "failed",
                _ => "pending",
            });
}

/// <summary>POP confidence wire: manual, high, candidate, unknown.</summary>
public sealed class AtlasPopConfidenceKindJsonConverter : JsonConverter<AtlasPopConfidenceKind>
{
    public override AtlasPopConfidenceKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        SnakeEnum.Read<AtlasPopConfidenceKind>(reader, "pop confidence", "manual", "high", "candidate", "unknown");

    /// <summary>
    /// Same lowercased-name rule as the carrier converter: Candidate becomes "candidate", which
    /// Read accepts again.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, AtlasPopConfidenceKind value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString().ToLowerInvariant());
}

/// <summary>Protocol wire: icmp, tcp, dns, http, https, tls, udp, traceroute.</summary>
public sealed class AtlasProtocolKindJsonConverter : JsonConverter<AtlasProtocolKind>
{
    public override AtlasProtocolKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        SnakeEnum.Read<AtlasProtocolKind>(
            reader,
            "protocol kind",
            "icmp",
            "tcp",
            "dns",
            "http",
            "https",
            "tls",
            "udp",
            "traceroute");

    /// <summary>
    /// Single-word members round-trip through the lowercased name, e.g. Https becomes "https" and
    /// reads back as Https.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, AtlasProtocolKind value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString().ToLowerInvariant());
}

/// <summary>IP version wire: ipv4 or ipv6.</summary>
public sealed class AtlasIpVersionKindJsonConverter : JsonConverter<AtlasIpVersionKind>
{
    public override AtlasIpVersionKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        SnakeEnum.Read<AtlasIpVersionKind>(reader, "ip version", "ipv4", "ipv6");

    /// <summary>
    /// Anything other than Ipv6 is written as "ipv4".
    /// </summary>
    public override void Write(Utf8JsonWriter writer, AtlasIpVersionKind value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value == AtlasIpVersionKind.Ipv6 ? "ipv6" : "ipv4");
}

/// <summary>Probe status wire: success, timeout, unreachable, dns_failure, tls_failure, error.</summary>
public sealed class AtlasProbeStatusKindJsonConverter : JsonConverter<AtlasProbeStatusKind>
{
    public override AtlasProbeStatusKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        SnakeEnum.Read<AtlasProbeStatusKind>(
            reader,
            "status kind",
            "success",
            "timeout",
            "unreachable",
            "dns_failure",
            "tls_failure",
            "error");

    /// <summary>
    /// DnsFailure and TlsFailure need explicit arms because lowercasing would give "dnsfailure" and
    /// "tlsfailure", which Read rejects; the other four members lowercase to their wire strings.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, AtlasProbeStatusKind value, JsonSerializerOptions options) =>
        writer.WriteStringValue(
            value switch
            {
                AtlasProbeStatusKind.DnsFailure => "dns_failure",
                AtlasProbeStatusKind.TlsFailure => "tls_failure",
                _ => value.ToString().ToLowerInvariant(),
            });
}

/// <summary>Emits ISO-8601 UTC with three fractional digits and <c>Z</c> suffix (ingest contract).</summary>
public sealed class AtlasUtcDateTimeJsonConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Numbers, nulls and other non-string tokens are rejected before GetString is called.
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException("Expected an ISO-8601 timestamp string.");
        }

        var raw = reader.GetString();
        if (string.IsNullOrWhiteSpace(raw))
        {
            throw new JsonException("Timestamp is required.");
        }

        // RoundtripKind keeps the suffix's meaning: a trailing "Z" gives Utc kind, an explicit
        // offset gives Local kind after conversion to local time, and no suffix gives Unspecified.
        if (!DateTime.TryParse(
                raw,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var parsed))
        {
            throw new JsonException("Timestamp is not a valid ISO-8601 value.");
        }

        // Local values go back to UTC, so "10:00+02:00" ends as 08:00 UTC. Unspecified values are
        // relabeled without shifting, so "12:00" with no suffix is read as 12:00 UTC.
        return parsed.Kind switch
        {
            DateTimeKind.Utc => parsed,
            DateTimeKind.Local => DateTime.SpecifyKind(parsed.ToUniversalTime(), DateTimeKind.Utc),
            _ => DateTime.SpecifyKind(parsed, DateTimeKind.Utc),
        };
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        // Same normalization as Read: an Unspecified value is taken to be UTC already and is
        // relabeled, not shifted.
        var utc = value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Local => value.ToUniversalTime(),
            _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
        };
        // The "fff" specifier truncates rather than rounds, so 12:00:00.1239 is written as
        // "12:00:00.123Z"; the Z is a literal, which is correct only because utc is always UTC
        // here.
        writer.WriteStringValue(
            utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
    }
}
