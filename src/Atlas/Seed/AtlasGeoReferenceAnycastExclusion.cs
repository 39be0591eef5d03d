using System.Net;
using System.Text.RegularExpressions;

namespace AlreLio.Atlas.Seed;

/// <summary>
/// Targets with unreliable RTT for speed-of-light triangulation (anycast DNS clouds, probe-hosted anchors,
/// NIC.* registry nodes, and vanity domains that often resolve into CDN anycast space).
/// </summary>
internal static partial class AtlasGeoReferenceAnycastExclusion
{
    /// <summary>
    /// Matched by exact ASN number only; a null or non-positive ASN never matches.
    /// </summary>
    private static readonly HashSet<int> AnycastProviderAsns =
    [
        13335, 16509, 36352, 47846, 63949, 32613, 396982,
    ];

    /// <summary>
    /// Case-insensitive; callers trim the hostname before lookup, so surrounding whitespace still
    /// matches.
    /// </summary>
    private static readonly HashSet<string> BlockedTriangulationHostnames = new(
        StringComparer.OrdinalIgnoreCase)
    {
        "www.nic.ga",
        "www.gov.kn",
        "www.nic.kn",
        "www.nic.kw",
        "www.nic.me",
        "www.nic.st",
        "ns1.nic.bb",
    };

    /// <summary>
    /// True if any single rule matches. Null or blank inputs fail every rule, so a landmark with no
    /// hostname, no IPv4 and no ASN is never excluded here.
    /// </summary>
    internal static bool IsExcludedLandmark(string? hostname, string? ipv4, int? asn = null) =>
        IsAnycastTriangulationIpv4(ipv4)
        || IsAnycastTriangulationHostname(hostname)
        || IsAnycastDnsTriangulationHostname(hostname)
        || IsBlockedTriangulationHostname(hostname)
        || IsClientHostedRipeAnchor(hostname)
        || IsAnycastTriangulationAsn(asn);

    /// <summary>Vanity hostnames observed as CDN anycast / bogus for speed-of-light (not probe-hosted).</summary>
    internal static bool IsBlockedTriangulationHostname(string? hostname) =>
        !string.IsNullOrWhiteSpace(hostname) && BlockedTriangulationHostnames.Contains(hostname.Trim());

    /// <summary>
    /// The "is &gt; 0" guard both rejects null and avoids reading Value on an empty nullable.
    /// </summary>
    internal static bool IsAnycastTriangulationAsn(int? asn) =>
        asn is > 0 && AnycastProviderAsns.Contains(asn.Value);

    internal static bool IsClientHostedRipeAnchor(string? hostname)
    {
        if (string.IsNullOrWhiteSpace(hostname))
        {
            return false;
        }

        // Substring test, not a suffix test, so the marker anywhere in the name counts.
        return hostname.Contains("-client.anchors.atlas.ripe.net", StringComparison.OrdinalIgnoreCase);
    }

    internal static bool IsAnycastTriangulationIpv4(string? ipv4)
    {
        if (string.IsNullOrWhiteSpace(ipv4))
        {
            return false;
        }

        // Unparseable text is treated as not anycast rather than raising, leaving rejection to
        // other rules.
        if (!IPAddress.TryParse(ipv4.Trim(), out var address))
        {
            return false;
        }

        var bytes = address.GetAddressBytes();
        // IPv6 addresses produce 16 bytes and are never excluded by this rule.
        if (bytes.Length != 4)
        {
            return false;
        }

        // 156.154.0.0/16 (DNS anycast)
        if (bytes[0] == 156 && bytes[1] == 154)
        {
            return true;
        }

        // 192.124.249.0/24 (anycast)
        return bytes[0] == 192 && bytes[1] == 124 && bytes[2] == 249;
    }

    /// <summary>
    /// Matches any host containing this anchor marker, in any letter case.
    /// </summary>
    internal static bool IsAnycastTriangulationHostname(string? hostname) =>
        !string.IsNullOrWhiteSpace(hostname)
        && hostname.Contains("-as12008.anchors.atlas.ripe.net", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Public DNS nameservers (Neustar-style anycast). Excludes authoritative servers in cities
    /// (e.g. dns1.nic.as, dns1.nic.ad) that are uncapped/blackhole targets but not anycast clouds.
    /// </summary>
    internal static bool IsAnycastDnsTriangulationHostname(string? hostname)
    {
        if (string.IsNullOrWhiteSpace(hostname))
        {
            return false;
        }

        var trimmed = hostname.Trim();
        // Any name beginning with "dns." counts, whatever follows it.
        if (trimmed.StartsWith("dns.", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // ns#.nic.* registry nameservers and ns#.<cc> (excludes dns1.nic.* city servers)
        return RegistryNameserverHostname().IsMatch(trimmed)
               || CountryCodeNameserverHostname().IsMatch(trimmed);
    }

    /// <summary>
    /// Requires "ns" plus at least one digit right before ".nic.", so "dns1.nic.ad" does not match.
    /// </summary>
    [GeneratedRegex(@"^ns\d+\.nic\.", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RegistryNameserverHostname();

    /// <summary>
    /// Exactly two letters after the dot, so "ns1.de" matches but "ns1.example.com" does not.
    /// </summary>
    [GeneratedRegex(@"^ns\d+\.[a-z]{2}$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CountryCodeNameserverHostname();
}
