/*
 * Takes the DNS names a registrar provider reports and makes sure each exists as a domain linked
 * to that provider. Names are normalized and deduplicated case-insensitively, then looked up one
 * by one. A missing name is created and gets registration and DNSSEC monitoring; an existing one
 * is linked or moved to this provider. Changes are saved per name, configuration is reloaded once
 * at the end, and counts of created, linked, relinked and skipped names are returned.
 */
using AlreLio.DomainRegistration;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Domain;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace AlreLio.Data.Persistence.Domain;

/// <summary>
/// Applies registrar-scoped DNS inventory observations to bootstrap domain monitoring.
/// </summary>
public sealed class RegistrarProviderDomainObservationService : IRegistrarProviderDomainObservationService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    /// <summary>
    /// These may be null; the two refresh services are passed to the provisioner as they are.
    /// </summary>
    private readonly IDomainRegistrationRefreshService? _registrationRefresh;
    private readonly IDomainDnssecRefreshService? _dnssecRefresh;
    private readonly IAlreLioConfigurationService? _configurationService;

    public RegistrarProviderDomainObservationService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IDomainRegistrationRefreshService? registrationRefresh = null,
        IDomainDnssecRefreshService? dnssecRefresh = null,
        IAlreLioConfigurationService? configurationService = null)
    {
        _dbFactory = dbFactory;
        _registrationRefresh = registrationRefresh;
        _dnssecRefresh = dnssecRefresh;
        _configurationService = configurationService;
    }

    public async Task<RegistrarProviderDomainObservationResult> ApplyInventoryAsync(
        Guid registrarProviderId,
        IReadOnlyList<string> observedDnsNames,
        CancellationToken ct = default)
    {
        if (registrarProviderId == Guid.Empty)
        {
            throw new ArgumentException("registrarProviderId is required.", nameof(registrarProviderId));
        }

        if (observedDnsNames is null)
        {
            throw new ArgumentException("observedDnsNames is required.", nameof(observedDnsNames));
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The provider must exist before any domain is created or linked to it.
        var exists = await db.RegistrarProviders
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == registrarProviderId, ct)
            .ConfigureAwait(false);
        if (exists is null)
        {
            throw new InvalidOperationException("Registrar provider was not found.");
        }

        var normalized = observedDnsNames
            .Select(DomainNameHelper.NormalizeDnsName)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var created = 0;
        var linked = 0;
        var relinked = 0;
        // Skipped starts with names dropped by normalization: five observed names with one blank
        // and one case-variant duplicate give three normalized names and skipped = 2.
        var skipped = observedDnsNames.Count - normalized.Count;

        foreach (var dnsName in normalized)
        {
            ct.ThrowIfCancellationRequested();

            // Compares lowercased names in the query, so "Example.com" matches a stored
            // "example.com".
            var existing = await db.DNSDomains
                .FirstOrDefaultAsync(d => d.DNSName.ToLower() == dnsName.ToLower(), ct)
                .ConfigureAwait(false);

            if (existing is null)
            {
                var entity = new DNSDomainEntity
                {
                    Id = Guid.NewGuid(),
                    DNSName = dnsName,
                    Email = null,
                    IdRegistrarProvider = registrarProviderId,
                };
                db.DNSDomains.Add(entity);
                try
                {
                    // Saving right away makes a unique violation show up for this name alone.
                    await db.SaveChangesAsync(ct).ConfigureAwait(false);
                }
                catch (DbUpdateException ex) when (ex.InnerException is PostgresException pg && pg.SqlState == PostgresErrorCodes.UniqueViolation)
                {
                    // Detaching stops the failed insert from being retried by later saves.
                    db.Entry(entity).State = EntityState.Detached;

                    // Another writer inserted the same name in the meantime; the stored row is
                    // used and linked below.
                    existing = await db.DNSDomains
                        .FirstOrDefaultAsync(d => d.DNSName.ToLower() == dnsName.ToLower(), ct)
                        .ConfigureAwait(false);

                    if (existing is null)
                    {
                        // Rethrows when the conflicting row still cannot be found.
                        throw;
                    }
                }

                // Still null only when the insert succeeded, so monitoring is provisioned only for
                // newly created domains.
                if (existing is null)
                {
                    created++;
                    await DomainMonitoringProvisioner
                        .ProvisionRegistrationMonitoringAsync(_registrationRefresh, entity.Id, ct)
                        .ConfigureAwait(false);
                    await DomainMonitoringProvisioner
                        .ProvisionDnssecMonitoringAsync(_dnssecRefresh, entity.Id, ct)
                        .ConfigureAwait(false);
                    continue;
                }
            }

            // A domain already linked to this provider counts as skipped and is not saved again.
            if (existing.IdRegistrarProvider == registrarProviderId)
            {
                skipped++;
                continue;
            }

            if (existing.IdRegistrarProvider is null)
            {
                linked++;
            }
            else
            {
                relinked++;
            }

            existing.IdRegistrarProvider = registrarProviderId;
            // Saved per name, so links made before a later failure stay stored.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }

        // Reached only after every name succeeds, and only when a configuration service was
        // supplied.
        _configurationService?.ReloadConfiguration();

        return new RegistrarProviderDomainObservationResult(created, linked, relinked, skipped);
    }
}
