/*
 * Marks geo-reference targets with source kind 0 and a set carrier kind inactive when they have a
 * positive ASN but no IPv4 address, then saves in one batch.
 */
using AlreLio.Data;
using Microsoft.EntityFrameworkCore;
using AlreLio.Shared.Hosting;

namespace AlreLio.Atlas.Services;

public sealed class AtlasGeoReferenceHealthService : IAtlasGeoReferenceHealthService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;

    public AtlasGeoReferenceHealthService(IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Blocks the caller until the async check completes, passing the token through.
    /// </summary>
    public void RunHealthCheck(CancellationToken cancellationToken = default)
    {
        SyncOverAsync.Run(() => RunHealthCheckAsync(cancellationToken));
    }

    private async Task RunHealthCheckAsync(CancellationToken cancellationToken)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        var rows = await db.AtlasGeoReferenceTargets
            .Where(x => x.SourceKind == 0 && x.CarrierKind != null)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var row in rows)
        {
            // A null, zero or negative Asn skips the row, and rows are never reactivated here.
            if (row.Asn is > 0 && string.IsNullOrWhiteSpace(row.Ipv4))
                row.IsActive = false;
        }

        // If cancelled before this save, no deactivation persists.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
