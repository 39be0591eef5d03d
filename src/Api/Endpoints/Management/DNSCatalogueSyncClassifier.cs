/*
 * Assigns one DNS catalogue record a sync badge state by comparing it with a zone drift report,
 * which lists the observed rrsets for each provider next to the catalogue's own values. Resolve
 * chooses the path. A pending push wins unless every fresh provider already matches; external rows
 * are checked only for contradictions; zone-managed rows and rows without a report are not
 * applicable; user rows are tallied provider by provider. Providers with stale observations are
 * skipped when matching, but they can turn a Missing result into PartialSync. Rdata comparison
 * trims values and then ignores case for hostname types, and for MX after splitting off its
 * numeric preference.
 */
using System.Security.Cryptography;
using AlreLio.DNS;
using AlreLio.DNS.Sync;
using AlreLio.Persistence;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.EntityFrameworkCore;
using AlreLio.Shared;

namespace AlreLio.Api.Endpoints.Management;

internal static class DNSCatalogueSyncClassifier
{
    public static DNSRecordCatalogueSyncState Resolve(
        DNSRecordEntity record,
        bool hasPendingPush,
        string zoneDNSName,
        ZoneDriftReportResponse? report)
    {
        // Example: a user row with a pending push whose rdata and TTL already match on both fresh
        // providers skips Pending and reaches ClassifyUserManaged, which returns FullSync.
        if (hasPendingPush && !DriftShowsUserRowSyncedOnAllFreshProviders(record, zoneDNSName, report))
            return DNSRecordCatalogueSyncState.Pending;

        if (record.Origin == DNSRecordOrigin.External)
            return ClassifyObserved(record, zoneDNSName, report);

        // Zone-managed rows, judged by name, type and zone, get no badge even when the report
        // lists them.
        if (AlreLio.Persistence.DNSZoneRecordClassifier.IsZoneManaged(record.Name, record.RecordType, zoneDNSName))
            return DNSRecordCatalogueSyncState.NotApplicable;

        if (report is null || report.Providers.Count == 0)
            return DNSRecordCatalogueSyncState.NotApplicable;

        return ClassifyUserManaged(record, zoneDNSName, report);
    }

    /// <summary>
    /// When drift already shows the exact catalogue row on every fresh provider, a pending push
    /// is treated as synced rather than Pending.
    /// </summary>
    private static bool DriftShowsUserRowSyncedOnAllFreshProviders(
        DNSRecordEntity record,
        string zoneDNSName,
        ZoneDriftReportResponse? report)
    {
        // Only user rows can bypass Pending; an external row with a queued push stays Pending.
        if (record.Origin != DNSRecordOrigin.User)
            return false;
        if (report is null || report.Providers.Count == 0)
            return false;
        if (AlreLio.Persistence.DNSZoneRecordClassifier.IsZoneManaged(record.Name, record.RecordType, zoneDNSName))
            return false;

        var rrsetNameKey = AlreLio.Persistence.DNSZoneRecordClassifier.NormalizeRrsetName(record.Name, zoneDNSName);
        var rrsetTypeKey = AlreLio.Persistence.DNSZoneRecordClassifier.NormalizeType(record.RecordType);
        var freshCount = 0;
        foreach (var p in report.Providers)
        {
            // Stale providers are ignored here, so one fresh matching provider is enough even when
            // every other provider is stale.
            if (p.IsObservationStale)
                continue;
            freshCount++;
            var rrset = FindRrset(p, rrsetNameKey, rrsetTypeKey);
            if (ClassifyProviderStateForUserRow(record, rrset) != ProviderRecordState.Match)
                return false;
        }

        // If every provider is stale nothing is checked, and the zero count keeps the row Pending.
        return freshCount > 0;
    }

    private static DNSRecordCatalogueSyncState ClassifyUserManaged(
        DNSRecordEntity record,
        string zoneDNSName,
        ZoneDriftReportResponse report)
    {
        var rrsetNameKey = AlreLio.Persistence.DNSZoneRecordClassifier.NormalizeRrsetName(record.Name, zoneDNSName);
        var rrsetTypeKey = AlreLio.Persistence.DNSZoneRecordClassifier.NormalizeType(record.RecordType);
        var anyStale = false;
        var freshTotal = 0;
        var match = 0;
        var missing = 0;
        var contradicting = 0;

        foreach (var p in report.Providers)
        {
            AlreLio.DNS.Sync.RrsetDriftDto? rrset = FindRrset(p, rrsetNameKey, rrsetTypeKey);
            if (p.IsObservationStale)
            {
                anyStale = true;
                continue;
            }

            freshTotal++;
            switch (ClassifyProviderStateForUserRow(record, rrset))
            {
                case ProviderRecordState.Match:
                    match++;
                    break;
                case ProviderRecordState.Missing:
                    missing++;
                    break;
                case ProviderRecordState.Contradicting:
                    contradicting++;
                    break;
            }
        }

        // Example of the order below, with three fresh providers: Match, Missing, Contradicting
        // gives Mismatch; Match, Match, Missing gives PartialSync; all Missing gives Missing only
        // when no provider was stale, otherwise PartialSync. No fresh provider at all also yields
        // PartialSync.
        if (freshTotal == 0)
            return DNSRecordCatalogueSyncState.PartialSync;
        if (contradicting > 0)
            return DNSRecordCatalogueSyncState.Mismatch;
        if (match == freshTotal)
            return DNSRecordCatalogueSyncState.FullSync;
        if (match > 0 && missing > 0)
            return DNSRecordCatalogueSyncState.PartialSync;
        if (!anyStale && match == 0 && missing == freshTotal)
            return DNSRecordCatalogueSyncState.Missing;
        return DNSRecordCatalogueSyncState.PartialSync;
    }

    private static DNSRecordCatalogueSyncState ClassifyObserved(
        DNSRecordEntity record,
        string zoneDNSName,
        ZoneDriftReportResponse? report)
    {
        if (report is null || report.Providers.Count == 0)
            return DNSRecordCatalogueSyncState.Observed;

        var rrsetNameKey = AlreLio.Persistence.DNSZoneRecordClassifier.NormalizeRrsetName(record.Name, zoneDNSName);
        var rrsetTypeKey = AlreLio.Persistence.DNSZoneRecordClassifier.NormalizeType(record.RecordType);
        var freshProviders = report.Providers.Where(p => !p.IsObservationStale).ToList();
        // At least two fresh providers are needed before content is compared; with fewer, the row
        // stays Observed whatever it contains.
        if (freshProviders.Count < 2)
            return DNSRecordCatalogueSyncState.Observed;

        // A fresh provider that lacks the rrset, or has no value matching the record's content,
        // makes the row Mismatch; TTL is not compared for observed rows.
        foreach (var p in freshProviders)
        {
            AlreLio.DNS.Sync.RrsetDriftDto? rrset = FindRrset(p, rrsetNameKey, rrsetTypeKey);
            if (rrset is null)
                return DNSRecordCatalogueSyncState.Mismatch;
            if (!rrset.ProviderValues.Any(v =>
                    RdataComparableForBadge(record.Content, v.Content, record.RecordType)))
                return DNSRecordCatalogueSyncState.Mismatch;
        }

        return DNSRecordCatalogueSyncState.Observed;
    }

    /// <summary>
    /// The caller has already normalized the name key, so names are compared exactly; types are
    /// normalized on the provider side before comparison, and the first matching rrset wins.
    /// </summary>
    private static AlreLio.DNS.Sync.RrsetDriftDto? FindRrset(
        ProviderDriftReportDto p,
        string rrsetNameKey,
        string rrsetTypeKey) =>
        p.Rrsets.FirstOrDefault(r =>
            string.Equals(r.RrsetNameKey, rrsetNameKey, StringComparison.Ordinal)
            && string.Equals(
                AlreLio.Persistence.DNSZoneRecordClassifier.NormalizeType(r.RrsetType),
                rrsetTypeKey,
                StringComparison.Ordinal));

    private static ProviderRecordState ClassifyProviderStateForUserRow(
        DNSRecordEntity record,
        AlreLio.DNS.Sync.RrsetDriftDto? rrset)
    {
        // An rrset that is present but has no provider values counts as Missing, not
        // Contradicting.
        if (rrset is null || rrset.ProviderValues.Count == 0)
            return ProviderRecordState.Missing;

        if (!IsUserRowSyncedOnProvider(record, rrset))
            return ProviderRecordState.Contradicting;

        return ProviderRecordState.Match;
    }

    private static bool IsUserRowSyncedOnProvider(DNSRecordEntity record, AlreLio.DNS.Sync.RrsetDriftDto rrset)
    {
        // The drift report's catalogue snapshot for this record Id is compared, not the record's
        // current Content; without a snapshot the provider counts as Contradicting.
        var snap = rrset.DatabaseValues.FirstOrDefault(v => v.RecordId == record.Id);
        if (snap is null)
            return false;
        var obs = rrset.ProviderValues.FirstOrDefault(o =>
            RdataComparableForBadge(snap.Content, o.Content, record.RecordType));
        if (obs is null)
            return false;
        // A value whose rdata matches but whose TTL does not still makes the provider
        // Contradicting.
        return TtlComparableForBadge(snap.TtlSeconds, obs.TtlSeconds);
    }

    private static bool TtlComparableForBadge(int? catalogue, int? observed) =>
        DNSCatalogueObservationTtl.Aligned(catalogue, observed);

    private static bool RdataComparableForBadge(string catalogue, string observed, string recordType)
    {
        var typeNorm = AlreLio.Persistence.DNSZoneRecordClassifier.NormalizeType(recordType);
        // Null inputs become empty strings, so two null or blank values compare as equal.
        var a = (catalogue ?? "").Trim();
        var b = (observed ?? "").Trim();
        if (string.Equals(a, b, StringComparison.Ordinal))
            return true;
        // SRV is compared as a whole string with case ignored, numbers included; MX alone has its
        // number parsed, and any other type, such as A or TXT, needs identical text.
        return typeNorm switch
        {
            "CNAME" or "NS" or "PTR" or "DNAME" or "SRV" => HostnameRdataEquals(a, b),
            "MX" => PrefixedHostnameRdataEquals(a, b),
            _ => false,
        };
    }

    private static bool HostnameRdataEquals(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Example: "10 mail.example.com." and "10 MAIL.example.com." match, while "10 a." and "20 a."
    /// do not; values without a leading integer never match here.
    /// </summary>
    private static bool PrefixedHostnameRdataEquals(string a, string b)
    {
        var left = TrySplitIntPrefixAndHostname(a);
        var right = TrySplitIntPrefixAndHostname(b);
        if (left is null || right is null || left.Value.Prefix != right.Value.Prefix)
            return false;
        return HostnameRdataEquals(left.Value.Hostname, right.Value.Hostname);
    }

    private static (int Prefix, string Hostname)? TrySplitIntPrefixAndHostname(string s)
    {
        var t = s.Trim();
        var spaceIndex = t.IndexOf(' ', StringComparison.Ordinal);
        // Requires an integer before the first space and non-empty text after it; for "10  mx" the
        // remainder " mx" is trimmed to "mx".
        if (spaceIndex <= 0 || !int.TryParse(t.AsSpan(0, spaceIndex), out var n))
            return null;
        var rest = t[(spaceIndex + 1)..].Trim();
        return rest.Length > 0 ? (n, rest) : null;
    }

    /// <summary>
    /// Outcome for one provider and one user row; ClassifyUserManaged tallies it, and the
    /// pending-push shortcut requires Match on every fresh provider.
    /// </summary>
    private enum ProviderRecordState
    {
        Missing,
        Match,
        Contradicting,
    }
}

/// <summary>
/// Only the first four values are required; the rest default to null when omitted.
/// </summary>
public sealed record TestDNSProviderRequest(
    string ProviderType,
    string ServerAddress,
    string Credential,
    string TsigAlgorithm,
    string? TsigKeyName = null,
    string? VerifyWithDNSName = null,
    Guid? ProviderId = null,
    string? CapabilityKind = null,
    int? RndcPort = null);

/// <summary>
/// CreateZoneIfMissing defaults to false when omitted.
/// </summary>
public sealed record AttachDNSProviderRequest(
    bool CreateZoneIfMissing = false);
