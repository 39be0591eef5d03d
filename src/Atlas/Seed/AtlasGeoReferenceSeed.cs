/*
 * Reconciles the stored geo-reference landmarks with built-in catalogs and saves everything once
 * at the end. EnsureSeedAsync loads the stored landmarks and soft-deletes duplicates that share a
 * lookup key. It then feeds six catalogs in a fixed order through UpsertRow, which updates a row
 * by hostname or inserts it, and skips rows that have no probe address or are forbidden. A running
 * priority is carried from one catalog to the next, and the countries of accepted rows are
 * gathered for the national supplement. Two sweeps then retire stored rows that lack a probe
 * address or are forbidden.
 */
using AlreLio.Atlas.Services;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Data;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Seed;

/// <summary>
/// Verified RIPE anchors + Tier‑1 backbone nodes (reverse-DNS from bdrmapIT reference).
/// </summary>
public static class AtlasGeoReferenceSeed
{
    /// <summary>
    /// Rerunning finds earlier catalog rows under the same hostnames and updates them in place
    /// rather than inserting new ones. Nothing is written until the final SaveChangesAsync, so a
    /// cancellation or failure before it persists none of the changes.
    /// </summary>
    public static async Task EnsureSeedAsync(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var now = DateTime.UtcNow;

        // IgnoreQueryFilters also returns soft-deleted rows, so a catalog hostname that was
        // retired earlier is revived instead of being inserted again. Rows with neither Hostname
        // nor ExternalId are not loaded and can never be matched.
        var existingRows = await db.AtlasGeoReferenceTargets
            .IgnoreQueryFilters()
            .Where(x => x.Hostname != null || x.ExternalId != null)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Must run before the lookup is built; both steps use the same key and ordering, so the
        // row kept in the lookup is the one left undeleted.
        DeduplicateLandmarkRows(existingRows, now);

        var existing = BuildExistingLookup(existingRows);

        // Case-insensitive, so "de" and "DE" count as one country.
        var coveredCountries = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var priority = 0;

        foreach (var row in AtlasGeoReferenceRipeAnchorCatalog.BuildRows(now, priority))
        {
            // Priority advances before the filters in UpsertRow, so skipped rows still use up
            // numbers. If the RIPE catalog yields priorities 0 to 41, the NLNOG catalog starts at
            // 42; a catalog that yields nothing leaves the counter unchanged.
            priority = row.Priority + 1;
            UpsertRow(db, existing, row, coveredCountries);
        }

        foreach (var row in AtlasGeoReferenceNlnogRingCatalog.BuildRows(now, priority))
        {
            priority = row.Priority + 1;
            UpsertRow(db, existing, row, coveredCountries);
        }

        foreach (var row in AtlasGeoReferenceCaidaArkCatalog.BuildRows(now, priority))
        {
            priority = row.Priority + 1;
            UpsertRow(db, existing, row, coveredCountries);
        }

        // Only this catalog reads coveredCountries. When it is enumerated, the set already holds
        // the countries of the accepted RIPE, NLNOG and CAIDA rows; Tier-1 and city rows come
        // later and cannot affect it.
        foreach (var row in AtlasGeoReferenceNationalSupplement.BuildRows(now, coveredCountries, priority))
        {
            priority = row.Priority + 1;
            UpsertRow(db, existing, row, coveredCountries);
        }

        foreach (var row in BuildTier1Rows(now, priority))
        {
            priority = row.Priority + 1;
            UpsertRow(db, existing, row, coveredCountries);
        }

        // UpsertRow overwrites matching rows, so a hostname listed by several catalogs ends up
        // with the values, including priority, of the last catalog that lists it.
        foreach (var row in AtlasGeoReferenceCitySupplement.BuildRows(now, priority))
        {
            priority = row.Priority + 1;
            UpsertRow(db, existing, row, coveredCountries);
        }

        // These sweeps query the database, so rows added earlier in this call are not returned
        // yet; those rows already passed the same checks in UpsertRow.
        await SoftDeleteUnprobeableLandmarksAsync(db, now, cancellationToken).ConfigureAwait(false);
        await SoftDeleteForbiddenLandmarksAsync(db, now, cancellationToken).ConfigureAwait(false);

        // This one save persists the deduplication, the upserts and both sweeps together.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private static Dictionary<string, AtlasGeoReferenceTargetEntity> BuildExistingLookup(
        IReadOnlyList<AtlasGeoReferenceTargetEntity> rows)
    {
        var lookup = new Dictionary<string, AtlasGeoReferenceTargetEntity>(
            StringComparer.OrdinalIgnoreCase);

        // Groups are matched case-insensitively, so keys that differ only in letter case collapse
        // into one entry.
        foreach (var g in rows.GroupBy(ResolveLookupKey, StringComparer.OrdinalIgnoreCase))
        {
            lookup[g.Key] = SelectCanonicalLandmark(g);
        }

        return lookup;
    }

    /// <summary>
    /// Rows loaded by EnsureSeedAsync always have Hostname or ExternalId, so Name is only reached
    /// for other rows.
    /// </summary>
    private static string ResolveLookupKey(AtlasGeoReferenceTargetEntity row) =>
        row.Hostname ?? row.ExternalId ?? row.Name;

    /// <summary>
    /// Prefers undeleted rows, then active ones, then the oldest. For example, C (live, active,
    /// newer), B (live, inactive, older) and A (deleted) are ordered C, B, A, so C is chosen.
    /// </summary>
    private static AtlasGeoReferenceTargetEntity SelectCanonicalLandmark(
        IEnumerable<AtlasGeoReferenceTargetEntity> rows) =>
        rows.OrderBy(x => x.DeletedAt.HasValue ? 1 : 0)
            .ThenBy(x => x.IsActive ? 0 : 1)
            .ThenBy(x => x.CreatedAtUtc)
            .First();

    /// <summary>
    /// Applies the same ordering as SelectCanonicalLandmark and retires every row after the first.
    /// Changes are made only on tracked entities and persist with the final save.
    /// </summary>
    private static void DeduplicateLandmarkRows(
        IReadOnlyList<AtlasGeoReferenceTargetEntity> rows,
        DateTime now)
    {
        foreach (var group in rows.GroupBy(ResolveLookupKey, StringComparer.OrdinalIgnoreCase))
        {
            var ordered = group
                .OrderBy(x => x.DeletedAt.HasValue ? 1 : 0)
                .ThenBy(x => x.IsActive ? 0 : 1)
                .ThenBy(x => x.CreatedAtUtc)
                .ToList();

            if (ordered.Count <= 1)
            {
                continue;
            }

            // Retire duplicate rows so filtered queries do not surface the same hostname twice.
            foreach (var duplicate in ordered.Skip(1))
            {
                // A row that is already deleted keeps its original DeletedAt.
                if (duplicate.DeletedAt.HasValue)
                {
                    continue;
                }

                duplicate.IsActive = false;
                duplicate.DeletedAt = now;
            }
        }
    }

    private static void UpsertRow(
        AlreLioDbContext db,
        Dictionary<string, AtlasGeoReferenceTargetEntity> existing,
        AtlasGeoReferenceTargetEntity row,
        HashSet<string> coveredCountries)
    {
        // Rejected rows neither add a country nor enter the lookup.
        if (!AtlasGeoReferenceTargetRequirements.HasProbeAddress(row.Hostname, row.Ipv4))
        {
            return;
        }

        if (AtlasGeoReferenceForbiddenLandmarkPolicy.IsForbiddenLandmark(row.Hostname, row.Ipv4, row.Asn))
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(row.CountryCode))
        {
            coveredCountries.Add(row.CountryCode);
        }

        var key = row.Hostname!;
        if (existing.TryGetValue(key, out var current))
        {
            // Id, CreatedAtUtc and ExternalId of the stored row are left untouched.
            current.Name = row.Name;
            current.SourceKind = row.SourceKind;
            current.CarrierKind = row.CarrierKind;
            current.Ipv4 = row.Ipv4;
            current.Ipv6 = row.Ipv6;
            current.Latitude = row.Latitude;
            current.Longitude = row.Longitude;
            current.City = row.City;
            current.CountryCode = row.CountryCode;
            current.Asn = row.Asn;
            current.Priority = row.Priority;
            current.Hostname = row.Hostname;
            // Clearing DeletedAt and setting IsActive revives a row that deduplication or an
            // earlier run retired.
            current.DeletedAt = null;
            current.IsActive = true;
            return;
        }

        db.AtlasGeoReferenceTargets.Add(row);
        // Registering the new entity lets a later catalog with the same hostname update this
        // pending row instead of adding a second one.
        existing[key] = row;
    }

    /// <summary>
    /// Retires landmarks without a probe address; RIPE rows are kept.
    /// </summary>
    private static async Task SoftDeleteUnprobeableLandmarksAsync(
        AlreLioDbContext db,
        DateTime now,
        CancellationToken cancellationToken)
    {
        // Unlike the initial load, this query keeps the global query filters. EF Core hands back
        // the already tracked instances for rows it is tracking.
        var tracked = await db.AtlasGeoReferenceTargets
            .Where(x => x.DeletedAt == null)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var row in tracked)
        {
            // RIPE probe rows are exempt here but not from the forbidden sweep below.
            if (row.SourceKind == AtlasGeoReferenceSourceKind.RipeProbe
                || AtlasGeoReferenceTargetRequirements.HasProbeAddress(row.Hostname, row.Ipv4))
            {
                continue;
            }

            row.IsActive = false;
            row.DeletedAt = now;
        }
    }

    private static async Task SoftDeleteForbiddenLandmarksAsync(
        AlreLioDbContext db,
        DateTime now,
        CancellationToken cancellationToken)
    {
        var tracked = await db.AtlasGeoReferenceTargets
            .Where(x => x.DeletedAt == null)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var row in tracked)
        {
            // This sweep has no source-kind exemption, so any stored row the policy flags is
            // retired, RIPE probe rows included.
            if (!AtlasGeoReferenceForbiddenLandmarkPolicy.IsForbiddenLandmark(row.Hostname, row.Ipv4, row.Asn))
            {
                continue;
            }

            row.IsActive = false;
            row.DeletedAt = now;
        }
    }

    /// <summary>
    /// An iterator, so nothing runs until EnsureSeedAsync enumerates it. Priorities start at
    /// startPriority and rise by one per node. Tuple items are carrier, city, country, IPv4,
    /// latitude, longitude, hostname and ASN.
    /// </summary>
    private static IEnumerable<AtlasGeoReferenceTargetEntity> BuildTier1Rows(DateTime now, int startPriority)
    {
        var priority = startPriority;

        // Hostname + IPv4 from CAIDA bdrmapIT reference ITDK mrglnk rows.
        var nodes = new[]
        {
            (AtlasCarrierKind.Lumen, "Frankfurt", "DE", "213.242.119.110", 50.1155, 8.6842,
                "m247-europe.ear4.frankfurt1.level3.net", 3356),
            (AtlasCarrierKind.Lumen, "Paris", "FR", "213.242.120.225", 48.8566, 2.3522,
                "ear1.paris1.level3.net", 3356),
            (AtlasCarrierKind.Lumen, "San Jose", "US", "4.68.88.33", 37.3394, -121.8950,
                "xe-8-3-0.912.edge2.sanjose1.level3.net", 3356),
            (AtlasCarrierKind.Lumen, "London", "GB", "213.242.118.1", 51.5074, -0.1278,
                "ear1.london1.level3.net", 3356),
            (AtlasCarrierKind.Lumen, "Amsterdam", "NL", "213.242.121.1", 52.3740, 4.8897,
                "ear1.amsterdam1.level3.net", 3356),

            (AtlasCarrierKind.Cogent, "Chicago", "US", "66.28.12.1", 41.9742, -87.9073,
                "ord01.atlas.cogentco.com", 174),
            (AtlasCarrierKind.Cogent, "Seattle", "US", "38.102.0.1", 47.4502, -122.3088,
                "sea02.atlas.cogentco.com", 174),
            (AtlasCarrierKind.Cogent, "New York", "US", "38.65.1.1", 40.6413, -73.7781,
                "ewr01.atlas.cogentco.com", 174),
            (AtlasCarrierKind.Cogent, "Atlanta", "US", "38.65.4.1", 33.7490, -84.3880,
                "atl01.atlas.cogentco.com", 174),
            (AtlasCarrierKind.Cogent, "Ashburn", "US", "38.102.8.1", 38.9531, -77.4565,
                "iad02.atlas.cogentco.com", 174),
            (AtlasCarrierKind.Cogent, "Washington DC", "US", "66.28.3.1", 38.9072, -77.0369,
                "dca06.atlas.cogentco.com", 174),
            (AtlasCarrierKind.Cogent, "Paris", "FR", "130.117.9.1", 49.0097, 2.5479,
                "par04.atlas.cogentco.com", 174),
            (AtlasCarrierKind.Cogent, "Amsterdam", "NL", "130.117.14.1", 52.3105, 4.7683,
                "ams03.atlas.cogentco.com", 174),
            (AtlasCarrierKind.Cogent, "Madrid", "ES", "130.117.15.1", 40.4168, -3.7038,
                "mad05.atlas.cogentco.com", 174),
            (AtlasCarrierKind.Cogent, "Frankfurt", "DE", "130.117.15.2", 50.0379, 8.5622,
                "fra03.atlas.cogentco.com", 174),
            (AtlasCarrierKind.Cogent, "Nuremberg", "DE", "130.117.4.1", 49.4521, 11.0767,
                "nue01.atlas.cogentco.com", 174),
            (AtlasCarrierKind.Cogent, "Bucharest", "RO", "130.117.15.5", 44.4268, 26.1025,
                "buh01.atlas.cogentco.com", 174),

            (AtlasCarrierKind.Sparkle, "Milan", "IT", "195.22.208.197", 45.4643, 9.1895,
                "Seabone Milan POP", 6762),
            (AtlasCarrierKind.Sparkle, "Milan", "IT", "195.22.208.210", 45.6306, 8.7281,
                "mil61-loop0.mil.seabone.net", 6762),
            (AtlasCarrierKind.Sparkle, "Milan", "IT", "195.22.208.215", 45.6306, 8.7281,
                "mil44-loop0.mil.seabone.net", 6762),
            (AtlasCarrierKind.Sparkle, "Palermo", "IT", "195.22.203.1", 38.1166, 13.3636,
                "Sicily Hub", 6762),
            (AtlasCarrierKind.Sparkle, "Rome", "IT", "195.22.204.1", 41.9028, 12.4964,
                "noc1-g0-2-73.noc.seabone.net", 6762),
            (AtlasCarrierKind.Sparkle, "Frankfurt", "DE", "195.22.214.161", 50.1155, 8.6842,
                "Seabone Frankfurt POP", 6762),
            (AtlasCarrierKind.Sparkle, "Amsterdam", "NL", "195.22.213.146", 52.3740, 4.8897,
                "Seabone Amsterdam POP", 6762),
            (AtlasCarrierKind.Sparkle, "Amsterdam", "NL", "195.22.213.197", 52.3105, 4.7683,
                "shadow-router.ams.seabone.net", 6762),
            (AtlasCarrierKind.Sparkle, "London", "GB", "195.22.210.1", 51.4700, -0.4543,
                "lon1-gw.seabone.net", 6762),
            (AtlasCarrierKind.Sparkle, "Miami", "US", "195.22.199.129", 25.7743, -80.1937,
                "Miami POP", 6762),
            (AtlasCarrierKind.Sparkle, "Ashburn", "US", "195.22.206.114", 39.0437, -77.4875,
                "US East POP", 6762),
            (AtlasCarrierKind.Sparkle, "Sao Paulo", "BR", "195.22.217.1", -23.4356, -46.4731,
                "sao1-gw.seabone.net", 6762)
        };

        // Item7 becomes both Name and Hostname, so it is also the key UpsertRow matches on. No
        // IPv6 is set for these nodes.
        foreach (var n in nodes)
        {
            yield return new AtlasGeoReferenceTargetEntity
            {
                Id = Guid.NewGuid(),
                Name = n.Item7,
                SourceKind = AtlasGeoReferenceSourceKind.TriangulationBootstrap,
                CarrierKind = n.Item1,
                Hostname = n.Item7,
                Ipv4 = n.Item4,
                Latitude = n.Item5,
                Longitude = n.Item6,
                City = n.Item2,
                CountryCode = n.Item3,
                Asn = n.Item8,
                Priority = priority++,
                IsActive = true,
                CreatedAtUtc = now
            };
        }
    }

    /// <summary>Runs <see cref="EnsureSeedAsync"/> synchronously for startup hosts.</summary>
    public static void EnsureSeed(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        CancellationToken cancellationToken = default) =>
        SyncOverAsync.Run(() => EnsureSeedAsync(dbFactory, cancellationToken));
}
