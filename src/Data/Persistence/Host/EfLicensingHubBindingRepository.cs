/*
 * Stores licensing hub bindings per subscription in the database, keeping the attach token, hub
 * credential and license assertion as encrypted secret rows. Each public method opens and disposes
 * its own context from the factory. Reads return only rows whose DeletedAt is null. They pull in
 * the three secrets and decrypt them through MapToState. UpsertAsync updates or inserts a binding
 * by subscription and writes fresh encrypted secrets. SoftDeleteAsync only stamps DeletedAt.
 */
using Aurora.Licensing.ClientSDK;
using AlreLio.Data.Persistence.Dns;
using AlreLio.Kmc;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Models;
using System.Text;
using System.Text.Json;

namespace AlreLio.Data.Persistence.Host;

/// <summary>In-process SDK binding table on the alrelio database (no self-HTTP).</summary>
public sealed class EfLicensingHubBindingRepository : ILicensingHubBindingRepository
{
    /// <summary>
    /// Each public method creates its own short-lived context from this factory, so no tracked
    /// state is shared between calls.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    /// <summary>
    /// Key management core handed to EncryptedSecretFactory, both to encrypt secrets on write and
    /// to decrypt them on read.
    /// </summary>
    private readonly IKeyManagementCore _kmc;

    public EfLicensingHubBindingRepository(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IKeyManagementCore kmc)
    {
        _dbFactory = dbFactory;
        _kmc = kmc;
    }

    public async Task<IReadOnlyList<HubBindingState>> ListActiveAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The three Include calls are needed because MapToState decrypts the related secret rows;
        // without them the navigations are null and the token, credential and assertion come back
        // empty.
        var rows = await db.LicensingHubBindings
            .AsNoTracking()
            .Where(b => b.DeletedAt == null)
            .Include(b => b.LicenseAttachTokenSecret)
            .Include(b => b.HubCredentialSecret)
            .Include(b => b.LicenseAssertionSecret)
            .OrderBy(b => b.ProductSlug)
            .ThenBy(b => b.IdSubscription)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var list = new List<HubBindingState>(rows.Count);
        foreach (var row in rows)
            list.Add(MapToState(row));
        return list;
    }

    public async Task<HubBindingState?> FindActiveBySubscriptionAsync(Guid idSubscription, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await db.LicensingHubBindings
            .Where(b => b.IdSubscription == idSubscription && b.DeletedAt == null)
            .Include(b => b.LicenseAttachTokenSecret)
            .Include(b => b.HubCredentialSecret)
            .Include(b => b.LicenseAssertionSecret)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        // Returns null when the subscription has no active binding, including when its only row
        // has been soft-deleted.
        return row is null ? null : MapToState(row);
    }

    public async Task UpsertAsync(HubBindingState binding, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The current secrets are loaded here so that ReplaceSecrets can see the existing secret
        // rows and delete them once new ones are attached.
        var entity = await db.LicensingHubBindings
            .Where(b => b.IdSubscription == binding.IdSubscription && b.DeletedAt == null)
            .Include(b => b.LicenseAttachTokenSecret)
            .Include(b => b.HubCredentialSecret)
            .Include(b => b.LicenseAssertionSecret)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        if (entity is not null)
        {
            entity.HubInstanceId = binding.HubInstanceId;
            entity.ProductSlug = binding.ProductSlug;
            entity.BoundAtUtc = binding.BoundAtUtc;
            if (binding.Id != Guid.Empty)
                entity.Id = binding.Id;

            // All three secrets are re-encrypted and replaced on every update, even when their
            // values are unchanged.
            ReplaceSecrets(db, entity, binding);
        }
        else
        {
            // A Guid.Empty Id in the incoming state gets a newly generated id; any other value is
            // kept as given.
            entity = new LicensingHubBindingEntity
            {
                Id = binding.Id == Guid.Empty ? Guid.NewGuid() : binding.Id,
                IdSubscription = binding.IdSubscription,
                ProductSlug = binding.ProductSlug,
                HubInstanceId = binding.HubInstanceId,
                BoundAtUtc = binding.BoundAtUtc
            };
            AttachSecrets(db, entity, binding);
            db.LicensingHubBindings.Add(entity);
        }

        // A single SaveChangesAsync call writes the binding together with its added and removed
        // secret rows.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task SoftDeleteAsync(Guid idSubscription, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await db.LicensingHubBindings
            .Where(b => b.IdSubscription == idSubscription && b.DeletedAt == null)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        // A missing binding is not an error; the call simply returns.
        if (row is null)
            return;

        // The row is kept and only timestamped. Every query here filters on DeletedAt, so the row
        // drops out of lists, lookups and upserts. A later upsert for the same subscription
        // therefore inserts a new row.
        row.DeletedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private void AttachSecrets(
        AlreLioDbContext db,
        LicensingHubBindingEntity entity,
        HubBindingState binding)
    {
        // Fresh ids on each call mean every attach creates three new secret rows rather than
        // reusing existing ones.
        var tokenId = Guid.NewGuid();
        var credentialId = Guid.NewGuid();
        var assertionId = Guid.NewGuid();

        // Each value is stored as UTF-8 bytes, encrypted under the system scope with its own
        // purpose label.
        var tokenSecret = EncryptedSecretFactory.CreateSecret(_kmc, "system", "hub-license-attach-token",
            tokenId, Encoding.UTF8.GetBytes(binding.LicenseAttachToken));
        var credentialSecret = EncryptedSecretFactory.CreateSecret(_kmc, "system", "hub-credential",
            credentialId, Encoding.UTF8.GetBytes(binding.HubCredential));
        // The assertion is turned into JSON with the source-generated licensing context before it
        // is encrypted.
        var assertionJson = JsonSerializer.Serialize(binding.LicenseAssertion,
            LicensingClientJsonContext.Default.LicenseAssertionDto);
        var assertionSecret = EncryptedSecretFactory.CreateSecret(_kmc, "system", "hub-license-assertion",
            assertionId, Encoding.UTF8.GetBytes(assertionJson));

        db.EncryptedSecrets.AddRange(tokenSecret, credentialSecret, assertionSecret);

        // Both the foreign key and the navigation are set, so the entity points at the just-added
        // secrets whether it is new or already tracked.
        entity.IdLicenseAttachTokenSecret = tokenId;
        entity.LicenseAttachTokenSecret = tokenSecret;
        entity.IdHubCredentialSecret = credentialId;
        entity.HubCredentialSecret = credentialSecret;
        entity.IdLicenseAssertionSecret = assertionId;
        entity.LicenseAssertionSecret = assertionSecret;
    }

    private void ReplaceSecrets(
        AlreLioDbContext db,
        LicensingHubBindingEntity entity,
        HubBindingState binding)
    {
        // The old secrets must be captured before AttachSecrets overwrites the navigations;
        // otherwise they could no longer be found to delete.
        var oldToken = entity.LicenseAttachTokenSecret;
        var oldCredential = entity.HubCredentialSecret;
        var oldAssertion = entity.LicenseAssertionSecret;

        AttachSecrets(db, entity, binding);

        // AttachSecrets always uses new ids, so any previously loaded secret has a different id
        // and is removed. A null reference means there was no old secret to remove.
        if (oldToken is not null && oldToken.Id != entity.IdLicenseAttachTokenSecret)
            db.EncryptedSecrets.Remove(oldToken);
        if (oldCredential is not null && oldCredential.Id != entity.IdHubCredentialSecret)
            db.EncryptedSecrets.Remove(oldCredential);
        if (oldAssertion is not null && oldAssertion.Id != entity.IdLicenseAssertionSecret)
            db.EncryptedSecrets.Remove(oldAssertion);
    }

    private HubBindingState MapToState(LicensingHubBindingEntity row)
    {
        // The assertion is decrypted first because its product slug takes priority over the stored
        // column.
        var assertion = DeserializeAssertion(row.LicenseAssertionSecret);
        return new HubBindingState
        {
            Id = row.Id,
            IdSubscription = row.IdSubscription,
            ProductSlug = ResolveProductSlug(row, assertion),
            HubInstanceId = row.HubInstanceId,
            LicenseAttachToken = row.LicenseAttachTokenSecret is null
                ? string.Empty
                : EncryptedSecretFactory.DecryptUtf8(row.LicenseAttachTokenSecret, _kmc),
            HubCredential = row.HubCredentialSecret is null
                ? string.Empty
                : EncryptedSecretFactory.DecryptUtf8(row.HubCredentialSecret, _kmc),
            LicenseAssertion = assertion,
            BoundAtUtc = row.BoundAtUtc
        };
    }

    private static string ResolveProductSlug(LicensingHubBindingEntity row, LicenseAssertionDto assertion)
    {
        // Whitespace-only counts as missing. For example, an assertion slug of empty and a row
        // slug of dns gives dns, and an assertion slug of web wins over a row slug of dns. When
        // both are blank the result is string.Empty.
        if (!string.IsNullOrWhiteSpace(assertion.ProductSlug))
            return assertion.ProductSlug;
        if (!string.IsNullOrWhiteSpace(row.ProductSlug))
            return row.ProductSlug;
        return string.Empty;
    }

    private LicenseAssertionDto DeserializeAssertion(EncryptedSecretEntity? secret)
    {
        // A missing secret, or JSON that deserializes to null, yields an empty assertion instead
        // of null, so MapToState never sets a null LicenseAssertion.
        if (secret is null)
            return new LicenseAssertionDto();
        var json = EncryptedSecretFactory.DecryptUtf8(secret, _kmc);
        return LicensingAssertionJsonSerializer.DeserializeAssertion(json) ?? new LicenseAssertionDto();
    }
}
