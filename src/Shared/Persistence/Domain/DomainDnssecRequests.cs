using System;
using System.Collections.Generic;

namespace AlreLio.Shared.Persistence.Domain;

/// <summary>
/// Canonical <see cref="DomainDnssecState.LastCheckError"/> when the authoritative
/// name servers for the zone cannot be resolved.
/// </summary>
public static class DomainDnssecErrors
{
    /// <summary>
    /// IsDelegationMisconfiguration compares against this exact text with an ordinal,
    /// case-sensitive match after trimming, so any change to the wording stops stored errors
    /// written with the old text from being recognised as a name-server failure. A null error
    /// yields false, and surrounding whitespace is ignored: "  Authoritative ... domain.\n" still
    /// matches.
    /// </summary>
    public const string AuthoritativeNsUnresolved =
        "Authoritative name servers could not be resolved for this domain.";

    /// <summary>
    /// True when <paramref name="lastCheckError"/> is the canonical delegation / NS failure
    /// string returned for <see cref="AuthoritativeNsUnresolved"/>.
    /// </summary>
    public static bool IsDelegationMisconfiguration(string? lastCheckError) =>
        string.Equals(lastCheckError?.Trim(), AuthoritativeNsUnresolved, StringComparison.Ordinal);
}

/// <summary>
/// Raw DNSSEC facts for one zone as returned by a lookup.
/// </summary>
public sealed record DomainDnssecLookupResult(
    string DnssecKind,
    bool HasDnskey,
    bool HasDs,
    string LookupSourceKind);

/// <summary>
/// Server view of DNSSEC state for a zone.
/// </summary>
public sealed record DomainDnssecState(
    Guid Id,
    Guid IdDNSDomain,
    string DNSName,
    string DnssecKind,
    bool HasDnskey,
    bool HasDs,
    IReadOnlyList<string> StatusKinds,
    string LookupSourceKind,
    DateTime? LastCheckedAtUtc,
    string? LastCheckError,
    DateTime? NextCheckAtUtc);

/// <summary>
/// Counts of domains with DNSSEC conditions needing attention among those the caller can see.
/// </summary>
public sealed record DomainDnssecAttentionSummary(
    int DnssecIncomplete,
    int DnssecLookupFailed);
