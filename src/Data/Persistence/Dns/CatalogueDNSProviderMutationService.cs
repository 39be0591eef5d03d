/*
 * Reads, creates, updates and soft-deletes DNS provider rows, and keeps each provider's credential
 * as a separately encrypted secret row. Every public method opens its own short-lived context from
 * the factory, so no tracked state carries over between calls. The three injected collaborators
 * are the only shared state. Credentials are replaced by removing the old secret row with
 * RemoveCredentialSecretRow and then adding a new one with EncryptAndAttachCredential. For Bind
 * and Rfc2136, create and update can run an AXFR or RNDC check before saving; if that call throws,
 * SaveChangesAsync is never reached and nothing is written.
 */
using AlreLio.Kmc;
using AlreLio.Persistence;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Requests;
using Microsoft.EntityFrameworkCore;
using System.Text;

namespace AlreLio.Data.Persistence.Dns;

/// <summary>
/// Create, update, list, and delete DNS provider connections (credentials encrypted at rest).
/// </summary>
public sealed class CatalogueDNSProviderMutationService : ICatalogueDNSProviderMutationService
{
    /// <summary>
    /// Factory for the per-call contexts; each method creates and disposes its own, so entities
    /// returned from ListAsync or FindAsync are detached.
    /// </summary>
    private IDbContextFactory<AlreLioDbContext> _dbFactory;
    private IKeyManagementCore _kmc;
    private IDNSProviderConnectionVerifier _connectionVerifier;

    public CatalogueDNSProviderMutationService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IKeyManagementCore kmc,
        IDNSProviderConnectionVerifier connectionVerifier)
    {
        _dbFactory = dbFactory;
        _kmc = kmc;
        _connectionVerifier = connectionVerifier;
    }

    /// <summary>
    /// Provider rows come back untracked, ordered by type, then name, then Id, so rows with equal
    /// type and name still have a stable order.
    /// </summary>
    public async Task<IReadOnlyList<DNSProviderEntity>> ListAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await db.DNSProviders
            .AsNoTracking()
            .OrderBy(p => p.ProviderType)
            .ThenBy(p => p.Name)
            .ThenBy(p => p.Id)
            .ToListAsync(ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when no row has the given id.
    /// </summary>
    public async Task<DNSProviderEntity?> FindAsync(Guid providerId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await db.DNSProviders
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == providerId, ct)
            .ConfigureAwait(false);
    }

    public async Task<DNSProviderEntity> AddAsync(CreateDNSProviderRequest request, CancellationToken ct = default)
    {
        // All parsing and validation runs before a context is opened, so a rejected request does
        // no database work. The capability is parsed first because ValidateCapabilityKind and
        // ValidateRndcPort both take the parsed value.
        var type = DNSProviderValidation.ParseProviderType(request.ProviderType);
        DNSProviderValidation.ValidateServerAddress(type, request.ServerAddress);
        var capability = DNSProviderValidation.ParseCapabilityKind(request.CapabilityKind);
        DNSProviderValidation.ValidateCapabilityKind(type, capability);
        DNSProviderValidation.ValidateRndcPort(type, capability, request.RndcPort);

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Blank or whitespace-only Name, ServerAddress and TsigAlgorithm are stored as null and
        // other values are trimmed, e.g. "  ns1 " becomes "ns1". RndcPort is stored as given.
        var entity = new DNSProviderEntity
        {
            Id = Guid.NewGuid(),
            ProviderType = type,
            Name = string.IsNullOrWhiteSpace(request.Name) ? null : request.Name.Trim(),
            ServerAddress = string.IsNullOrWhiteSpace(request.ServerAddress) ? null : request.ServerAddress.Trim(),
            CapabilityKind = capability,
            RndcPort = request.RndcPort,
            TsigAlgorithm = string.IsNullOrWhiteSpace(request.TsigAlgorithm)
                ? null
                : request.TsigAlgorithm.Trim(),
        };

        // The resolver picks the secret text from the type, key name and credential, and outputs
        // the key name for the column. A null result means no credential row is created.
        var plaintext = DNSProviderTsigCredential.ResolvePlaintextToStore(
            type, request.TsigKeyName, request.Credential, out var tsigKeyNameForColumn);

        if (plaintext is not null)
            EncryptAndAttachCredential(db, entity, plaintext, tsigKeyNameForColumn);

        // Runs after the credential is attached because it is passed whether IdEncryptedSecret was
        // set, which only EncryptAndAttachCredential does here.
        DNSProviderValidation.ValidateTsigFields(type, entity.TsigAlgorithm, entity.IdEncryptedSecret is not null);

        // Verification on create is optional: it runs only when a verify name is given and the
        // type is Bind or Rfc2136. Other types ignore the name.
        if (!string.IsNullOrWhiteSpace(request.VerifyWithDNSName)
            && type is DNSProviderType.Bind or DNSProviderType.Rfc2136)
        {
            // The plaintext passed is the secret being stored, or null when none is stored. A null
            // ServerAddress throws ArgumentException here before anything is saved.
            await _connectionVerifier.VerifyAxfrAsync(
                request.VerifyWithDNSName.Trim(),
                type,
                entity.ServerAddress ?? throw new ArgumentException($"{type} requires ServerAddress."),
                entity.TsigAlgorithm,
                plaintext,
                ct).ConfigureAwait(false);
        }

        // The provider and the secret row already added to EncryptedSecrets are saved together in
        // one SaveChangesAsync.
        db.DNSProviders.Add(entity);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return entity;
    }

    /// <summary>
    /// Partial update: the CredentialSecret navigation is loaded so the stored secret can be
    /// decrypted or removed. ProviderType is never changed here.
    /// </summary>
    public async Task UpdateAsync(Guid providerId, UpdateDNSProviderRequest request, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var entity = await db.DNSProviders
            .Include(p => p.CredentialSecret)
            .FirstOrDefaultAsync(p => p.Id == providerId, ct)
            .ConfigureAwait(false);
        if (entity is null)
            throw new InvalidOperationException($"DNS provider \"{providerId}\" was not found.");

        // Holds the plaintext written by this call, so verification can use it without decrypting
        // again.
        string? verifiedPlaintext = null;

        // A null request field leaves the column unchanged; an empty or whitespace value clears it
        // to null; any other value is trimmed.
        if (request.ServerAddress is not null)
            entity.ServerAddress = string.IsNullOrWhiteSpace(request.ServerAddress)
                ? null
                : request.ServerAddress.Trim();
        if (request.Name is not null)
            entity.Name = string.IsNullOrWhiteSpace(request.Name) ? null : request.Name.Trim();
        if (request.CapabilityKind is not null)
            entity.CapabilityKind = DNSProviderValidation.ParseCapabilityKind(request.CapabilityKind);
        // The port is overwritten whenever either the port or the capability is sent. For example,
        // sending only CapabilityKind sets RndcPort to null.
        if (request.RndcPort is not null || request.CapabilityKind is not null)
            entity.RndcPort = request.RndcPort;
        if (request.TsigAlgorithm is not null)
            entity.TsigAlgorithm = string.IsNullOrWhiteSpace(request.TsigAlgorithm)
                ? null
                : request.TsigAlgorithm.Trim();

        // These checks run on the merged entity, after all field changes, so fields the request
        // omitted are checked with their stored values.
        DNSProviderValidation.ValidateCapabilityKind(entity.ProviderType, entity.CapabilityKind);
        DNSProviderValidation.ValidateRndcPort(entity.ProviderType, entity.CapabilityKind, entity.RndcPort);

        DNSProviderValidation.ValidateServerAddress(entity.ProviderType, entity.ServerAddress);

        if (request.UpdateCredential)
        {
            // The old secret is decrypted before anything is removed, because MergeTsigOnUpdate
            // receives it along with the stored key name.
            var previousCredential = entity.CredentialSecret is not null
                ? EncryptedSecretFactory.DecryptUtf8(entity.CredentialSecret, _kmc)
                : null;

            if (string.IsNullOrWhiteSpace(request.Credential))
            {
                // A blank credential drops the secret row and key name, and for Bind and Rfc2136
                // also the algorithm.
                RemoveCredential(db, entity);
            }
            else
            {
                var credential = request.Credential.Trim();
                // Bind and Rfc2136 merge the new credential with the key name and previous secret.
                // Other types take the trimmed credential as is and reject any TsigKeyName with
                // ArgumentException.
                var plaintext = entity.ProviderType is DNSProviderType.Bind or DNSProviderType.Rfc2136
                    ? DNSProviderTsigCredential.MergeTsigOnUpdate(
                        entity.ProviderType, credential, request.TsigKeyName, entity.TsigKeyName, previousCredential)
                    : string.IsNullOrWhiteSpace(request.TsigKeyName)
                        ? credential
                        : throw new ArgumentException("TsigKeyName is only supported for Bind and Rfc2136 providers.");

                // The old row is removed first. Passing no key name makes
                // EncryptAndAttachCredential read it from the merged plaintext.
                RemoveCredentialSecretRow(db, entity);
                EncryptAndAttachCredential(db, entity, plaintext, null);
                verifiedPlaintext = plaintext;
            }
        }
        else if (request.TsigKeyName is not null)
        {
            // Without a credential replacement, a sent key name only rewrites the name inside the
            // stored secret. This needs Bind or Rfc2136, a stored credential and a non-blank name.
            if (entity.ProviderType is not (DNSProviderType.Bind or DNSProviderType.Rfc2136))
                throw new ArgumentException("TsigKeyName is only supported for Bind and Rfc2136 providers.");

            if (entity.CredentialSecret is null)
                throw new ArgumentException("TsigKeyName can only be updated when a credential is stored.");

            var newKeyName = request.TsigKeyName.Trim();
            if (string.IsNullOrEmpty(newKeyName))
                throw new ArgumentException("TsigKeyName cannot be empty when a TSIG credential exists.");

            // The stored secret is decrypted, merged with the new name, and re-encrypted as a new
            // row with a new id, and the column takes newKeyName.
            var previous = EncryptedSecretFactory.DecryptUtf8(entity.CredentialSecret, _kmc);
            var merged = DNSProviderTsigCredential.MergeKeyNameOnly(entity.ProviderType, newKeyName, previous);

            RemoveCredentialSecretRow(db, entity);
            EncryptAndAttachCredential(db, entity, merged, newKeyName);
            verifiedPlaintext = merged;
        }

        // Checked after every credential branch, so it sees the final algorithm and whether a
        // secret remains.
        DNSProviderValidation.ValidateTsigFields(entity.ProviderType, entity.TsigAlgorithm, entity.IdEncryptedSecret is not null);

        // An update checks the connection only when asked and only for Bind or Rfc2136, and then a
        // verify name is required.
        if (request.VerifyConnection && entity.ProviderType is DNSProviderType.Bind or DNSProviderType.Rfc2136)
        {
            if (string.IsNullOrWhiteSpace(request.VerifyWithDNSName))
                throw new ArgumentException("VerifyWithDNSName is required when VerifyConnection is enabled.");

            var verifyDomain = request.VerifyWithDNSName.Trim();
            // Uses the plaintext written by this call, or else decrypts the stored one. It is null
            // when no credential exists.
            var plaintext = verifiedPlaintext
                ?? (entity.CredentialSecret is not null
                    ? EncryptedSecretFactory.DecryptUtf8(entity.CredentialSecret, _kmc)
                    : null);

            // Bind with FullControl is checked over RNDC instead of AXFR. The credential must
            // split into a key name and secret, and a null RndcPort falls back to 953.
            if (entity.ProviderType == DNSProviderType.Bind
                && entity.CapabilityKind == DNSProviderControlCapabilityKind.FullControl)
            {
                if (plaintext is null || !DNSProviderTsigCredential.TrySplitCombined(plaintext, out var keyName, out var secret))
                    throw new ArgumentException("Bind FullControl RNDC verification requires a TSIG credential in keyName:base64Secret form.");

                await _connectionVerifier.VerifyRndcAsync(
                    entity.ProviderType,
                    entity.ServerAddress ?? throw new ArgumentException($"{entity.ProviderType} requires ServerAddress."),
                    entity.RndcPort ?? 953,
                    keyName,
                    secret,
                    entity.TsigAlgorithm,
                    ct).ConfigureAwait(false);
                // Saves and returns at once so the AXFR check below is skipped for this case.
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
                return;
            }

            await _connectionVerifier.VerifyAxfrAsync(
                verifyDomain,
                entity.ProviderType,
                entity.ServerAddress ?? throw new ArgumentException($"{entity.ProviderType} requires ServerAddress."),
                entity.TsigAlgorithm,
                plaintext,
                ct).ConfigureAwait(false);
        }

        // All field and credential changes are written in this single save, after any AXFR check
        // has returned.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Soft delete: the provider, its domain links and its user records get DeletedAt stamps
    /// instead of being removed.
    /// </summary>
    public async Task DeleteAsync(Guid providerId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var provider = await db.DNSProviders
            .FirstOrDefaultAsync(p => p.Id == providerId, ct)
            .ConfigureAwait(false);
        if (provider is null)
            throw new InvalidOperationException($"DNS provider \"{providerId}\" was not found.");

        // Refuses deletion while any non-deleted apply operation for this provider is Pending or
        // InFlight. This check runs before the transaction starts.
        var inFlight = await db.DNSZoneApplyOps
            .AsNoTracking()
            .AnyAsync(op =>
                    op.IdDNSProvider == providerId
                    && op.DeletedAt == null
                    && (op.State == DNSZoneApplyOpState.Pending || op.State == DNSZoneApplyOpState.InFlight),
                ct)
            .ConfigureAwait(false);
        if (inFlight)
            throw new InvalidOperationException("DNS provider has an apply in flight; wait for it to complete before deleting.");

        var now = DateTime.UtcNow;

        // The transaction makes the link, record and provider stamps commit together, after
        // SaveChangesAsync has written them.
        await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);

        // Every link for this provider gets the same timestamp as the provider and its records.
        var links = await db.DNSDomainProviderLinks
            .Where(l => l.IdDNSProvider == providerId)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        foreach (var link in links)
            link.DeletedAt = now;

        // Domain ids are de-duplicated for the Contains filter. With no links, the query is
        // skipped and no records are stamped.
        var linkedDomainIds = links.Select(l => l.IdDNSDomain).Distinct().ToList();
        if (linkedDomainIds.Count > 0)
        {
            // Only user-origin, not-yet-deleted records on linked domains are stamped; records of
            // other origins keep their state.
            var desiredRecords = await db.DNSRecords
                .Where(r =>
                    r.IdDNSProvider == providerId
                    && r.Origin == DNSRecordOrigin.User
                    && r.DeletedAt == null
                    && linkedDomainIds.Contains(r.IdDNSDomain))
                .ToListAsync(ct)
                .ConfigureAwait(false);
            foreach (var record in desiredRecords)
            {
                record.DeletedAt = now;
                record.UpdatedAt = now;
            }
        }

        provider.DeletedAt = now;

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        await tx.CommitAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<string>> ListAttachedDomainNamesAsync(Guid providerId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Returns the linked domain names in sorted order, or an empty list when the provider has
        // none.
        return await db.DNSDomainProviderLinks
            .AsNoTracking()
            .Where(l => l.IdDNSProvider == providerId)
            .Join(
                db.DNSDomains.AsNoTracking(),
                l => l.IdDNSDomain,
                d => d.Id,
                (l, d) => d.DNSName)
            .OrderBy(n => n)
            .ToListAsync(ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null both when the provider does not exist and when it has no stored credential.
    /// </summary>
    public async Task<string?> GetDecryptedCredentialAsync(Guid providerId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var entity = await db.DNSProviders
            .AsNoTracking()
            .Include(p => p.CredentialSecret)
            .FirstOrDefaultAsync(p => p.Id == providerId, ct)
            .ConfigureAwait(false);

        if (entity?.CredentialSecret is null)
            return null;

        return EncryptedSecretFactory.DecryptUtf8(entity.CredentialSecret, _kmc);
    }

    public async Task<IReadOnlyDictionary<Guid, string[]>> ListAttachedDomainNamesByProviderIdsAsync(
        IReadOnlyCollection<Guid> providerIds,
        CancellationToken ct = default)
    {
        // An empty id set returns at once without opening a context.
        if (providerIds.Count == 0)
            return new Dictionary<Guid, string[]>();

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var rows = await db.DNSDomainProviderLinks
            .AsNoTracking()
            .Where(l => providerIds.Contains(l.IdDNSProvider))
            .Join(
                db.DNSDomains.AsNoTracking(),
                l => l.IdDNSDomain,
                d => d.Id,
                (l, d) => new { l.IdDNSProvider, d.DNSName })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Providers with no links are absent from the dictionary rather than mapped to empty
        // arrays. Each provider's names are sorted.
        return rows
            .GroupBy(x => x.IdDNSProvider)
            .ToDictionary(
                g => g.Key,
                g => g.Select(x => x.DNSName).OrderBy(n => n).ToArray());
    }

    /// <summary>
    /// Adds a new encrypted secret row with a fresh id and sets both the foreign key and the
    /// navigation. The row is saved only by the caller's SaveChangesAsync.
    /// </summary>
    private void EncryptAndAttachCredential(
        AlreLioDbContext db,
        DNSProviderEntity entity,
        string plaintextUtf8,
        string? tsigKeyNameForColumn)
    {
        var secretId = Guid.NewGuid();
        var encrypted = EncryptedSecretFactory.CreateSecret(
            _kmc,
            "default",
            "dns-provider-credential",
            secretId,
            Encoding.UTF8.GetBytes(plaintextUtf8));

        db.EncryptedSecrets.Add(encrypted);
        entity.IdEncryptedSecret = secretId;
        entity.CredentialSecret = encrypted;
        // For Bind and Rfc2136, an explicit key name wins. Otherwise the key part of the plaintext
        // is used when TrySplitCombined accepts it, else null. Other types always get null.
        entity.TsigKeyName = entity.ProviderType is DNSProviderType.Bind or DNSProviderType.Rfc2136
            ? (!string.IsNullOrEmpty(tsigKeyNameForColumn)
                ? tsigKeyNameForColumn
                : DNSProviderTsigCredential.TrySplitCombined(plaintextUtf8, out var keyName, out _)
                    ? keyName
                    : null)
            : null;
    }

    /// <summary>
    /// The secret row is removed only when it is loaded, but both the foreign key and the
    /// navigation are always cleared.
    /// </summary>
    private static void RemoveCredentialSecretRow(AlreLioDbContext db, DNSProviderEntity provider)
    {
        if (provider.CredentialSecret is not null)
            db.EncryptedSecrets.Remove(provider.CredentialSecret);

        provider.CredentialSecret = null;
        provider.IdEncryptedSecret = null;
    }

    /// <summary>
    /// Also clears the key name, and for Bind and Rfc2136 the algorithm, so no TSIG fields remain
    /// without a secret.
    /// </summary>
    private static void RemoveCredential(AlreLioDbContext db, DNSProviderEntity provider)
    {
        RemoveCredentialSecretRow(db, provider);
        provider.TsigKeyName = null;
        if (provider.ProviderType is DNSProviderType.Bind or DNSProviderType.Rfc2136)
            provider.TsigAlgorithm = null;
    }
}
