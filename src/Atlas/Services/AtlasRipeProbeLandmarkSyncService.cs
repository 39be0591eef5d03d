/*
 * Mirrors the connected RIPE Atlas probes into the geo reference target table. It fetches probes
 * from the catalog client, optionally limited to the configured countries, and loads the matching
 * rows with duplicates retired. It then creates, revives or refreshes one row per eligible probe
 * in a single DbContext and saves once at the end. Progress is reported at the start, periodically
 * during the loop and at the end, and the result returns the upsert count plus the newly created
 * probes.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services;

public sealed class AtlasRipeProbeLandmarkSyncService : IAtlasRipeProbeLandmarkSyncService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly AtlasConfig _atlasConfig;
    private readonly IRipeAtlasProbeCatalogClient _probeCatalogClient;
    private readonly ILogger<AtlasRipeProbeLandmarkSyncService> _logger;

    /// <summary>
    /// Only new rows get a priority, computed as this base plus the probe id. Example: probe 6001
    /// gets 106001. Existing rows keep whatever priority they have.
    /// </summary>
    private const int RipeProbeLandmarkPriorityBase = 100_000;

    public AtlasRipeProbeLandmarkSyncService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        AtlasConfig atlasConfig,
        IRipeAtlasProbeCatalogClient probeCatalogClient,
        ILogger<AtlasRipeProbeLandmarkSyncService> logger)
    {
        _dbFactory = dbFactory;
        _atlasConfig = atlasConfig;
        _probeCatalogClient = probeCatalogClient;
        _logger = logger;
    }

    public Task<AtlasRipeProbeLandmarkSyncResult> SyncProbeLandmarksAsync(
        CancellationToken cancellationToken = default) =>
        SyncProbeLandmarksAsync(progress: null, cancellationToken);

    public async Task<AtlasRipeProbeLandmarkSyncResult> SyncProbeLandmarksAsync(
        ITaskCycleProgress? progress,
        CancellationToken cancellationToken = default)
    {
        // Without RIPE configuration the catalog is never called and an empty result is returned.
        if (!_atlasConfig.IsRipeConfigured)
        {
            return new AtlasRipeProbeLandmarkSyncResult(0, Array.Empty<AtlasRipeProbeLandmarkNewProbe>());
        }

        var countryFilter = ParseCountryFilter(_atlasConfig.RipeProbeLandmarkSyncCountries);
        var credentials = new RipeAtlasCredentials(_atlasConfig.ResolveRipeApiKey());
        var probes = await _probeCatalogClient
            .ListAllConnectedProbesAsync(credentials, countryFilter, cancellationToken)
            .ConfigureAwait(false);

        if (probes.Count == 0)
        {
            return new AtlasRipeProbeLandmarkSyncResult(0, Array.Empty<AtlasRipeProbeLandmarkNewProbe>());
        }

        // This initial report shows 0 of the full probe count.
        await AtlasTaskProgressReporting.ReportPhaseIfPresentAsync(
                progress,
                "geo_reference_sync_probes",
                "Geo reference sync: RIPE probe landmarks",
                0,
                probes.Count,
                cancellationToken,
                unit: "probes",
                counters: null)
            .ConfigureAwait(false);

        var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using (db.ConfigureAwait(false))
        {
            var externalIds = probes.Select(p => AtlasRipeProbeLandmarkExternalId.Format(p.ProbeId)).ToList();
            // One timestamp is shared by the CreatedAtUtc of new rows and the DeletedAt of retired
            // duplicates in this run.
            var utcNow = DateTime.UtcNow;
            // Retired duplicates are changed on tracked entities in this same context, so the
            // SaveChangesAsync below persists them together with the upserts.
            var existing = await AtlasRipeProbeLandmarkCatalogLookup
                .LoadCanonicalByExternalIdAsync(db, externalIds, utcNow, retireDuplicateRows: true, cancellationToken)
                .ConfigureAwait(false);

            var upserted = 0;
            var newProbes = new List<AtlasRipeProbeLandmarkNewProbe>();
            var processed = 0;
            foreach (var probe in probes)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Every probe is counted, including ineligible ones, so the final count equals
                // probes.Count.
                var processedCount = ++processed;
                var tag = AtlasRipeProbeLandmarkExternalId.Format(probe.ProbeId);
                // An ineligible probe is skipped before its matched row is touched, so that row
                // keeps its current fields and active state.
                existing.TryGetValue(tag, out var row);

                if (!AtlasGeoReferenceTargetRequirements.IsEligibleLandmark(probe.Hostname, probe.Ipv4))
                {
                    continue;
                }

                // Example: country " nl" becomes "NL", giving the name "RIPE Atlas probe 123
                // (NL)". With no country the suffix is left off.
                var country = probe.CountryCode?.Trim().ToUpperInvariant();
                var name = country is null
                    ? $"RIPE Atlas probe {probe.ProbeId}"
                    : $"RIPE Atlas probe {probe.ProbeId} ({country})";

                if (row is null)
                {
                    row = new AtlasGeoReferenceTargetEntity
                    {
                        Id = Guid.NewGuid(),
                        ExternalId = tag,
                        SourceKind = AtlasGeoReferenceSourceKind.RipeProbe,
                        CreatedAtUtc = utcNow,
                        Priority = RipeProbeLandmarkPriorityBase + probe.ProbeId,
                    };
                    db.AtlasGeoReferenceTargets.Add(row);
                    // Recording the new row means a probe id repeated later in the list updates
                    // this row instead of inserting a second one.
                    existing[tag] = row;
                    upserted++;
                    newProbes.Add(new AtlasRipeProbeLandmarkNewProbe(
                        probe.ProbeId,
                        probe.Latitude,
                        probe.Longitude,
                        country,
                        probe.Hostname?.Trim(),
                        probe.Ipv4?.Trim()));
                }
                else if (row.DeletedAt is not null)
                {
                    // A revived row counts as upserted but is not added to NewProbes. A row that
                    // was not deleted is refreshed without being counted.
                    row.DeletedAt = null;
                    upserted++;
                }

                if (row is not null)
                {
                    // These fields are overwritten from the catalog on every run, and the row is
                    // marked active again.
                    row.Name = name;
                    row.Hostname = probe.Hostname?.Trim();
                    row.Ipv4 = probe.Ipv4?.Trim();
                    row.City = probe.City?.Trim();
                    row.Latitude = probe.Latitude;
                    row.Longitude = probe.Longitude;
                    row.CountryCode = country;
                    row.SourceKind = AtlasGeoReferenceSourceKind.RipeProbe;
                    row.IsActive = true;

                    // The report fires when the running count is a multiple of 25 and reaches this
                    // point. If the 25th, 50th and so on probe is ineligible, that report is
                    // skipped.
                    if (processedCount % 25 == 0)
                    {
                        await AtlasTaskProgressReporting.ReportPhaseIfPresentAsync(
                                progress,
                                "geo_reference_sync_probes",
                                "Geo reference sync: RIPE probe landmarks",
                                processedCount,
                                probes.Count,
                                cancellationToken,
                                unit: "probes",
                                counters: new Dictionary<string, int>
                                {
                                    ["upserted"] = upserted,
                                    ["new_probes"] = newProbes.Count,
                                })
                            .ConfigureAwait(false);
                    }
                }
            }

            // HasChanges covers field refreshes and retired duplicates even when nothing was
            // created or revived.
            if (upserted > 0 || db.ChangeTracker.HasChanges())
            {
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }

            await AtlasTaskProgressReporting.ReportPhaseIfPresentAsync(
                    progress,
                    "geo_reference_sync_probes",
                    "Geo reference sync: RIPE probe landmarks",
                    processed,
                    probes.Count,
                    cancellationToken,
                    unit: "probes",
                    counters: new Dictionary<string, int>
                    {
                        ["upserted"] = upserted,
                        ["new_probes"] = newProbes.Count,
                    })
                .ConfigureAwait(false);

            _logger.LogInformation(
                "RIPE Atlas probe landmark sync upserted {Count} probe landmark row(s); {NewCount} new probe(s).",
                upserted,
                newProbes.Count);

            return new AtlasRipeProbeLandmarkSyncResult(upserted, newProbes);
        }
    }

    /// <summary>
    /// Example: " de, fr ,," becomes {"DE","FR"}. Null or blank input yields null, which is passed
    /// on to the catalog client as the filter.
    /// </summary>
    private static HashSet<string>? ParseCountryFilter(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        return raw
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(c => c.ToUpperInvariant())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Synchronous entry point that wraps the async overload in SyncOverAsync.Run, with no progress
    /// reporting.
    /// </summary>
    public AtlasRipeProbeLandmarkSyncResult SyncProbeLandmarks(
        CancellationToken cancellationToken = default) =>
        AlreLio.Shared.Hosting.SyncOverAsync.Run(() => SyncProbeLandmarksAsync(cancellationToken));
}
