/*
 * Supplies the licensing install identifier. A non-empty ProductInstanceId from the configuration
 * file takes precedence. Otherwise the code reads the licensing install row with the fixed key
 * SingletonRowId and returns its stored id, creating that row with a new random id on first use.
 */
namespace AlreLio.Data.Persistence.Host;

using Aurora.Licensing.ClientSDK;
using Microsoft.EntityFrameworkCore;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;

/// <summary>
/// EF-backed install identity store.
/// Singleton row Id = 00000000-0000-0000-0000-000000000001. Used by the hub SDK.
/// </summary>
public sealed class DbInstallIdentityStore(
    IDbContextFactory<AlreLioDbContext> dbFactory,
    IAlreLioConfigurationService configuration) : IInstallIdentityStore
{
    /// <summary>Primary key of the singleton licensing install row.</summary>
    public static readonly Guid SingletonRowId =
        Guid.Parse("00000000-0000-0000-0000-000000000001");

    public async Task<Guid> GetOrCreateInstallIdAsync(CancellationToken cancellationToken = default)
    {
        var explicitInstallId = configuration.ReadLicensingFromConfFile().ProductInstanceId;
        // Guid.Empty is treated as unset, so it falls through to the database row.
        if (explicitInstallId is { } configured && configured != Guid.Empty)
            return configured;

        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The row is only read here, so it is not tracked.
        var existing = await db.LicensingInstalls.AsNoTracking()
            .FirstOrDefaultAsync(i => i.Id == SingletonRowId, cancellationToken).ConfigureAwait(false);

        if (existing is not null)
            return existing.ProductInstanceId;

        // The new id is saved under the fixed key, so later calls read it back instead of
        // generating another.
        var installId = Guid.NewGuid();
        db.LicensingInstalls.Add(new LicensingInstallEntity
        {
            Id                = SingletonRowId,
            ProductInstanceId = installId,
            CreatedAtUtc      = DateTime.UtcNow
        });
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return installId;
    }
}
