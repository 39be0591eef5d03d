using System.Net;
using AlreLio.Data;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Cached reverse-DNS (PTR) resolution for observed peer IPs. One row per IP in
/// <c>atlas_asn_enrichment_cache</c>.
/// </summary>
public interface IAtlasPtrResolutionService
{
    Task<string?> ResolveHostnameAsync(string ipv4, CancellationToken cancellationToken = default);
}

public sealed class AtlasPtrResolutionService : IAtlasPtrResolutionService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;

    public AtlasPtrResolutionService(IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<string?> ResolveHostnameAsync(string ipv4, CancellationToken cancellationToken = default)
    {
        // Only IPv4 is accepted; IPv6 or unparseable input returns null without touching the
        // cache.
        if (!IPAddress.TryParse(ipv4, out var address) || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return null;

        // One row per address, keyed with a "ptr:" prefix in the shared enrichment cache table.
        var key = $"ptr:{ipv4}";
        var utcNow = DateTime.UtcNow;
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // Only an unexpired row with a hostname counts as a hit; otherwise the lookup is retried.
        var cached = await db.AtlasAsnEnrichmentCaches
            .FirstOrDefaultAsync(x => x.LookupKey == key, cancellationToken)
            .ConfigureAwait(false);
        // A row whose lookup failed (null hostname) is treated as a miss even before it expires,
        // so failed lookups are retried on every call.
        if (cached is not null && cached.ExpiresAtUtc > utcNow && cached.Hostname is not null) return cached.Hostname;

        string? hostname = null;
        try
        {
            var entry = await Dns.GetHostEntryAsync(address.ToString(), cancellationToken).ConfigureAwait(false);
            hostname = entry.HostName;
        }
        catch
        {
            hostname = null;
        }

        // Both new and refreshed rows live seven days from this call, e.g. a lookup at noon on day
        // 1 expires at noon on day 8.
        var expiresAt = utcNow.AddDays(7);
        if (cached is not null)
        {
            cached.Hostname = hostname;
            cached.ExpiresAtUtc = expiresAt;
        }
        else
        {
            db.AtlasAsnEnrichmentCaches.Add(new AtlasAsnEnrichmentCacheEntity
            {
                Id = Guid.NewGuid(),
                LookupKey = key,
                Hostname = hostname,
                ExpiresAtUtc = expiresAt,
                CreatedAtUtc = utcNow
            });
        }

        // Two concurrent callers can both miss and both try to insert the same LookupKey;
        // the loser hits the unique index (23505). Tolerate that by returning the now-
        // committed row's hostname instead of failing.
        try
        {
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateException ex) when (ex.InnerException is PostgresException { SqlState: "23505" })
        {
            var committed = await db.AtlasAsnEnrichmentCaches
                .AsNoTracking()
                .Where(x => x.LookupKey == key)
                .Select(x => x.Hostname)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);
            // Falls back to this call's own result when the committed row has no hostname.
            return committed ?? hostname;
        }

        return hostname;
    }
}
