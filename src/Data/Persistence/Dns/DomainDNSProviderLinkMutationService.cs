/*
 * Links DNS domains to DNS providers in the database, lists those links and removes them. Each
 * method opens its own context from the factory and finds the domain by comparing lowercased
 * names. Attaching first checks a zone transfer for Bind and Rfc2136 providers. It decrypts the
 * stored credential through the key management core and passes it to the connection verifier, and
 * it can create the zone over rndc and check again. Only after that does it write or revive the
 * link row. Detaching soft-deletes the link and the external records mirrored from that provider,
 * all in one save.
 */
using AlreLio.Kmc;
using AlreLio.Persistence;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Dns
{
    /// <summary>
    /// Implements DNS provider links over the AlreLio DNS schema. Bind and PowerDNS
    /// providers are verified with an AXFR using the provider's TSIG shared secret before linking.
    /// </summary>
    public sealed class DomainDNSProviderLinkMutationService : IDomainDNSProviderLinkMutationService
    {
        /// <summary>
        /// Each public method creates and disposes its own context from this factory, so no context
        /// or tracked entity survives between calls.
        /// </summary>
        private readonly IDbContextFactory<AlreLioDbContext> dbFactory;
        /// <summary>
        /// Used only to decrypt a provider's stored credential while attaching.
        /// </summary>
        private readonly IKeyManagementCore kmc;
        private readonly IDNSProviderConnectionVerifier connectionVerifier;

        public DomainDNSProviderLinkMutationService(
            IDbContextFactory<AlreLioDbContext> dbFactory,
            IKeyManagementCore kmc,
            IDNSProviderConnectionVerifier connectionVerifier)
        {
            this.dbFactory = dbFactory;
            this.kmc = kmc;
            this.connectionVerifier = connectionVerifier;
        }

        /// <summary>
        /// Read-only, so both queries skip change tracking and return just the provider ids of the
        /// domain's link rows.
        /// </summary>
        public async Task<IReadOnlyList<Guid>> ListProviderIdsByDomainAsync(
            string DNSName,
            CancellationToken ct = default)
        {
            await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

            // Case-insensitive match: lowercase on both sides.
            var domain = await db.DNSDomains.AsNoTracking()
                                            .FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct)
                                            .ConfigureAwait(false);
            // An unknown domain yields an empty list here, whereas AttachAsync and DetachAsync
            // throw for it.
            if (domain is null)
            {
                return Array.Empty<Guid>();
            }

            return await db.DNSDomainProviderLinks.AsNoTracking()
                                                  .Where(l => l.IdDNSDomain == domain.Id)
                                                  .Select(l => l.IdDNSProvider)
                                                  .ToListAsync(ct)
                                                  .ConfigureAwait(false);
        }

        /// <summary>
        /// Verification runs before the existing-link check, so even re-attaching a link that is
        /// already active must pass the transfer check again.
        /// </summary>
        public async Task<DNSDomainProviderLinkEntity> AttachAsync(
            string DNSName,
            Guid providerId,
            bool createZoneIfMissing = false,
            CancellationToken ct = default)
        {
            await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

            var domain = await db.DNSDomains
                                 .FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct)
                                 .ConfigureAwait(false)
                         ?? throw new InvalidOperationException($"Domain \"{DNSName}\" was not found.");

            // CredentialSecret is loaded with the provider because the decryption below reads it
            // from this entity.
            var provider = await db.DNSProviders
                                   .Include(p => p.CredentialSecret)
                                   .FirstOrDefaultAsync(p => p.Id == providerId, ct)
                                   .ConfigureAwait(false)
                           ?? throw new InvalidOperationException($"DNS provider \"{providerId}\" was not found.");

            // Providers of any other type skip verification entirely and go straight to linking.
            if (provider.ProviderType == DNSProviderType.Bind ||
                provider.ProviderType == DNSProviderType.Rfc2136)
            {
                // Decrypted only for Bind and Rfc2136 providers. A null secret is passed through
                // as a null credential, and the verifier decides whether that is acceptable.
                var plainCredential = provider.CredentialSecret is null
                    ? null
                    : EncryptedSecretFactory.DecryptUtf8(provider.CredentialSecret, kmc);
                // Only a failure from a Bind provider with FullControl capability, attached with
                // createZoneIfMissing set, reaches the handler below. Every other exception,
                // including any from Rfc2136 providers, propagates to the caller.
                try
                {
                    await connectionVerifier.VerifyAxfrAsync(
                        DNSName,
                        provider.ProviderType,
                        provider.ServerAddress ?? throw new ArgumentException(
                            $"{provider.ProviderType} requires ServerAddress."),
                        provider.TsigAlgorithm,
                        plainCredential,
                        ct).ConfigureAwait(false);
                }
                catch (ArgumentException ex)
                    when (createZoneIfMissing && provider.ProviderType == DNSProviderType.Bind
                        && provider.CapabilityKind == DNSProviderControlCapabilityKind.FullControl)
                {
                    // Zone not served yet: with rndc credentials we create it here,
                    // then verify the transfer again.
                    if (plainCredential is null
                        || !DNSProviderTsigCredential.TrySplitCombined(
                            plainCredential,
                            out var keyName,
                            out var keySecret))
                    {
                        // The credential must split into a key name and a secret, and the first
                        // verification failure is kept as the inner exception.
                        throw new ArgumentException(
                            "Bind FullControl zone creation requires a TSIG credential in keyName:base64Secret form.",
                            ex);
                    }

                    // The rndc port falls back to 953 when the provider stores none, and the key
                    // name and secret come from the split credential.
                    await connectionVerifier.CreateZoneWithRndcAsync(
                        DNSName,
                        provider.ProviderType,
                        provider.ServerAddress ?? throw new ArgumentException(
                            $"{provider.ProviderType} requires ServerAddress."),
                        provider.RndcPort ?? 953,
                        keyName,
                        keySecret,
                        provider.TsigAlgorithm,
                        ct).ConfigureAwait(false);

                    // This second check sits outside the try, so if the newly created zone still
                    // fails to transfer, its exception reaches the caller.
                    await connectionVerifier.VerifyAxfrAsync(
                        DNSName,
                        provider.ProviderType,
                        provider.ServerAddress ?? throw new ArgumentException(
                            $"{provider.ProviderType} requires ServerAddress."),
                        provider.TsigAlgorithm,
                        plainCredential,
                        ct).ConfigureAwait(false);
                }
            }

            // Idempotent: re-attaching should return the existing link instead of failing.
            var existing = await db.DNSDomainProviderLinks
                                   .IgnoreQueryFilters()
                                   .FirstOrDefaultAsync(l => l.IdDNSDomain == domain.Id
                                                          && l.IdDNSProvider == providerId, ct)
                                   .ConfigureAwait(false);
            // One timestamp serves both the revive path and the create path.
            var now = DateTime.UtcNow;

            if (existing is not null)
            {
                // An active link is returned as is, with no write.
                if (existing.DeletedAt is null)
                {
                    return existing;
                }

                // Reviving keeps the row's Id and resets CreatedAt to now, so CreatedAt reflects
                // the latest attach rather than the first.
                existing.DeletedAt = null;
                existing.CreatedAt = now;
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
                return existing;
            }

            // Reached only when no row exists for this domain and provider pair, deleted or not,
            // as the lookup above ignores query filters.
            var link = new DNSDomainProviderLinkEntity
            {
                Id = Guid.NewGuid(),
                IdDNSDomain = domain.Id,
                IdDNSProvider = providerId,
                CreatedAt = now,
                DeletedAt = null
            };
            db.DNSDomainProviderLinks.Add(link);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            return link;
        }

        /// <summary>
        /// Detaching a pair with no link row is a silent no-op, but an unknown domain throws.
        /// </summary>
        public async Task DetachAsync(
            string DNSName,
            Guid providerId,
            CancellationToken ct = default)
        {
            await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

            var domain = await db.DNSDomains.AsNoTracking()
                                            .FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct)
                                            .ConfigureAwait(false)
                         ?? throw new InvalidOperationException($"Domain \"{DNSName}\" was not found.");

            // Unlike the lookup in AttachAsync, this query keeps the context's query filters in
            // force.
            var link = await db.DNSDomainProviderLinks
                               .FirstOrDefaultAsync(l => l.IdDNSDomain == domain.Id
                                                      && l.IdDNSProvider == providerId, ct)
                               .ConfigureAwait(false);
            if (link is null)
            {
                return;
            }

            var now = DateTime.UtcNow;
            // The link is soft-deleted rather than removed, which lets AttachAsync later find and
            // revive the same row.
            link.DeletedAt = now;

            // Clear the records that were imported from this specific provider on
            // this domain. Records with a different origin are left alone.
            var mirrored = await db.DNSRecords
                                   .Where(r => r.IdDNSDomain == domain.Id
                                            && r.IdDNSProvider == providerId
                                            && r.Origin == DNSRecordOrigin.External
                                            && r.DeletedAt == null)
                                   .ToListAsync(ct)
                                   .ConfigureAwait(false);
            // Each mirrored record gets the same timestamp as the link for both DeletedAt and
            // UpdatedAt, so all of one detach share a single instant.
            foreach (var rec in mirrored)
            {
                rec.DeletedAt = now;
                rec.UpdatedAt = now;
            }

            // The link and record changes are written together by this single call, so nothing
            // from the detach is persisted before this point.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
    }
}
