/*
 * Builds a short human-readable subject for a background task from its type and JSON payload,
 * returning null when nothing useful can be found. The public entry point rejects blank input and
 * malformed JSON, then the internal overload picks a per-type formatter with a string switch. Each
 * formatter reads fields through the TryGet helpers, which accept several alternative property
 * names and take the first usable match, and FirstNonEmpty supplies fallbacks in priority order.
 * Everything is static and stateless, so calls are independent.
 */
using System.Text.Json;

namespace AlreLio.Data.Persistence.Tasks;

public static class AlreLioTaskSubjectFormatter
{
    /// <summary>
    /// Returns null instead of throwing for a blank task type, a blank payload or unparsable JSON.
    /// The parsed document is disposed as soon as formatting returns, and only plain strings come
    /// out of it.
    /// </summary>
    public static string? Format(string? taskType, string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(taskType))
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(payloadJson);
            return Format(taskType, doc.RootElement);
        }
        catch (JsonException)
        {
            // Malformed JSON is treated like a missing payload, so a bad payload never breaks
            // subject formatting.
            return null;
        }
    }

    /// <summary>
    /// Task types are matched exactly and case-sensitively, so an unrecognised spelling falls to
    /// the default arm. Every arm can yield null when none of its fields are present. The default
    /// arm tries progress fields first, then dnsName, primaryDNSName, name, targetIpv4 and
    /// agentName in that order.
    /// </summary>
    internal static string? Format(string taskType, JsonElement root)
    {
        return taskType switch
        {
            "domain.create" or "domain.update" or "domain.delete" or "dns.axfr.poll"
                or "domain.registration.refresh" or "domain.dnssec.refresh" or "dns_sync.apply"
                or "provider.attach" or "provider.detach" =>
                FirstNonEmpty(
                    TryGetString(root, "dnsName", "DNSName"),
                    TryGetString(root, "dNSName")),

            "dns_record.create" => FormatDnsRecordMutation(root, "create"),
            "dns_record.update" => FormatDnsRecordMutation(root, "update"),
            "dns_record.delete" => FormatDnsRecordMutation(root, "delete"),

            "dns_record.change_set.draft" => FormatDnsRecordChangeSetDraft(root),
            "dns_record.change_set.execute" => FormatDnsRecordChangeSetExecute(root),

            "provider.delete" or "provider.create" or "provider.update" =>
                FirstNonEmpty(
                    TryGetString(root, "name", "Name"),
                    FormatGuidLabel("provider", TryGetGuid(root, "providerId", "ProviderId", "idDNSProvider", "IdDNSProvider"))),

            "registrar_provider.create" or "registrar_provider.update" or "registrar_provider.delete" =>
                FirstNonEmpty(
                    TryGetString(root, "name", "Name"),
                    FormatGuidLabel("registrar provider", TryGetGuid(root, "providerId", "ProviderId", "idRegistrarProvider", "IdRegistrarProvider"))),

            "registrar_provider.domains.sync" =>
                FirstNonEmpty(
                    TryGetString(root, "registrarName", "RegistrarName"),
                    FormatGuidLabel("registrar provider", TryGetGuid(root, "providerId", "ProviderId", "idRegistrarProvider", "IdRegistrarProvider"))),

            "certificate.issue" or "certificate.ca_status.refresh" or "certificate.create"
                or "certificate.update" or "certificate.delete" or "certificate.revoke"
                or "certificate.renew.auto" or "certificate.rekey.issue" or "certificate.rekey.revoke" =>
                FirstNonEmpty(
                    TryGetString(root, "primaryDNSName", "PrimaryDNSName"),
                    TryGetString(root, "parentDNSDomainName", "ParentDNSDomainName")),

            "agent.install" =>
                FirstNonEmpty(
                    TryGetString(root, "agentName", "AgentName"),
                    FormatGuidLabel("agent", TryGetGuid(root, "agentId", "AgentId"))),

            "atlas.geo.triangulate" => FormatAtlasGeoTriangulate(root),
            "atlas.mesh.path_trace" => FormatAtlasMeshPathTrace(root),
            "atlas.pop_pair.hop_geo_reset" or "atlas.pop_pair.hop_ripe_correlation" =>
                FormatAtlasPopPairHop(root),
            "licensing.revalidate.tick" or "licensing.revalidate" =>
                FormatLicensingRevalidate(root),

            // PoP / hop / alrelio reconcile tasks (including sequence jobs) — phase / progress only.
            "atlas.hop.refinement.plan" or "atlas.startup.reconcile" or "atlas.geo_reference.sync"
                or "atlas.geo_reference.discover" or "atlas.hop.device_cluster.reconcile" =>
                FormatAtlasTaskProgress(root),

            _ => FirstNonEmpty(
                FormatAtlasTaskProgressIfPresent(root),
                TryGetString(root, "dnsName", "DNSName"),
                TryGetString(root, "primaryDNSName", "PrimaryDNSName"),
                TryGetString(root, "name", "Name"),
                TryGetString(root, "targetIpv4", "TargetIpv4"),
                TryGetString(root, "agentName", "AgentName"))
        };
    }

    private static string? FormatDnsRecordMutation(JsonElement root, string verb)
    {
        var dnsName = TryGetString(root, "dnsName", "DNSName");
        var id = TryGetGuid(root, "recordId", "RecordId", "id", "Id");

        if (!string.IsNullOrWhiteSpace(dnsName) && id.HasValue)
        {
            return $"{dnsName} ({verb} {ShortGuid(id.Value)})";
        }

        if (!string.IsNullOrWhiteSpace(dnsName))
        {
            return dnsName;
        }

        if (id.HasValue)
        {
            return $"{verb} {ShortGuid(id.Value)}";
        }

        return null;
    }

    /// <summary>
    /// Draft batch of DNS record mutations (<c>dns_record.change_set.draft</c>) — DNS name and number
    /// of staged items in the payload, not the draft session id.
    /// </summary>
    private static string? FormatDnsRecordChangeSetDraft(JsonElement root)
    {
        var dnsName = TryGetString(root, "dnsName", "DNSName");
        // A missing or non-array "items" counts as zero, which leaves the bare DNS name.
        var itemCount = 0;
        if (root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
        {
            itemCount = items.GetArrayLength();
        }

        // Without a DNS name the result is null even when items are staged. One item gives "(1
        // staged change)" and three give "(3 staged changes)".
        if (!string.IsNullOrWhiteSpace(dnsName) && itemCount > 0)
        {
            return $"{dnsName} ({itemCount} staged change{(itemCount == 1 ? "" : "s")})";
        }

        return dnsName;
    }

    private static string? FormatDnsRecordChangeSetExecute(JsonElement root)
    {
        var dnsName = TryGetString(root, "dnsName", "DNSName");
        // A top-level totalChanges wins, and the nested "progress" object is read only when it is
        // absent.
        var total = TryGetInt(root, "totalChanges", "TotalChanges");
        if (!total.HasValue && root.TryGetProperty("progress", out var progressEl))
        {
            total = TryGetInt(progressEl, "totalChanges", "TotalChanges");
        }

        // A total of zero or below is dropped, so "example.com" with totalChanges 2 gives
        // "example.com (2 changes)", but with 0 gives just "example.com".
        if (!string.IsNullOrWhiteSpace(dnsName) && total.HasValue && total.Value > 0)
        {
            return $"{dnsName} ({total} change{(total.Value == 1 ? "" : "s")})";
        }

        return dnsName;
    }

    private static string? FormatAtlasGeoTriangulate(JsonElement root)
    {
        var kind = TryGetString(root, "targetKind", "TargetKind");
        var ip = TryGetString(root, "targetIpv4", "TargetIpv4");
        // An IP address takes priority over everything else. It is labelled "PoP" only when
        // targetKind is "pop" in any letter case; any other kind, including a missing one, gives
        // "hop".
        if (!string.IsNullOrWhiteSpace(ip))
        {
            if (string.Equals(kind, "pop", StringComparison.OrdinalIgnoreCase))
            {
                return $"PoP {ip}";
            }

            return $"hop {ip}";
        }

        var popId = TryGetGuid(root, "idAtlasPop", "IdAtlasPop");
        if (popId.HasValue)
        {
            return $"PoP {ShortGuid(popId.Value)}";
        }

        // Without an IP or PoP id, both the traceroute_hop and manual_ip kinds collapse to one
        // generic label. Any other kind is returned raw, and a missing kind gives null.
        if (string.Equals(kind, "traceroute_hop", StringComparison.OrdinalIgnoreCase)
            || string.Equals(kind, "manual_ip", StringComparison.OrdinalIgnoreCase))
        {
            return "traceroute hop";
        }

        return kind;
    }

    private static string? FormatAtlasMeshPathTrace(JsonElement root)
    {
        var source = TryGetGuid(root, "idSourceAgent", "IdSourceAgent");
        var target = TryGetGuid(root, "idTargetAgent", "IdTargetAgent");
        // A target agent without a source agent yields null, because the target is shown only
        // alongside the source.
        if (source.HasValue && target.HasValue)
        {
            return $"{ShortGuid(source.Value)} -> {ShortGuid(target.Value)}";
        }

        if (source.HasValue)
        {
            return ShortGuid(source.Value);
        }

        return null;
    }

    private static string? FormatAtlasPopPairHop(JsonElement root)
    {
        var fromPop = TryGetGuid(root, "idFromPop", "IdFromPop");
        var toPop = TryGetGuid(root, "idToPop", "IdToPop");

        // As with mesh traces, the destination PoP alone is not enough for a subject.
        if (fromPop.HasValue && toPop.HasValue)
        {
            return $"PoP pair {ShortGuid(fromPop.Value)} -> {ShortGuid(toPop.Value)}";
        }

        if (fromPop.HasValue)
        {
            return $"PoP {ShortGuid(fromPop.Value)}";
        }

        return null;
    }

    private static string? FormatLicensingRevalidate(JsonElement root)
    {
        // Without a products array, the subject falls back to the trigger field.
        if (!root.TryGetProperty("products", out var productsEl) || productsEl.ValueKind != JsonValueKind.Array)
        {
            return TryGetString(root, "trigger", "Trigger");
        }

        var slugs = new List<string>();
        foreach (var item in productsEl.EnumerateArray())
        {
            var slug = TryGetString(item, "productSlug", "ProductSlug");
            if (!string.IsNullOrWhiteSpace(slug))
            {
                slugs.Add(slug);
            }
        }

        // An array whose entries all lack a non-blank productSlug also falls back to the trigger.
        if (slugs.Count == 0)
        {
            return TryGetString(root, "trigger", "Trigger");
        }

        if (slugs.Count == 1)
        {
            return slugs[0];
        }

        // Up to three slugs are listed in full. For five slugs a, b, c, d, e, the result is "a, b,
        // +3 more".
        if (slugs.Count <= 3)
        {
            return string.Join(", ", slugs);
        }

        return $"{slugs[0]}, {slugs[1]}, +{slugs.Count - 2} more";
    }

    /// <summary>
    /// Only when the payload actually carries atlas task-progress fields (standalone tasks).
    /// Sequence tasks use the catch-all default so step payloads do not override sequence subjects.
    /// </summary>
    private static string? FormatAtlasTaskProgressIfPresent(JsonElement root)
    {
        // Progress formatting applies only when there is an integer processed count or a non-blank
        // phase label under any of three spellings. Otherwise the default arm goes on to the
        // identifier fields.
        if (!TryGetInt(root, "processed_count", "ProcessedCount").HasValue
            && string.IsNullOrWhiteSpace(TryGetString(root, "phase_label", "PhaseLabel", "phaseLabel")))
        {
            return null;
        }

        return FormatAtlasTaskProgress(root);
    }

    /// <summary>Recognised atlas DTO shape (counts / phase_label / status_kind) — not DNS or agent payloads.</summary>
    private static string? FormatAtlasTaskProgress(JsonElement root)
    {
        var phaseLabel = FirstNonEmpty(
            TryGetString(root, "phase_label", "PhaseLabel"),
            TryGetString(root, "phaseLabel"));
        var processed = TryGetInt(root, "processed_count", "ProcessedCount");
        var total = TryGetInt(root, "total_count", "TotalCount");
        var statusKind = TryGetString(root, "status_kind", "StatusKind", "statusKind");
        // When no unit label is given, counts are shown in "items".
        var unit = FirstNonEmpty(
            TryGetString(root, "unit_label", "UnitLabel"),
            TryGetString(root, "unitLabel")) ?? "items";

        // Completed tasks are checked in this order: counters, then processed/total, then the
        // phase label, then plain "Complete". The status comparison ignores case.
        if (string.Equals(statusKind, "completed", StringComparison.OrdinalIgnoreCase))
        {
            if (root.TryGetProperty("counters", out var counters)
                && counters.ValueKind == JsonValueKind.Object)
            {
                // Takes the first integer among the three counter names. Because
                // stored_sample_evaluated is listed first, a positive stored count is the number
                // that gets shown.
                var evaluated = TryGetInt(
                    counters,
                    "stored_sample_evaluated",
                    "hops_evaluated",
                    "recent_hops_processed");
                if (evaluated.HasValue && evaluated.Value > 0)
                {
                    var stored = TryGetInt(
                        counters,
                        "stored_sample_evaluated");
                    // For example, counters {"stored_sample_evaluated": 12} gives "Complete (12
                    // items refined)", while {"hops_evaluated": 40} gives "Complete (40 items)".
                    if (stored.HasValue && stored.Value > 0)
                    {
                        return $"Complete ({evaluated} {unit} refined)";
                    }

                    return $"Complete ({evaluated} {unit})";
                }
            }

            // Used when the counters give no positive value; both numbers must be positive, e.g. 7
            // and 10 give "Complete (7/10 items)".
            if (processed.HasValue && processed.Value > 0 && total.HasValue && total.Value > 0)
            {
                return $"Complete ({processed}/{total} {unit})";
            }

            if (!string.IsNullOrWhiteSpace(phaseLabel))
            {
                return $"{phaseLabel} complete";
            }

            return "Complete";
        }

        // Tasks that are still running always produce a non-null subject, because a missing phase
        // label is replaced with a generic one.
        if (string.IsNullOrWhiteSpace(phaseLabel))
        {
            phaseLabel = "Background task";
        }

        if (!processed.HasValue)
        {
            return phaseLabel;
        }

        // For example, phase "Resolving", processed 3 and total 10 give "Resolving: 3/10 items". A
        // missing or zero total drops the "/10".
        if (total.HasValue && total.Value > 0)
        {
            return $"{phaseLabel}: {processed}/{total} {unit}";
        }

        return $"{phaseLabel}: {processed} {unit}";
    }

    /// <summary>
    /// Tries the names in order and accepts only JSON strings. Values are trimmed, and a blank
    /// value under an earlier name does not stop the search through later names.
    /// </summary>
    private static string? TryGetString(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String)
            {
                var text = el.GetString()?.Trim();
                if (!string.IsNullOrEmpty(text))
                {
                    return text;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Only string values are considered. A name whose value does not parse as a GUID is skipped
    /// and the next name is tried, so numeric or object ids are ignored.
    /// </summary>
    private static Guid? TryGetGuid(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (!root.TryGetProperty(name, out var el))
            {
                continue;
            }

            if (el.ValueKind == JsonValueKind.String && Guid.TryParse(el.GetString(), out var fromString))
            {
                return fromString;
            }

            if (el.ValueKind == JsonValueKind.String && el.TryGetGuid(out var fromGuid) && fromGuid != Guid.Empty)
            {
                return fromGuid;
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts only JSON numbers that fit in a 32-bit integer. Fractional or out-of-range numbers
    /// and numeric strings such as "5" are skipped in favour of the next name.
    /// </summary>
    private static int? TryGetInt(JsonElement root, params string[] names)
    {
        foreach (var name in names)
        {
            if (root.TryGetProperty(name, out var el)
                && el.ValueKind == JsonValueKind.Number
                && el.TryGetInt32(out var value))
            {
                return value;
            }
        }

        return null;
    }

    private static string? FormatGuidLabel(string label, Guid? id)
    {
        return id.HasValue ? $"{label} {ShortGuid(id.Value)}" : null;
    }

    /// <summary>
    /// The "N" format is 32 hex digits without hyphens, so this keeps the first eight, e.g.
    /// "1a2b3c4d".
    /// </summary>
    private static string ShortGuid(Guid id) => id.ToString("N")[..8];

    /// <summary>
    /// All arguments are evaluated before the call, so every fallback lookup runs even when an
    /// earlier one succeeds. Only the priority order matters.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
            {
                return v;
            }
        }

        return null;
    }
}
