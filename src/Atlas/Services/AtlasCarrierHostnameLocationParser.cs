using System.Text.RegularExpressions;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Parses tier-1 carrier hostnames (Lumen, Cogent) to build carrier-aware geo priors (e.g. a Frankfurt IP with a Paris PTR).
/// </summary>
public static partial class AtlasCarrierHostnameLocationParser
{
    /// <summary>
    /// Keys must stay in step with the alternation in LumenCityRegex: a token the regex captures
    /// but this map lacks is skipped silently, and a key the regex never produces is unreachable.
    /// </summary>
    private static readonly Dictionary<string, string> LumenCityNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["frankfurt"] = "Frankfurt",
        ["amsterdam"] = "Amsterdam",
        ["paris"] = "Paris",
        ["newyork"] = "New York",
        ["sanjose"] = "San Jose",
        ["london"] = "London",
        ["chicago"] = "Chicago",
        ["dallas"] = "Dallas",
        ["miami"] = "Miami",
        ["seattle"] = "Seattle",
        ["tokyo"] = "Tokyo",
        ["singapore"] = "Singapore"
    };

    /// <summary>
    /// Radius for IATA-derived carrier hostname anchors (Cogent, RIPE Atlas anchors).
    /// </summary>
    private const double IataCarrierGeoRadiusKm = 50;

    /// <summary>
    /// Radius for Lumen city-token hostnames, which still carry a city name but no airport code.
    /// </summary>
    private const double LumenCityNameGeoRadiusKm = 50;

    /// <summary>
    /// Radius for country-fallback hostnames (airport/city not resolvable, but country is known).
    /// </summary>
    private const double CountryFallbackGeoRadiusKm = 200;

    /// <summary>
    /// Attempts to derive a hostname-derived location prior. Returns false when the hostname carries no usable
    /// geo signal at all (unknown carrier, unrecognized airport code, and no city tokens).
    /// </summary>
    public static bool TryParse(string? hostname, int? asn, out ParsedCarrierLocation? location)
    {
        location = null;
        if (string.IsNullOrWhiteSpace(hostname))
        {
            return false;
        }

        // Normalizes before matching because the regexes are anchored and lowercase-only;
        // "FRA03.atlas.cogentco.com." becomes "fra03.atlas.cogentco.com", and the trailing root
        // dot would otherwise break the "$" anchor.
        var host = hostname.Trim().TrimEnd('.').ToLowerInvariant();
        var carrierKind = AtlasTier1CarrierRegistry.ResolveCarrier(host, asn);

        // RIPE anchor: fr-nce-as13278.anchors.atlas.ripe.net — URL/2-letter country token outranks IATA.
        var ripeMatch = RipeAnchorRegex().Match(host);
        if (ripeMatch.Success)
        {
            // The country comes from the hostname token, not from the IATA lookup, so an anchor
            // keeps its labelled country even when the airport resolves elsewhere.
            var urlCountryCode = ripeMatch.Groups[1].Value.ToUpperInvariant();
            var iata = ripeMatch.Groups[2].Value.ToUpperInvariant();
            if (AtlasLocationCoordinateLookup.TryResolveIata(iata, out var iataResolved))
            {
                location = new ParsedCarrierLocation(
                    iataResolved.City,
                    urlCountryCode,
                    iataResolved.Latitude,
                    iataResolved.Longitude,
                    carrierKind,
                    asn,
                    AtlasHopRefinementStatusKind.NotNeeded,
                    IataCarrierGeoRadiusKm);
                return true;
            }

            // Reached only when the IATA code is unknown; the coordinates are the country's
            // representative point, hence the wider 200 km radius.
            if (AtlasLocationCoordinateLookup.TryResolveCountry(urlCountryCode, out var countryResolved))
            {
                location = new ParsedCarrierLocation(
                    countryResolved.City,
                    urlCountryCode,
                    countryResolved.Latitude,
                    countryResolved.Longitude,
                    carrierKind,
                    asn,
                    AtlasHopRefinementStatusKind.NotNeeded,
                    CountryFallbackGeoRadiusKm);
                return true;
            }
        }

        // Cogent: fra03.atlas.cogentco.com → Frankfurt.
        var cogentMatch = CogentAtlasRegex().Match(host);
        // A Cogent name whose airport code does not resolve falls through to the Lumen scan rather
        // than returning false.
        if (cogentMatch.Success && AtlasLocationCoordinateLookup.TryResolveIata(cogentMatch.Groups[1].Value.ToUpperInvariant(), out var cogent))
        {
            // Carrier kind is fixed to Cogent regardless of what the registry resolved, and 174
            // fills in only when no ASN was supplied.
            location = new ParsedCarrierLocation(
                cogent.City,
                cogent.CountryCode,
                cogent.Latitude,
                cogent.Longitude,
                AtlasCarrierKind.Cogent,
                asn ?? 174,
                AtlasHopRefinementStatusKind.NotNeeded,
                IataCarrierGeoRadiusKm);
            return true;
        }

        // Lumen/Level3: snmp-xge-frankfurt-01.ae0.0.bdr01... → Frankfurt (city-only token, no airport code).
        foreach (var cityToken in LumenCityTokens(host))
        {
            if (AtlasLocationCoordinateLookup.TryResolveCity(cityToken, null, out var lumen))
            {
                // As with Cogent, the registry result is ignored and 3356 is only a default for a
                // missing ASN.
                location = new ParsedCarrierLocation(
                    lumen.City,
                    lumen.CountryCode,
                    lumen.Latitude,
                    lumen.Longitude,
                    AtlasCarrierKind.Lumen,
                    asn ?? 3356,
                    AtlasHopRefinementStatusKind.NotNeeded,
                    LumenCityNameGeoRadiusKm);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reports which token matched without checking that it resolves, so it can name a source even
    /// when TryParse returns false.
    /// </summary>
    public static string? DescribeLocationParseSource(string? hostname)
    {
        if (string.IsNullOrWhiteSpace(hostname))
        {
            return null;
        }

        var host = hostname.Trim().TrimEnd('.').ToLowerInvariant();

        var ripeMatch = RipeAnchorRegex().Match(host);
        if (ripeMatch.Success)
        {
            return $"IATA {ripeMatch.Groups[2].Value.ToUpperInvariant()}";
        }

        var cogentMatch = CogentAtlasRegex().Match(host);
        if (cogentMatch.Success)
        {
            return $"IATA {cogentMatch.Groups[1].Value.ToUpperInvariant()}";
        }

        // Returns on the first yielded city; the loop never iterates past one element.
        foreach (var cityToken in LumenCityTokens(host))
        {
            return $"City {cityToken}";
        }

        return null;
    }

    private static IEnumerable<string> LumenCityTokens(string host)
    {
        foreach (Match match in LumenCityRegex().Matches(host))
        {
            var token = match.Groups[1].Value;
            if (LumenCityNames.TryGetValue(token, out var city))
            {
                // Yields the display name, such as "New York" for "newyork", which is what
                // TryResolveCity receives.
                yield return city;
            }
        }
    }

    // fr-nce-as13278.anchors.atlas.ripe.net
    [GeneratedRegex(@"^([a-z]{2})-([a-z]{3})-as\d+\.anchors\.atlas\.ripe\.net$", RegexOptions.CultureInvariant)]
    private static partial Regex RipeAnchorRegex();

    // fra03.atlas.cogentco.com
    [GeneratedRegex(@"^([a-z]{3})\d+\.atlas\.cogentco\.com$", RegexOptions.CultureInvariant)]
    private static partial Regex CogentAtlasRegex();

    // snmp-xge-frankfurt-01.ae0.0.bdr01.fra50.lumen.tech — no airport code, so match known metro names
    // (optionally followed by digits) and resolve them by city name.
    [GeneratedRegex(@"(frankfurt|amsterdam|paris|newyork|sanjose|london|chicago|dallas|miami|seattle|tokyo|singapore)\d*", RegexOptions.CultureInvariant)]
    private static partial Regex LumenCityRegex();
}
