/*
 * Resolves airport codes, country codes and city names to a named location with coordinates. Two
 * dictionaries are built once when the type is first used, and city lookups scan the country
 * catalog directly. Both dictionaries draw on that same catalog; the airport index also holds a
 * fixed airport table plus keys derived from catalog names. All lookups ignore case, and each
 * method reports a miss through its bool result with a null location.
 */
namespace AlreLio.Atlas.Services;

/// <summary>
/// Static coordinate lookup for IATA airports, country-level, and city-level locations.
/// </summary>
public static class AtlasLocationCoordinateLookup
{
    /// <summary>
    /// Static initializers run in declaration order, so this index is built before CountryIndex;
    /// neither builder reads the other's result.
    /// </summary>
    private static readonly Dictionary<string, AtlasResolvedLocation> IataIndex = BuildIataIndex();
    private static readonly Dictionary<string, AtlasResolvedLocation> CountryIndex = BuildCountryIndex();

    public static bool TryResolveIata(string iata, out AtlasResolvedLocation? location)
    {
        // The uppercasing adds nothing beyond the dictionary's ignore-case comparer, but a null
        // code throws here before any lookup.
        if (IataIndex.TryGetValue(iata.ToUpperInvariant(), out location))
            return true;

        location = null;
        return false;
    }

    public static bool TryResolveCountry(string countryCode, out AtlasResolvedLocation? location)
    {
        return CountryIndex.TryGetValue(countryCode.ToUpperInvariant(), out location);
    }

    public static bool TryResolveCity(string city, string? countryCode, out AtlasResolvedLocation? location)
    {
        // Scans in catalog order and returns the first entry whose name matches city, ignoring
        // case. A null countryCode accepts any country; otherwise the code must also match.
        foreach (var (cc, name, lat, lon) in Seed.AtlasIsoCountryCatalog.All)
        {
            if (name.Equals(city, StringComparison.OrdinalIgnoreCase) &&
                (countryCode is null || cc.Equals(countryCode, StringComparison.OrdinalIgnoreCase)))
            {
                location = new AtlasResolvedLocation(name, cc, lat, lon);
                return true;
            }
        }

        location = null;
        return false;
    }

    private static Dictionary<string, AtlasResolvedLocation> BuildCountryIndex()
    {
        var dict = new Dictionary<string, AtlasResolvedLocation>(StringComparer.OrdinalIgnoreCase);
        foreach (var (cc, name, lat, lon) in Seed.AtlasIsoCountryCatalog.All)
        {
            // Assigning through the indexer means a repeated country code keeps the last catalog
            // entry instead of throwing.
            dict[cc] = new AtlasResolvedLocation(name, cc, lat, lon);
        }

        return dict;
    }

    private static Dictionary<string, AtlasResolvedLocation> BuildIataIndex()
    {
        var dict = new Dictionary<string, AtlasResolvedLocation>(StringComparer.OrdinalIgnoreCase)
        {
            ["AMS"] = new("Amsterdam", "NL", 52.3105, 4.7683),
            ["FRA"] = new("Frankfurt", "DE", 50.0379, 8.5622),
            ["LHR"] = new("London", "GB", 51.47, -0.4543),
            ["CDG"] = new("Paris", "FR", 49.0097, 2.5479),
            ["ORD"] = new("Chicago", "US", 41.9742, -87.9073),
            ["DCA"] = new("Ashburn", "US", 38.8512, -77.0402),
            ["IAD"] = new("Ashburn", "US", 38.9531, -77.4565),
            ["SJC"] = new("San Jose", "US", 37.3639, -121.9289),
            ["JFK"] = new("New York", "US", 40.6413, -73.7781),
            ["SEA"] = new("Seattle", "US", 47.4502, -122.3088),
            ["SIN"] = new("Singapore", "SG", 1.3644, 103.9915),
            ["HKG"] = new("Hong Kong", "HK", 22.308, 113.9185),
            ["NRT"] = new("Tokyo", "JP", 35.772, 140.3929),
            ["DXB"] = new("Dubai", "AE", 25.2532, 55.3657),
            ["SYD"] = new("Sydney", "AU", -33.9399, 151.1753),
            ["BNE"] = new("Brisbane", "AU", -27.3842, 153.1175),
            ["BLR"] = new("Bangalore", "IN", 13.1986, 77.7066),
            ["MIA"] = new("Miami", "US", 25.7959, -80.287),
            ["MXP"] = new("Milan", "IT", 45.6306, 8.7281),
            ["PMO"] = new("Palermo", "IT", 38.1759, 13.091),
            ["DAL"] = new("Dallas", "US", 32.8998, -97.0403),
            ["YYZ"] = new("Toronto", "CA", 43.6777, -79.6248),
            ["GRU"] = new("Sao Paulo", "BR", -23.4356, -46.4731),
            ["ICN"] = new("Seoul", "KR", 37.4602, 126.4407),
            ["CPT"] = new("Cape Town", "ZA", -33.9648, 18.6017),
        };

        foreach (var (cc, name, lat, lon) in Seed.AtlasIsoCountryCatalog.All)
        {
            // Derives a fallback key from the first three letters of each catalog name,
            // uppercased; names shorter than three characters get no key. For example, a name
            // starting "Ams" gives "AMS", which the fixed table already holds, so it is skipped.
            var orgAbbrev = name.Length >= 3 ? name[..3].ToUpperInvariant() : null;
            // The ContainsKey check keeps fixed airports ahead of derived keys; when two catalog
            // names share a prefix, the first in catalog order wins.
            if (orgAbbrev is not null && !dict.ContainsKey(orgAbbrev))
            {
                dict[orgAbbrev] = new AtlasResolvedLocation(name, cc, lat, lon);
            }
        }

        return dict;
    }
}
