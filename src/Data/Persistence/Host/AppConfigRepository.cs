/*
 * Loads DNS providers and managed domains from the database and replaces the DNSProviders and
 * DNSDomains lists on a given AppConfig. Each provider row is converted once, with its credential
 * secret decrypted through the key management core. The resulting provider objects are reused by
 * every domain that links to them. Domain-to-provider links are read separately and joined in
 * memory. Certificates with a deletion time are left out, and SAN lists are parsed from stored
 * JSON. All queries run on one context that is created for the call and does not track changes.
 */
using AlreLio.Kmc;
using AlreLio.Persistence;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Data.Persistence.Dns;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace AlreLio.Data.Persistence.Host;

public sealed class AppConfigRepository : IAppConfigRepository
{
    private readonly IDbContextFactory<AlreLioDbContext> dbFactory;
    /// <summary>
    /// Used by ToProvider to decrypt provider credential secrets.
    /// </summary>
    private readonly IKeyManagementCore kmc;

    public AppConfigRepository(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IKeyManagementCore kmc)
    {
        this.dbFactory = dbFactory;
        this.kmc = kmc;
    }

    public void ReplaceDNSDomainsFromDatabase(AppConfig baseConfig, string tenantId = "default")
    {
        using AlreLioDbContext db = dbFactory.CreateDbContext();

        List<DNSProviderEntity> providerRows = db.DNSProviders
            .AsNoTracking()
            .Include(p => p.CredentialSecret)
            .OrderBy(p => p.ProviderType)
            .ThenBy(p => p.Name)
            .ThenBy(p => p.Id)
            .ToList();

        // Providers are keyed by Id so that domain links can be resolved later. The published list
        // is reordered by type and then Id, so the query's ordering by Name does not carry over to
        // it.
        Dictionary<Guid, DNSProvider> providersById = providerRows.ToDictionary(p => p.Id, ToProvider);
        baseConfig.DNSProviders = providersById
            .Values
            .OrderBy(p => p.ProviderType)
            .ThenBy(p => p.Id)
            .ToList();

        // Links are materialized first and then grouped in memory, giving one list of provider Ids
        // per domain. A domain with no links has no entry here.
        Dictionary<Guid, List<Guid>> providerIdsByDomain = db.DNSDomainProviderLinks
            .AsNoTracking()
            .Select(l => new
            {
                DNSDomainId = l.IdDNSDomain,
                DNSProviderId = l.IdDNSProvider
            })
            .ToList()
            .GroupBy(x => x.DNSDomainId)
            .ToDictionary(
                g => g.Key,
                g => g.Select(x => x.DNSProviderId).ToList());

        List<DNSDomainEntity> domainRows = db.DNSDomains
            .AsNoTracking()
            .Include(d => d.Certificates)
            .OrderBy(d => d.DNSName)
            .ToList();

        // A link whose provider Id is not in providersById gives null and is filtered out. A
        // domain with no entry in providerIdsByDomain gets an empty provider list.
        baseConfig.DNSDomains = domainRows.Select(d => new ManagedDNSDomain
        {
            Id = d.Id,
            DNSName = d.DNSName,
            Email = d.Email,
            Providers = providerIdsByDomain.TryGetValue(d.Id, out List<Guid>? providerIds)
                ? providerIds
                    .Select(id => providersById.TryGetValue(id, out DNSProvider? provider) ? provider : null)
                    .Where(p => p != null)
                    .Cast<DNSProvider>()
                    .OrderBy(p => p.ProviderType)
                    .ThenBy(p => p.Id)
                    .ToList()
                : new List<DNSProvider>(),
            Certificates = d.Certificates
                .Where(c => c.DeletedAt == null)
                .OrderBy(c => c.PrimaryDNSName)
                .Select(c => new ManagedCertificate
                {
                    Id = c.Id,
                    PrimaryDNSName = c.PrimaryDNSName,
                    SubjectAlternativeNames = DeserializeSans(c.SubjectAlternativeNamesJson, c.PrimaryDNSName),
                    KeySource = c.KeySource,
                    KeyCustody = c.KeyCustody,
                    KeyAlgorithm = c.KeyAlgorithm,
                    IdCaProfile = c.IdCaProfile
                })
                .ToList()
        }).ToList();
    }

    private DNSProvider ToProvider(DNSProviderEntity p)
    {
        // A provider without a stored secret gets an empty credential. For that provider the TSIG
        // split below is attempted on an empty string.
        string credential = p.CredentialSecret != null
            ? EncryptedSecretFactory.DecryptUtf8(p.CredentialSecret, kmc)
            : string.Empty;

        string? tsigKeyName = p.TsigKeyName;
        // For Rfc2136 and Bind providers with no stored key name, the name is taken from a
        // combined credential when it splits; otherwise the key name stays as stored.
        if (string.IsNullOrEmpty(tsigKeyName)
            && (p.ProviderType == DNSProviderType.Rfc2136 || p.ProviderType == DNSProviderType.Bind)
            && DNSProviderTsigCredential.TrySplitCombined(credential, out string nameFromCombined, out _))
        {
            tsigKeyName = nameFromCombined;
        }

        return new DNSProvider
        {
            Id = p.Id,
            ProviderType = p.ProviderType,
            Name = p.Name,
            ServerAddress = p.ServerAddress,
            CapabilityKind = p.CapabilityKind,
            RndcPort = p.RndcPort,
            TsigAlgorithm = p.TsigAlgorithm,
            TsigKeyName = tsigKeyName,
            Credential = credential,
            LastSyncedAtUtc = p.LastSyncedAtUtc,
            LastSyncAttemptAtUtc = p.LastSyncAttemptAtUtc,
            ExternalSyncStatus = p.ExternalSyncStatus
        };
    }

    /// <summary>
    /// Returns the SAN list without the primary name and without case-insensitive duplicates,
    /// keeping the first spelling. For example, ["a.com","B.com","b.com"] with primary "A.com"
    /// gives ["B.com"]. JSON null gives an empty list.
    /// </summary>
    private static List<string> DeserializeSans(string json, string primaryDNSName)
    {
        try
        {
            return (JsonSerializer.Deserialize<List<string>>(json) ?? [])
                .Where(s => !s.Equals(primaryDNSName, StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (JsonException)
        {
            // Malformed JSON yields an empty SAN list instead of failing the whole configuration
            // load.
            return [];
        }
    }
}
