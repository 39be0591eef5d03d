/*
 * Creates, revives and updates geo-reference landmark rows from four inputs: traceroute hop
 * locations, operator requests, bootstrap anchor records and RIPE Atlas probe ping samples. Each
 * public method opens its own short-lived context from the factory, finds matching rows, and saves
 * once at the end. The three upsert paths reuse a matching row and clear its soft delete instead
 * of adding a duplicate, while the operator path refuses any match. The traceroute and bootstrap
 * paths throw rather than revive a soft-deleted row that the forbidden-landmark policy rejects.
 * Default priorities differ by source: 1000 for bootstrap, 10,000 for traceroute, 20,000 for
 * operator and 100,000 plus the probe id for RIPE probes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlreLio.Atlas.Ripe;
using AlreLio.Atlas.Seed;
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

public sealed class AtlasGeoReferenceMutationService(
    IDbContextFactory<AlreLioDbContext> dbFactory) : IAtlasGeoReferenceMutationService
{
    /// <summary>
    /// Used when the request gives no priority or a priority of zero or less.
    /// </summary>
    private const int DefaultOperatorCustomPriority = 20_000;
    /// <summary>
    /// Added to the probe id, so probe 6012 gets priority 106,012 and every RIPE probe row sorts
    /// after the fixed-priority sources.
    /// </summary>
    private const int RipeProbeLandmarkPriorityBase = 100_000;

    public async Task<AtlasGeoReferenceTargetEntity> UpsertDiscoveredLandmarkAsync(
        ParsedCarrierLocation location,
        string hopIp,
        string? hostname,
        CancellationToken cancellationToken = default)
    {
        // Validation runs on the incoming hostname, IP and ASN before any database context is
        // opened, so rejected input never reaches the database.
        AtlasGeoReferenceTargetRequirements.RequireAllowedLandmark(hostname, hopIp, location.Asn);

        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // The lookup ignores query filters, so a soft-deleted row with the same IPv4 or hostname
        // is found and revived instead of duplicated.
        var row = await FindLandmarkByProbeIdentityAsync(db, hopIp, hostname, cancellationToken)
            .ConfigureAwait(false);

        // The policy check uses the stored row's hostname, IP and ASN, not the incoming ones, and
        // runs only for deleted rows, which blocks reviving a landmark that is forbidden.
        if (row is { DeletedAt: not null }
            && AtlasGeoReferenceForbiddenLandmarkPolicy.IsForbiddenLandmark(row.Hostname, row.Ipv4, row.Asn))
        {
            throw new ArgumentException("This probe target cannot be used as a geo triangulation landmark.");
        }

        var now = DateTime.UtcNow;
        if (row == null)
        {
            // With no hostname the hop IP becomes the display name.
            row = new AtlasGeoReferenceTargetEntity
            {
                Id = Guid.NewGuid(),
                Name = hostname ?? hopIp,
                SourceKind = AtlasGeoReferenceSourceKind.TracerouteDiscovered,
                Hostname = hostname,
                Ipv4 = hopIp,
                CreatedAtUtc = now,
                IsActive = true,
                Priority = 10_000
            };
            db.AtlasGeoReferenceTargets.Add(row);
        }
        else if (row.DeletedAt != null)
        {
            row.DeletedAt = null;
            row.IsActive = true;
        }

        // Location fields are overwritten on every call, so the latest parse wins, while Name,
        // Hostname and Ipv4 of an existing row stay as they were.
        row.City = location.City;
        row.CountryCode = location.CountryCode;
        row.Latitude = location.Latitude;
        row.Longitude = location.Longitude;
        row.CarrierKind = location.CarrierKind;
        row.Asn = location.Asn;
        // Also reactivates a live row that was switched off without being deleted.
        row.IsActive = true;

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return row;
    }

    public async Task<AtlasGeoReferenceTargetEntity> AddOperatorCustomLandmarkAsync(
        CreateAtlasGeoReferenceTargetRequest request,
        CancellationToken cancellationToken = default)
    {
        if (request == null)
            throw new ArgumentNullException(nameof(request));
        if (string.IsNullOrWhiteSpace(request.Name))
            throw new ArgumentException("Name is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.Hostname))
            throw new ArgumentException("Hostname is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(request.Ipv4))
            throw new ArgumentException("IPv4 address is required.", nameof(request));

        var hostname = request.Hostname.Trim();
        var ipv4 = request.Ipv4.Trim();
        var name = request.Name.Trim();
        var city = request.City?.Trim();
        // A value such as " de " becomes "DE", and a blank value becomes empty and is stored as
        // null below.
        var countryCode = request.CountryCode?.Trim().ToUpperInvariant();
        // Only non-empty codes are length-checked, so "DEU" fails while an omitted code passes.
        if (countryCode is { Length: > 0 } && countryCode.Length != 2)
            throw new ArgumentException("Country code must be a two-letter ISO code.", nameof(request));

        AtlasGeoReferenceTargetRequirements.RequireAllowedLandmark(hostname, ipv4, request.Asn);
        AtlasGeoReferenceTargetRequirements.RequireCoordinates(request.Latitude, request.Longitude);

        // The property pattern fails on null, 0 and negatives, so each of these falls back to
        // 20,000.
        var priority = request.Priority is > 0 ? request.Priority.Value : DefaultOperatorCustomPriority;

        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // The check includes soft-deleted rows, so this path cannot re-create or revive a deleted
        // landmark and reports a conflict instead.
        var conflict = await db.AtlasGeoReferenceTargets
            .IgnoreQueryFilters()
            .AnyAsync(x => x.Hostname == hostname || x.Ipv4 == ipv4, cancellationToken)
            .ConfigureAwait(false);
        if (conflict)
            throw new InvalidOperationException("A landmark with this hostname or IPv4 address already exists.");

        var now = DateTime.UtcNow;
        // Blank city and country values are stored as null rather than empty strings.
        var row = new AtlasGeoReferenceTargetEntity
        {
            Id = Guid.NewGuid(),
            Name = name,
            SourceKind = AtlasGeoReferenceSourceKind.OperatorCustom,
            Hostname = hostname,
            Ipv4 = ipv4,
            Latitude = request.Latitude,
            Longitude = request.Longitude,
            City = string.IsNullOrEmpty(city) ? null : city,
            CountryCode = string.IsNullOrEmpty(countryCode) ? null : countryCode,
            Asn = request.Asn,
            CarrierKind = request.CarrierKind,
            Priority = priority,
            IsActive = true,
            CreatedAtUtc = now
        };
        db.AtlasGeoReferenceTargets.Add(row);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return row;
    }

    public async Task<AtlasGeoReferenceTargetEntity> UpsertBootstrapLandmarkAsync(
        RipeAtlasAnchorRecord anchor,
        CancellationToken cancellationToken = default)
    {
        if (anchor == null)
            throw new ArgumentNullException(nameof(anchor));

        AtlasGeoReferenceTargetRequirements.RequireAllowedLandmark(
            anchor.Hostname,
            anchor.Ipv4,
            anchor.Asn);

        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // Any one of ExternalId, hostname or IPv4 is enough to match, and if several rows match
        // different keys only the first returned is updated.
        var row = await db.AtlasGeoReferenceTargets
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(
                x => x.ExternalId == anchor.ExternalId
                     || x.Hostname == anchor.Hostname
                     || x.Ipv4 == anchor.Ipv4,
                cancellationToken)
            .ConfigureAwait(false);

        if (row is { DeletedAt: not null }
            && AtlasGeoReferenceForbiddenLandmarkPolicy.IsForbiddenLandmark(row.Hostname, row.Ipv4, row.Asn))
        {
            throw new ArgumentException("This probe target cannot be used as a geo triangulation landmark.");
        }

        if (row == null)
        {
            // A new row gets only identity and defaults here, and the shared assignments below
            // fill in the anchor data.
            row = new AtlasGeoReferenceTargetEntity
            {
                Id = Guid.NewGuid(),
                CreatedAtUtc = DateTime.UtcNow,
                IsActive = true,
                Priority = 1000,
                SourceKind = AtlasGeoReferenceSourceKind.TriangulationBootstrap
            };
            db.AtlasGeoReferenceTargets.Add(row);
        }
        else if (row.DeletedAt != null)
        {
            row.DeletedAt = null;
            row.IsActive = true;
        }

        // Every anchor field is copied, including nulls, and SourceKind is forced to bootstrap, so
        // a traceroute or operator row sharing the hostname or IP is taken over by the anchor.
        row.ExternalId = anchor.ExternalId;
        row.Name = anchor.Name;
        row.Hostname = anchor.Hostname;
        row.Ipv4 = anchor.Ipv4;
        row.Ipv6 = anchor.Ipv6;
        row.Latitude = anchor.Latitude;
        row.Longitude = anchor.Longitude;
        row.City = anchor.City;
        row.CountryCode = anchor.CountryCode;
        row.Asn = anchor.Asn;
        row.SourceKind = AtlasGeoReferenceSourceKind.TriangulationBootstrap;
        row.IsActive = true;
        row.DeletedAt = null;

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return row;
    }

    public async Task<int> UpsertRipeProbeLandmarksAsync(
        IReadOnlyList<RipeAtlasProbePingSample> samples,
        CancellationToken cancellationToken = default)
    {
        if (samples == null)
            throw new ArgumentNullException(nameof(samples));

        // An empty result after filtering returns 0 without opening a context.
        var byProbeId = BuildRipeProbeLandmarkSamplesByProbeId(samples);
        if (byProbeId.Count == 0)
            return 0;

        try
        {
            return await UpsertRipeProbeLandmarksCoreAsync(byProbeId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (IsConcurrentLandmarkUpsertFailure(ex))
        {
            // A single retry runs the core in a fresh context, which reloads rows, so rows
            // inserted by a concurrent caller are now found and updated; a second failure
            // propagates.
            return await UpsertRipeProbeLandmarksCoreAsync(byProbeId, cancellationToken).ConfigureAwait(false);
        }
    }

    private static Dictionary<int, RipeAtlasProbePingSample> BuildRipeProbeLandmarkSamplesByProbeId(
        IReadOnlyList<RipeAtlasProbePingSample> samples)
    {
        var byProbeId = new Dictionary<int, RipeAtlasProbePingSample>();
        foreach (var sample in samples)
        {
            // Samples are dropped when the probe id is not positive or a coordinate is missing or
            // out of range, for example latitude 91 or longitude -181.
            if (sample.ProbeId <= 0
                || sample.Latitude is not { } la || la < -90 || la > 90
                || sample.Longitude is not { } lo || lo < -180 || lo > 180)
            {
                continue;
            }

            // Later samples for the same probe overwrite earlier ones, so the last sample in the
            // list wins.
            byProbeId[sample.ProbeId] = sample;
        }

        return byProbeId;
    }

    private static bool IsConcurrentLandmarkUpsertFailure(Exception ex) =>
        ex is DbUpdateException or InvalidOperationException;

    private async Task<int> UpsertRipeProbeLandmarksCoreAsync(
        Dictionary<int, RipeAtlasProbePingSample> byProbeId,
        CancellationToken cancellationToken)
    {
        var externalIds = byProbeId.Keys.Select(AtlasRipeProbeLandmarkExternalId.Format).ToList();

        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var now = DateTime.UtcNow;
        // Returns rows keyed by formatted external id, which the loop looks up per probe.
        var rows = await AtlasRipeProbeLandmarkCatalogLookup.LoadCanonicalByExternalIdAsync(
            db,
            externalIds,
            now,
            true,
            cancellationToken).ConfigureAwait(false);

        // Counts only inserts and revivals, so field updates on live rows do not raise the
        // returned count.
        var touched = 0;
        foreach (var (probeId, t) in byProbeId)
        {
            var externalId = AtlasRipeProbeLandmarkExternalId.Format(probeId);
            rows.TryGetValue(externalId, out var row);

            // Probe 42 with country "nl " gets the name "RIPE Atlas probe 42 (NL)", and a blank
            // country leaves the suffix off.
            var countryCode = string.IsNullOrWhiteSpace(t.CountryCode) ? null : t.CountryCode.Trim().ToUpperInvariant();
            var displayName = countryCode is null
                ? $"RIPE Atlas probe {probeId}"
                : $"RIPE Atlas probe {probeId} ({countryCode})";

            if (row == null)
            {
                row = new AtlasGeoReferenceTargetEntity
                {
                    Id = Guid.NewGuid(),
                    ExternalId = externalId,
                    SourceKind = AtlasGeoReferenceSourceKind.RipeProbe,
                    CreatedAtUtc = now,
                    IsActive = true,
                    Priority = RipeProbeLandmarkPriorityBase + probeId
                };
                db.AtlasGeoReferenceTargets.Add(row);
                // The new row is recorded in the lookup map under its external id.
                rows[externalId] = row;
                touched++;
            }
            else if (row.DeletedAt != null)
            {
                row.DeletedAt = null;
                row.IsActive = true;
                touched++;
            }

            row.Name = displayName;
            row.SourceKind = AtlasGeoReferenceSourceKind.RipeProbe;
            row.ExternalId = externalId;
            // Both coordinates have values because the filter skipped samples without them.
            row.Latitude = t.Latitude!.Value;
            row.Longitude = t.Longitude!.Value;
            row.CountryCode = countryCode;

            // Blank hostname, IPv4 or city in the sample keep the stored value instead of clearing
            // it.
            if (!string.IsNullOrWhiteSpace(t.Hostname))
                row.Hostname = t.Hostname.Trim();
            if (!string.IsNullOrWhiteSpace(t.Ipv4))
                row.Ipv4 = t.Ipv4.Trim();
            if (!string.IsNullOrWhiteSpace(t.City))
                row.City = t.City.Trim();

            // Eligibility is recomputed from the stored hostname, IPv4 and ASN after the updates,
            // so a newly added or revived row can still end up inactive; the ASN is never taken
            // from the sample.
            row.IsActive = AtlasGeoReferenceTargetRequirements.IsEligibleLandmark(row.Hostname, row.Ipv4, row.Asn);
        }

        // The change tracker check makes coordinate or name updates on live rows get saved even
        // when nothing was inserted or revived.
        if (touched > 0 || db.ChangeTracker.HasChanges())
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return touched;
    }

    /// <summary>
    /// With a null hostname only the IPv4 is matched, and soft-deleted rows are included because
    /// query filters are ignored.
    /// </summary>
    private static Task<AtlasGeoReferenceTargetEntity?> FindLandmarkByProbeIdentityAsync(
        AlreLioDbContext db,
        string hopIp,
        string? hostname,
        CancellationToken cancellationToken) =>
        db.AtlasGeoReferenceTargets
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(
                x => x.Ipv4 == hopIp || (hostname != null && x.Hostname == hostname),
                cancellationToken);
}
