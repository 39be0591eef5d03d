/*
 * Gets registration details for a stored domain. It loads the domain and its registrar provider,
 * then queries the registrar account (when one is linked and has a credential), RDAP and WHOIS in
 * sequence. RegistrationLookupMerger combines the three results, and Map converts the merged
 * record into the public result type. Not-found cases and merge failures are rethrown as
 * InvalidOperationException with user-facing messages.
 */
using AlreLio.DomainRegistration;
using AlreLio.DomainRegistration.OpenSrs;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Data.Persistence.Domain;

/// <summary>
/// Runs registrar linked-account, RDAP, and WHOIS lookups in turn and merges results.
/// </summary>
public sealed class CompositeRegistrationLookupService : IRegistrarRegistrationLookup
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly ICatalogueRegistrarProviderMutationService _registrarCatalogue;
    private readonly IRegistrationLookupSources _lookupSources;
    private readonly IRegistrationTldSupportCatalog _tldSupportCatalog;
    private readonly ILogger<CompositeRegistrationLookupService> _logger;

    public CompositeRegistrationLookupService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        ICatalogueRegistrarProviderMutationService registrarCatalogue,
        IRegistrationLookupSources lookupSources,
        IRegistrationTldSupportCatalog tldSupportCatalog,
        ILogger<CompositeRegistrationLookupService> logger)
    {
        _dbFactory = dbFactory;
        _registrarCatalogue = registrarCatalogue;
        _lookupSources = lookupSources;
        _tldSupportCatalog = tldSupportCatalog;
        _logger = logger;
    }

    public async Task<DomainRegistrationLookupResult> LookupAsync(Guid domainId, CancellationToken ct = default)
    {
        if (domainId == Guid.Empty)
        {
            throw new ArgumentException("domainId is required.", nameof(domainId));
        }

        var context = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Disposes the context asynchronously when the block ends, without capturing the
        // synchronization context.
        await using (context.ConfigureAwait(false))
        {
            // Include loads RegistrarProvider so its reseller username, environment and server
            // address are available below without a second query; an unknown id throws.
            var domain = await context.DNSDomains
                .AsNoTracking()
                .Include(d => d.RegistrarProvider)
                .FirstOrDefaultAsync(d => d.Id == domainId, ct)
                .ConfigureAwait(false) ?? throw new InvalidOperationException("Domain was not found.");

            var normalized = DomainNameHelper.NormalizeDnsName(domain.DNSName);
            var tld = DomainNameHelper.ExtractTld(normalized);
            // A name with no extractable TLD fails here, before any network lookup is attempted.
            if (string.IsNullOrWhiteSpace(tld))
            {
                throw new InvalidOperationException("Registration lookup is not available for this TLD.");
            }

            RegistrationLookupResult? registrar = null;
            // The registrar lookup needs both the foreign key and the loaded provider; otherwise
            // registrar stays null and the merge relies on RDAP and WHOIS alone.
            if (domain.IdRegistrarProvider is Guid registrarProviderId
                && domain.RegistrarProvider != null)
            {
                var password = await _registrarCatalogue.GetDecryptedCredentialAsync(registrarProviderId, ct).ConfigureAwait(false);
                // A missing or blank decrypted credential skips the registrar lookup without
                // raising an error.
                if (!string.IsNullOrWhiteSpace(password))
                {
                    var p = domain.RegistrarProvider;
                    var credentials = new OpenSrsCredentials(p.ResellerUsername, password!, p.EnvironmentKind, p.ServerAddress);
                    // Uses the provider's name as the label, falling back to its lowercased
                    // provider type when the name is blank.
                    var sourceLabel = !string.IsNullOrWhiteSpace(p.Name)
                        ? p.Name
                        : p.ProviderType.ToString().ToLowerInvariant();
                    registrar = await _lookupSources.TryRegistrarLookupAsync(credentials, normalized, sourceLabel, ct).ConfigureAwait(false);
                }
            }

            // Both lookups always run, even when the registrar already returned a result.
            var rdap = await _lookupSources.TryRdapLookupAsync(normalized, ct).ConfigureAwait(false);
            var whois = await _lookupSources.TryWhoisLookupAsync(normalized, ct).ConfigureAwait(false);

            if (!RegistrationLookupMerger.HasAnyUsefulData(registrar, rdap, whois))
            {
                // With no usable data, a TLD outside the managed catalogue is reported as
                // unsupported, and a managed TLD is reported as having no record.
                if (!await _tldSupportCatalog.IsManagedTldAsync(tld, ct).ConfigureAwait(false))
                {
                    throw new InvalidOperationException("Registration lookup is not available for this TLD.");
                }

                throw new InvalidOperationException("No registration record was found for this domain.");
            }

            try
            {
                var merged = RegistrationLookupMerger.Merge(tld, registrar, rdap, whois);
                return Map(merged);
            }
            catch (RegistrationLookupNotFoundException ex)
            {
                // A not-found from the merger gets the same message as the no-data case above.
                throw new InvalidOperationException("No registration record was found for this domain.", ex);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Other merge or mapping errors are logged at debug level with the domain id and
                // then wrapped in a retry message. The filter lets cancellation propagate
                // unchanged.
                _logger.LogDebug(ex, "Composite registration lookup failed for domain {DomainId}.", domainId);
                throw new InvalidOperationException("Registration lookup could not be completed. Try again later.", ex);
            }
        }
    }

    /// <summary>
    /// Copies the registrar name, expiry and transfer lock, and turns each merged contact into a
    /// snapshot in a new array.
    /// </summary>
    private static DomainRegistrationLookupResult Map(RegistrationLookupResult result) =>
        new(
            result.RegistrarName,
            result.ExpiresAtUtc,
            result.TransferLockKind,
            result.Contacts.Select(c => new DomainRegistrationContactSnapshot(c.Role, c.Email, c.Organization, c.DisplayName)).ToArray());
}
