/*
 * Decides whether a hostname, IPv4 and ASN may serve as a geo triangulation landmark by combining
 * the anycast exclusion checks with two fixed retirement lists. IsForbiddenLandmark is the boolean
 * test, and RequireAllowedLandmark wraps it and throws for callers that must reject input. Lookups
 * trim input and ignore case, and null or whitespace values never match.
 */
using AlreLio.Atlas.Ripe;

namespace AlreLio.Atlas.Seed;

/// <summary>
/// Hard blocks on reference landmarks that cannot be used as RIPE ping/traceroute/TLS probe targets
/// (firewalled, non-responsive, or unreliable triangulation paths).
/// </summary>
internal static class AtlasGeoReferenceForbiddenLandmarkPolicy
{
    /// <summary>
    /// Shared text of the ArgumentException thrown by RequireAllowedLandmark, so callers see the
    /// same message whichever check failed.
    /// </summary>
    internal const string RejectionMessage =
        "This probe target cannot be used as a geo triangulation landmark.";

    /// <summary>
    /// IPv4 addresses retired as reference landmarks.
    /// </summary>
    private static readonly HashSet<string> RetiredIpv4 = new(StringComparer.OrdinalIgnoreCase)
    {
        "212.31.123.70",
        "195.14.136.49",
        "194.158.64.52",
        "132.145.100.246",
        "37.131.2.76",
        "37.148.206.1",
        "65.75.64.73",
        "168.167.228.94",
        "104.208.244.85",
        "154.72.55.17",
        "88.198.132.97",
        "213.186.33.3",
        "213.150.194.34",
        "199.127.196.39",
        "193.194.90.44",
        "196.3.190.34",
        "46.23.125.254",
        "212.43.17.42",
        "81.94.47.134",
        "185.17.238.95",
        "212.56.128.144",
        "154.0.193.162",
        "185.186.206.2",
        "185.17.237.220",
        "82.148.114.58",
        "92.205.181.13",
        "194.183.95.75",
        "197.159.191.53",
        "41.231.21.253",
        "34.231.238.111",
        "103.7.197.139",
        "154.25.14.242",
        "212.72.42.161",
        "154.25.4.62",
        "193.223.78.243",
        "4.35.80.5",
        "154.54.41.1",
        "84.54.64.38",
        "62.240.36.36",
        "103.151.64.31",
    };

    /// <summary>
    /// Hostnames that must never be created as reference landmarks, registry-created targets,
    /// scheduled probe targets, or transit on-demand landmarks.
    /// </summary>
    private static readonly HashSet<string> RetiredHostnames = new(StringComparer.OrdinalIgnoreCase)
    {
        "www.cyta.com.cy",
        "be18.4-icr1.lat.cyta-ip.net",
        "www.nic.ad",
        "www.nic.ga",
        "www.gov.bb",
        "ns1.nic.bb",
        "bh-amh-as51375.anchors.atlas.ripe.net",
        "www.nic.bs",
        "www.gov.bw",
        "www.gov.bz",
        "www.nic.cd",
        "www.nic.cf",
        "www.nic.cg",
        "www.gov.cv",
        "www.nic.dm",
        "www.nic.dz",
        "www.nic.gq",
        "www.gov.jm",
        "www.gov.kn",
        "jo-amm-as9038.anchors.atlas.ripe.net",
        "kw-kwi-as42961.anchors.atlas.ripe.net",
        "www.monaco.mc",
        "www.nic.ml",
        "www.melita.com",
        "www.nic.kn",
        "www.nic.kw",
        "www.nic.me",
        "www.gov.na",
        "om-mct-as206350.anchors.atlas.ripe.net",
        "www.nic.pg",
        "www.nic.sc",
        "qa-doh-as8781.anchors.atlas.ripe.net",
        "www.nic.sm",
        "www.gov.st",
        "www.nic.st",
        "www.nic.tm",
        "tn-tun-as5438.anchors.atlas.ripe.net",
        "www.nic.vc",
        "www.gov.vu",
        "fra06.atlas.cogentco.com",
        "5-1-27.ear5.amsterdam1.level3.net",
        "lag-150.ear1.newyork1.level3.net",
        "dca01.atlas.cogentco.com",
        "uz-tas-as8193.anchors.atlas.ripe.net",
    };

    internal static bool IsForbiddenLandmark(string? hostname, string? ipv4, int? asn = null) =>
        AtlasGeoReferenceAnycastExclusion.IsExcludedLandmark(hostname, ipv4, asn)
        || IsRetiredHostname(hostname)
        || IsRetiredIpv4(ipv4);

    /// <summary>
    /// Guard for input paths: it returns silently when the target is allowed and otherwise throws
    /// ArgumentException with RejectionMessage, which does not say which check matched.
    /// </summary>
    internal static void RequireAllowedLandmark(string? hostname, string? ipv4, int? asn = null)
    {
        if (!IsForbiddenLandmark(hostname, ipv4, asn))
        {
            return;
        }

        throw new ArgumentException(RejectionMessage);
    }

    internal static bool IsRetiredHostname(string? hostname) =>
        !string.IsNullOrWhiteSpace(hostname)
        && RetiredHostnames.Contains(hostname.Trim());

    /// <summary>
    /// The IPv4 is compared as exact text after trimming, not parsed, so a listed address written
    /// another way, such as with leading zeros, does not match.
    /// </summary>
    internal static bool IsRetiredIpv4(string? ipv4) =>
        !string.IsNullOrWhiteSpace(ipv4)
        && RetiredIpv4.Contains(ipv4.Trim());
}
