using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Seed;

/// <summary>
/// CAIDA Ark PoP vantage points (<c>admin/start-vp</c>, PCH IPv4 /24 hosts) as optional world landmarks.
/// Each host is an independent measurement center — not a universal reference RTT column.
/// </summary>
internal static class AtlasGeoReferenceCaidaArkCatalog
{
    /// <summary>
    /// Lazy iterator: rows and Guids are created anew on each enumeration, and priorities run
    /// upward from startPriority in listing order. With 40 rows starting at 100 they take 100 to
    /// 139, so the next seeder should start at 140.
    /// </summary>
    internal static IEnumerable<AtlasGeoReferenceTargetEntity> BuildRows(DateTime now, int startPriority)
    {
        var priority = startPriority;
        // Listing order fixes each row's priority; moving, adding or removing a row renumbers
        // every row after it.
        yield return Row(now, ref priority, "Vienna", "AT", "78.41.116.2", null, 48.2049, 16.3662,
            "vie-at.ark.caida.org", 35492);

        yield return Row(now, ref priority, "Perth", "AU", "113.197.9.170", null, -31.9505, 115.8605,
            "per-au.ark.caida.org", 7575);

        yield return Row(now, ref priority, "Dhaka", "BD", "119.40.82.245", null, 23.7018, 90.3742,
            "dac-bd.ark.caida.org", 24122);

        yield return Row(now, ref priority, "Rio de Janeiro", "BR", "200.159.255.29", null, -22.8305, -43.2192,
            "gig-br.ark.caida.org", 1916);

        yield return Row(now, ref priority, "Sao Paulo", "BR", "200.160.7.159", null, -23.5505, -46.6333,
            "sao-br.ark.caida.org", 22548);

        yield return Row(now, ref priority, "Toronto", "CA", "205.189.33.78", null, 43.6319, -79.3716,
            "yto-ca.ark.caida.org", 53904);

        yield return Row(now, ref priority, "Geneva", "CH", "46.20.241.26", null, 46.2052, 6.142,
            "gva-ch.ark.caida.org", 25091);

        yield return Row(now, ref priority, "Nicosia", "CY", "91.184.204.124", null, 35.1856, 33.3823,
            "nic-cy.ark.caida.org", 35432);

        yield return Row(now, ref priority, "Bremen", "DE", "77.22.19.99", null, 53.0793, 8.8017,
            "bre-de.ark.caida.org", 3209);

        yield return Row(now, ref priority, "Leipzig", "DE", "139.18.1.244", null, 51.3397, 12.3731,
            "lej-de.ark.caida.org", 680);

        yield return Row(now, ref priority, "Munich", "DE", "131.159.14.83", null, 48.1351, 11.5820,
            "muc-de.ark.caida.org", 209335);

        yield return Row(now, ref priority, "Barcelona", "ES", "84.88.81.122", null, 41.3891, 2.1606,
            "bcn-es.ark.caida.org", 13041);

        yield return Row(now, ref priority, "Pamplona", "ES", "130.206.158.142", null, 42.8125, -1.6458,
            "pna-es.ark.caida.org", 766);

        yield return Row(now, ref priority, "Helsinki", "FI", "195.148.124.66", null, 60.1717, 24.9349,
            "hel-fi.ark.caida.org", 1741);

        yield return Row(now, ref priority, "Paris", "FR", "85.31.196.71", null, 48.8582, 2.3387,
            "cdg-fr.ark.caida.org", 30781);

        yield return Row(now, ref priority, "Banjul", "GM", "196.46.233.22", null, 13.4549, -16.5790,
            "bjl-gm.ark.caida.org", 37309);

        yield return Row(now, ref priority, "Dublin", "IE", "193.1.193.136", null, 53.3472, -6.2439,
            "dub-ie.ark.caida.org", 1213);

        yield return Row(now, ref priority, "Shannon", "IE", "193.1.101.205", null, 52.7038, -8.8642,
            "snn-ie.ark.caida.org", 1213);

        yield return Row(now, ref priority, "Tokyo", "JP", "203.181.248.51", null, 35.69, 139.69,
            "nrt-jp.ark.caida.org", 7660);

        yield return Row(now, ref priority, "Monterrey", "MX", "200.94.183.154", null, 25.6866, -100.3161,
            "mty-mx.ark.caida.org", 22894);

        yield return Row(now, ref priority, "Amsterdam", "NL", "193.0.0.168", null, 52.3824, 4.8995,
            "ams3-nl.ark.caida.org", 3333);

        yield return Row(now, ref priority, "Amsterdam", "NL", "213.46.228.229", null, 52.3824, 4.8995,
            "ams5-nl.ark.caida.org", 6830);

        yield return Row(now, ref priority, "Amsterdam", "NL", "192.42.115.140", null, 52.3824, 4.8995,
            "ams7-nl.ark.caida.org", 1103);

        yield return Row(now, ref priority, "Oslo", "NO", "128.39.36.95", null, 59.9463, 10.7541,
            "osl-no.ark.caida.org", 224);

        yield return Row(now, ref priority, "Kathmandu", "NP", "202.52.0.24", null, 27.7172, 85.3240,
            "ktm-np.ark.caida.org", 45170);

        yield return Row(now, ref priority, "Manila", "PH", "202.90.158.5", null, 14.5955, 120.9721,
            "mnl-ph.ark.caida.org", 9821);

        yield return Row(now, ref priority, "Kigali", "RW", "197.243.51.140", null, -1.9441, 30.0619,
            "kgl-rw.ark.caida.org", 37228);

        yield return Row(now, ref priority, "Stockholm", "SE", "194.68.13.6", null, 59.3247, 18.056,
            "arn-se.ark.caida.org", 2603);

        yield return Row(now, ref priority, "Singapore", "SG", "203.123.48.15", null, 1.3667, 103.8,
            "sin-sg.ark.caida.org", 37989);

        yield return Row(now, ref priority, "Taipei", "TW", "211.79.61.157", null, 25.0330, 121.5654,
            "tpe-tw.ark.caida.org", 7539);

        yield return Row(now, ref priority, "Bedford", "US", "50.138.170.121", null, 42.4906, -71.2760,
            "bed-us.ark.caida.org", 7922);

        yield return Row(now, ref priority, "Eugene", "US", "128.223.157.8", null, 44.0521, -123.0868,
            "eug-us.ark.caida.org", 3582);

        yield return Row(now, ref priority, "Honolulu", "US", "205.166.205.222", null, 21.3069, -157.8583,
            "hnl-us.ark.caida.org", 6360);

        yield return Row(now, ref priority, "Washington", "US", "192.149.252.140", null, 38.9072, -77.0369,
            "iad-us.ark.caida.org", 10745);

        yield return Row(now, ref priority, "New York", "US", "216.66.30.102", null, 40.7128, -74.0060,
            "jfk-us.ark.caida.org", 6939);

        yield return Row(now, ref priority, "Lexington", "US", "96.29.241.159", null, 38.0406, -84.5037,
            "lex-us.ark.caida.org", 10796);

        yield return Row(now, ref priority, "New Orleans", "US", "98.164.118.12", null, 29.9511, -90.0715,
            "msy-us.ark.caida.org", 22773);

        yield return Row(now, ref priority, "Chicago", "US", "140.192.218.138", null, 41.8781, -87.6298,
            "ord-us.ark.caida.org", 20130);

        yield return Row(now, ref priority, "San Diego", "US", "192.172.226.247", null, 32.7157, -117.1611,
            "san-us.ark.caida.org", 1909);

        yield return Row(now, ref priority, "San Diego", "US", "174.65.138.129", null, 32.7157, -117.1611,
            "san2-us.ark.caida.org", 22773);

        yield return Row(now, ref priority, "San Jose", "US", "64.71.191.54", null, 37.3382, -121.8863,
            "sjc2-us.ark.caida.org", 6939);

        yield return Row(now, ref priority, "San Carlos", "US", "149.20.54.219", null, 37.5072, -122.2605,
            "sql-us.ark.caida.org", 1280);

        yield return Row(now, ref priority, "Boulder", "US", "192.43.244.203", null, 40.0150, -105.2705,
            "wbu-us.ark.caida.org", 194);

        yield return Row(now, ref priority, "Pretoria", "ZA", "196.216.3.6", null, -25.7479, 28.2293,
            "pry-za.ark.caida.org", 33764);
    }

    /// <summary>
    /// Every row is active and has no IPv6 unless one is passed; priority is read, then incremented
    /// for the caller.
    /// </summary>
    private static AtlasGeoReferenceTargetEntity Row(
        DateTime now,
        ref int priority,
        string city,
        string countryCode,
        string? ipv4,
        string? ipv6,
        double lat,
        double lon,
        string host,
        int asn) =>
        new()
        {
            Id = Guid.NewGuid(),
            Name = host,
            SourceKind = AtlasGeoReferenceSourceKind.TriangulationBootstrap,
            Hostname = host,
            Ipv4 = ipv4,
            Ipv6 = ipv6,
            Latitude = lat,
            Longitude = lon,
            City = city,
            CountryCode = countryCode,
            Asn = asn,
            Priority = priority++,
            IsActive = true,
            CreatedAtUtc = now,
        };
}
