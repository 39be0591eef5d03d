/*
 * Validates certificate catalogue rows and writes them through a new database context, taken from
 * the factory on each call. CreateAsync normalises the parent and primary names, checks that the
 * primary lies within the parent, resolves the parent DNS domain and rejects a duplicate primary
 * name before it inserts. UpdateAsync loads an entry by case-insensitive primary name and changes
 * only the fields the request supplies. DeleteAsync first has the certificate persistence service
 * fail open issue requests and soft-delete active material, then stamps DeletedAt on the row.
 * Create and update share the SAN serializer and the parent-domain containment check.
 */
namespace AlreLio.Data.Persistence.Host;

using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using AlreLio.Data.Persistence.Certificate;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Shared.Persistence.Requests;

/// <summary>
/// Creates, updates and removes certificate catalogue rows.
/// </summary>
/// <param name="dbFactory">Resolves the alrelio host database context.</param>
/// <param name="certificatePersistence">Marks persisted certificate material when catalogue rows are removed.</param>
public sealed class CatalogueCertificateMutationService(
    IDbContextFactory<AlreLioDbContext> dbFactory,
    ICertificatePersistenceService certificatePersistence)
    : ICatalogueCertificateMutationService
{
    /// <summary>
    /// Creates a managed certificate catalogue entry under an existing DNS zone.
    /// </summary>
    public async Task CreateAsync(CreateCertificateRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(request.ParentDomain))
            throw new ArgumentException("ParentDomain is required.");

        if (string.IsNullOrWhiteSpace(request.PrimaryDNSName))
            throw new ArgumentException("PrimaryDNSName is required.");

        // Trimming and dropping a trailing dot lets a fully qualified "example.com." compare equal
        // to "example.com" in the containment check and in the lookups below.
        var parent = request.ParentDomain.Trim().TrimEnd('.');
        var primary = request.PrimaryDNSName.Trim().TrimEnd('.');

        if (!IsPrimaryDNSNameWithinParentDomain(primary, parent))
            throw new InvalidOperationException(
                "Primary DNS name must be within the selected parent domain.");

        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Both sides are lowered inside the query, so the domain match ignores case.
        var domain = await db.DNSDomains
            .FirstOrDefaultAsync(d => d.DNSName.ToLower() == parent.ToLower(), ct)
            .ConfigureAwait(false);

        if (domain is null)
            throw new InvalidOperationException($"Parent domain \"{parent}\" was not found.");

        var exists = await db.ManagedCertificates.AnyAsync(
            c => c.PrimaryDNSName.ToLower() == primary.ToLower(), ct).ConfigureAwait(false);

        if (exists)
            throw new InvalidOperationException($"A certificate for \"{primary}\" already exists.");

        // The Id is generated client-side, and SANs are stored as a JSON array that never repeats
        // the primary name.
        var entity = new ManagedCertificateEntity
        {
            Id                      = Guid.NewGuid(),
            IdDNSDomain             = domain.Id,
            PrimaryDNSName          = primary,
            SubjectAlternativeNamesJson = SerializeSans(request.SubjectAlternativeNames, primary),
            KeySource               = request.KeySource,
            KeyCustody              = request.KeyCustody,
            KeyAlgorithm            = request.KeyAlgorithm,
            IdCaProfile             = request.IdCaProfile
        };

        db.ManagedCertificates.Add(entity);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Updates metadata fields of an existing certificate catalogue entry.
    /// </summary>
    public async Task UpdateAsync(string primaryDNSName, UpdateCertificateRequest request, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        var cert = await db.ManagedCertificates
            .Include(c => c.DNSDomain)
            .FirstOrDefaultAsync(c => c.PrimaryDNSName.ToLower() == primaryDNSName.ToLower(), ct)
            .ConfigureAwait(false);

        if (cert is null)
            throw new InvalidOperationException($"Certificate \"{primaryDNSName}\" was not found.");

        // A blank or absent ParentDomain keeps the current domain. Otherwise the named domain must
        // exist and must still contain the stored primary name, checked against the domain's
        // stored DNSName.
        if (!string.IsNullOrWhiteSpace(request.ParentDomain))
        {
            var parent = request.ParentDomain.Trim();
            var domain = await db.DNSDomains
                .FirstOrDefaultAsync(d => d.DNSName.ToLower() == parent.ToLower(), ct)
                .ConfigureAwait(false);

            if (domain is null)
                throw new InvalidOperationException($"Parent domain \"{parent}\" was not found.");

            if (!IsPrimaryDNSNameWithinParentDomain(cert.PrimaryDNSName, domain.DNSName))
                throw new InvalidOperationException(
                    "Primary DNS name must be within the selected parent domain.");

            // Setting both the foreign key and the navigation keeps the tracked entity consistent
            // before saving.
            cert.IdDNSDomain = domain.Id;
            cert.DNSDomain   = domain;
        }

        // A null list leaves the stored SANs untouched, while an empty array replaces them with
        // "[]".
        if (request.SubjectAlternativeNames is not null)
            cert.SubjectAlternativeNamesJson = SerializeSans(request.SubjectAlternativeNames, cert.PrimaryDNSName);

        // Each key field is overwritten only when the request carries a value; otherwise the
        // stored value is kept.
        if (request.KeySource.HasValue)   cert.KeySource   = request.KeySource.Value;
        if (request.KeyCustody.HasValue)  cert.KeyCustody  = request.KeyCustody.Value;
        if (request.KeyAlgorithm.HasValue) cert.KeyAlgorithm = request.KeyAlgorithm.Value;
        if (request.IdCaProfile.HasValue) cert.IdCaProfile  = request.IdCaProfile;

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Soft-deletes a certificate catalogue entry identified by its primary DNS name.
    /// </summary>
    public async Task DeleteAsync(string primaryDNSName, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        var cert = await db.ManagedCertificates
            .FirstOrDefaultAsync(c => c.PrimaryDNSName.ToLower() == primaryDNSName.ToLower(), ct)
            .ConfigureAwait(false);

        if (cert is null)
            throw new InvalidOperationException($"Certificate \"{primaryDNSName}\" was not found.");

        // These calls use the name exactly as the caller passed it and run before the row is
        // stamped, so if either throws, DeletedAt is not saved.
        await certificatePersistence.FailOpenIssueRequestsForPrimaryDNSNameAsync(primaryDNSName, "Catalogue entry removed.", ct).ConfigureAwait(false);
        await certificatePersistence.SoftDeleteAllActiveByPrimaryDNSNameAsync(primaryDNSName, ct).ConfigureAwait(false);

        // The row is kept and marked with a UTC deletion time rather than removed.
        cert.DeletedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    private static string SerializeSans(string[] sans, string primaryDNSName)
    {
        var list = (sans ?? Array.Empty<string>())
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(s => !s.Equals(primaryDNSName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        return JsonSerializer.Serialize(list);
    }

    /// <summary>
    /// Blank input returns false, and an exact match counts as within. Otherwise a dot-boundary
    /// suffix is required, so "api.example.com" is within "example.com" but "badexample.com" is
    /// not.
    /// </summary>
    private static bool IsPrimaryDNSNameWithinParentDomain(string primaryDNSName, string parentDomain)
    {
        if (string.IsNullOrWhiteSpace(primaryDNSName) || string.IsNullOrWhiteSpace(parentDomain))
            return false;

        if (string.Equals(primaryDNSName, parentDomain, StringComparison.OrdinalIgnoreCase))
            return true;

        return primaryDNSName.EndsWith("." + parentDomain, StringComparison.OrdinalIgnoreCase);
    }
}
