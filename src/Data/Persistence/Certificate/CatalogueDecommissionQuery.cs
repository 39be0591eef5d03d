/*
 * Reports whether a managed certificate's primary DNS name is decommissioned. The result is true
 * only when at least one row has that name and every such row is soft-deleted, comparing
 * lower-cased names against the trimmed input.
 */
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Certificate;

internal static class CatalogueDecommissionQuery
{
    internal static async Task<bool> IsDecommissionedAsync(
        AlreLioDbContext db,
        string primaryDNSName,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(primaryDNSName))
        {
            return false;
        }

        string normalized = primaryDNSName.Trim().ToLowerInvariant();
        // IgnoreQueryFilters makes soft-deleted rows visible; any live row for the name means it
        // is still in use.
        bool activeRowExists = await db.ManagedCertificates.IgnoreQueryFilters()
            .AnyAsync(c => c.PrimaryDNSName.ToLower() == normalized && c.DeletedAt == null, ct)
            .ConfigureAwait(false);

        if (activeRowExists)
        {
            return false;
        }

        return await db.ManagedCertificates.IgnoreQueryFilters()
            .AnyAsync(c => c.PrimaryDNSName.ToLower() == normalized && c.DeletedAt != null, ct)
            .ConfigureAwait(false);
    }
}
