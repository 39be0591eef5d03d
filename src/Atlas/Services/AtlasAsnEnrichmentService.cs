/*
 * Stores an agent's reported network inventory together with a resolved ASN, and answers
 * IPv4-to-ASN lookups through a cache kept in the database. EnrichInventoryAsync resolves the ASN
 * before opening its own context, then inserts or updates the agent's single live inventory row.
 * ResolveAsnForIpAsync checks the cache row first, falls back to the two catalogue tables, and
 * writes the answer back whether or not one was found.
 */
using System.Net;
using System.Text.Json;
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Resolves ASNs from what the catalogue already keeps: geo reference targets (RIPE anchors, probes,
/// seeds) and geolocated traceroute hops. Answers, also misses, are cached for a day under an
/// "asn:" key in the shared enrichment cache.
/// </summary>
public sealed class AtlasAsnEnrichmentService(IDbContextFactory<AlreLioDbContext> dbFactory) : IAtlasAsnEnrichmentService
{
    public async Task EnrichInventoryAsync(Guid agentId, AtlasNetworkInventoryRequest inventory, CancellationToken cancellationToken = default)
    {
        // The egress address is preferred over the primary public one; when both are missing or
        // blank, the ASN stays null and no lookup runs.
        var publicIpv4 = inventory.PublicEgressIpv4 ?? inventory.PrimaryPublicIpv4;
        var asn = string.IsNullOrWhiteSpace(publicIpv4)
            ? null
            : await ResolveAsnForIpAsync(publicIpv4, cancellationToken).ConfigureAwait(false);

        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var now = DateTime.UtcNow;
        var row = await db.AtlasAgentNetworkInventories
            .FirstOrDefaultAsync(x => x.IdAgent == agentId && x.DeletedAt == null, cancellationToken)
            .ConfigureAwait(false);
        // Only live rows match, so an agent whose inventory was soft-deleted gets a new row.
        if (row is null)
        {
            row = new AtlasAgentNetworkInventoryEntity { Id = Guid.NewGuid(), IdAgent = agentId, CreatedAtUtc = now };
            db.AtlasAgentNetworkInventories.Add(row);
        }

        // The full payload is kept as JSON beside the extracted columns, and every column is
        // overwritten on each report, nulls included.
        row.PayloadJson = JsonSerializer.Serialize(inventory, AtlasMeshJsonContext.Default.AtlasNetworkInventoryRequest);
        row.PrimaryAsn = asn;
        row.PrimaryPublicIpv4 = inventory.PrimaryPublicIpv4;
        row.PrimaryInterfaceIpv4 = inventory.PrimaryInterfaceIpv4;
        row.PublicEgressIpv4 = inventory.PublicEgressIpv4;
        row.GatewayIpv4 = inventory.GatewayIpv4;
        // A Local or Unspecified value is converted with ToUniversalTime, which treats Unspecified
        // as local time.
        row.CollectedAtUtc = inventory.CollectedAtUtc.Kind == DateTimeKind.Utc
            ? inventory.CollectedAtUtc
            : inventory.CollectedAtUtc.ToUniversalTime();
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<int?> ResolveAsnForIpAsync(string ipv4, CancellationToken cancellationToken = default)
    {
        // Input that is not an IPv4 address returns null and leaves the cache untouched.
        if (!IPAddress.TryParse(ipv4, out var address) || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            return null;
        }

        // The key uses the input text exactly as given, so two different spellings of the same
        // address get separate cache entries.
        var key = $"asn:{ipv4}";
        var now = DateTime.UtcNow;
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var cached = await db.AtlasAsnEnrichmentCaches
            .FirstOrDefaultAsync(x => x.LookupKey == key, cancellationToken)
            .ConfigureAwait(false);
        // A fresh entry whose Asn is null returns null, so a miss is not retried until the entry
        // expires. An expired entry is not deleted; it is updated in place below.
        if (cached is not null && cached.ExpiresAtUtc > now)
        {
            return cached.Asn;
        }

        // Geo reference targets are checked before traceroute hops. Neither query is ordered, so
        // if one address has several different ASNs, which one comes back is not fixed.
        var asn = await db.AtlasGeoReferenceTargets.AsNoTracking()
            .Where(x => x.Ipv4 == ipv4 && x.Asn != null)
            .Select(x => x.Asn)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false)
            ?? await db.AtlasTracerouteHopGeos.AsNoTracking()
                .Where(x => x.HopIp == ipv4 && x.Asn != null)
                .Select(x => x.Asn)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);

        if (cached is null)
        {
            cached = new AtlasAsnEnrichmentCacheEntity { Id = Guid.NewGuid(), LookupKey = key, CreatedAtUtc = now };
            db.AtlasAsnEnrichmentCaches.Add(cached);
        }

        cached.Asn = asn;
        // For example, a lookup at 10:00 UTC is served from this entry until 10:00 UTC the next
        // day.
        cached.ExpiresAtUtc = now.AddDays(1);
        try
        {
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateException ex) when (ex.InnerException is PostgresException { SqlState: "23505" })
        {
            // A concurrent lookup stored the same key first; its answer is the same.
        }

        return asn;
    }
}
