/*
 * Manages registrar provider rows and their API credentials, and each call opens its own context.
 * Create and update check and normalize input through RegistrarProviderValidation. The API key is
 * encrypted through the key management core into a separate EncryptedSecret row that is linked by
 * id. Replacing the key removes the old secret row and attaches a new one within the same save.
 * Delete stamps DeletedAt on the provider and clears the provider reference on every domain
 * pointing at it. Reads use no-tracking queries, and GetDecryptedCredentialAsync turns the linked
 * secret back into a string.
 */
using AlreLio.Data.Persistence.Dns;
using AlreLio.Kmc;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Requests;

using Microsoft.EntityFrameworkCore;

using System.Net.Http;
using System.Text;
using System.Text.Encodings.Web;

namespace AlreLio.Data.Persistence.Domain;

/// <summary>
/// Service methods for catalogue domain registrar provider mutation. 
/// </summary>
public sealed class CatalogueRegistrarProviderMutationService(
		IDbContextFactory<AlreLioDbContext> dbFactory,
		IKeyManagementCore kmc
	)
	: ICatalogueRegistrarProviderMutationService
{
	private readonly IDbContextFactory<AlreLioDbContext> _dbFactory = dbFactory;
	private readonly IKeyManagementCore _kmc = kmc;

	public async Task<IReadOnlyList<RegistrarProviderEntity>> ListAsync(CancellationToken ct = default)
	{
		await using AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

		// Id is the last sort key, so providers of the same type with the same name still come
		// back in a stable order.
		return await db.RegistrarProviders.AsNoTracking()
			.OrderBy(p => p.ProviderType)
			.ThenBy(p => p.Name)
			.ThenBy(p => p.Id)
			.ToListAsync(ct)
			.ConfigureAwait(false);
	}

	public async Task<RegistrarProviderEntity?> FindAsync(Guid providerId, CancellationToken ct = default)
	{
		await using AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

		return await db.RegistrarProviders.AsNoTracking()
			.FirstOrDefaultAsync(p => p.Id == providerId, ct)
			.ConfigureAwait(false);
	}

	public async Task<RegistrarProviderEntity> AddAsync(CreateRegistrarProviderRequest request, CancellationToken ct = default)
	{
		// All parsing and validation run before a context is opened, so bad input fails without
		// touching the database.
		RegistrarProviderType providerType = RegistrarProviderValidation.ParseProviderType(request.ProviderType);
		RegistrarProviderValidation.ValidateResellerUsername(request.ResellerUsername);
		RegistrarProviderValidation.ValidateApiKeyOnCreate(request.ApiKey);
		string environmentKind = RegistrarProviderValidation.ParseEnvironmentKind(request.EnvironmentKind);

		await using AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

		// NextDomainsSyncAtUtc starts at the creation time.
		DateTime now = DateTime.UtcNow;
		RegistrarProviderEntity entity = new()
		{
			Id                  = Guid.NewGuid(),
			ProviderType        = providerType,
			Name                    = RegistrarProviderValidation.NormalizeName(request.Name),
			ResellerUsername    = request.ResellerUsername.Trim(),
			EnvironmentKind     = environmentKind,
			ServerAddress       = RegistrarProviderValidation.NormalizeServerAddress(request.ServerAddress),
			NextDomainsSyncAtUtc = now,
		};

		// The secret is attached before the provider is added, so both rows are inserted by the
		// one SaveChanges call.
		EncryptAndAttachCredential(db, entity, request.ApiKey.Trim());
		db.RegistrarProviders.Add(entity);
		await db.SaveChangesAsync(ct).ConfigureAwait(false);
		return entity;
	}

	public async Task UpdateAsync(Guid providerId, UpdateRegistrarProviderRequest request, CancellationToken ct = default)
	{
		await using AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

		// CredentialSecret is included so that RemoveCredentialSecretRow can delete the old secret
		// row.
		RegistrarProviderEntity entity = await db.RegistrarProviders
			.Include(p => p.CredentialSecret)
			.FirstOrDefaultAsync(p => p.Id == providerId, ct)
			.ConfigureAwait(false)
			?? throw new InvalidOperationException($"Registrar provider \"{providerId}\" was not found.");

		// A null field in the request leaves the stored value unchanged, and only non-null fields
		// are validated and applied.
		if (request.Name is not null)
			entity.Name = RegistrarProviderValidation.NormalizeName(request.Name);

		if (request.ResellerUsername is not null)
		{
			RegistrarProviderValidation.ValidateResellerUsername(request.ResellerUsername);
			entity.ResellerUsername = request.ResellerUsername.Trim();
		}

		if (request.EnvironmentKind is not null)
			entity.EnvironmentKind = RegistrarProviderValidation.ParseEnvironmentKind(request.EnvironmentKind);

		if (request.ServerAddress is not null)
			entity.ServerAddress = RegistrarProviderValidation.NormalizeServerAddress(request.ServerAddress);

		// ApiKey is ignored unless UpdateCredential is true, and then it must not be blank.
		if (request.UpdateCredential)
		{
			if (string.IsNullOrWhiteSpace(request.ApiKey))
				throw new ArgumentException("apiKey is required when replacing the stored credential.");

			// The old secret is marked for removal and the new one for insertion, and both are
			// committed by the single save below.
			RemoveCredentialSecretRow(db, entity);
			EncryptAndAttachCredential(db, entity, request.ApiKey.Trim());
		}

		await db.SaveChangesAsync(ct).ConfigureAwait(false);
	}

	public async Task DeleteAsync(Guid providerId, CancellationToken ct = default)
	{
		await using AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

		RegistrarProviderEntity entity = await db.RegistrarProviders
			.Include(p => p.CredentialSecret)
			.FirstOrDefaultAsync(p => p.Id == providerId, ct)
			.ConfigureAwait(false)
			?? throw new InvalidOperationException($"Registrar provider \"{providerId}\" was not found.");

		// Soft-delete the provider row and detach the domains that reference it.
		entity.DeletedAt = DateTime.UtcNow;

		// Loads every domain linked to this provider so its reference can be cleared in the same
		// save as the soft delete.
		List<DNSDomainEntity> domains = await db.DNSDomains
			.Where(d => d.IdRegistrarProvider == providerId)
			.ToListAsync(ct)
			.ConfigureAwait(false);

		foreach (DNSDomainEntity domain in domains)
			domain.IdRegistrarProvider = null;

		await db.SaveChangesAsync(ct).ConfigureAwait(false);
	}


	public async Task<string?> GetDecryptedCredentialAsync(Guid providerId, CancellationToken ct = default)
	{
		await using AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

		RegistrarProviderEntity? entity = await db.RegistrarProviders.AsNoTracking()
			.Include(p => p.CredentialSecret)
			.FirstOrDefaultAsync(p => p.Id == providerId, ct)
			.ConfigureAwait(false);

		// Returns null both when the provider does not exist and when it has no stored secret.
		if (entity?.CredentialSecret is null)
			return null;

		return EncryptedSecretFactory.DecryptUtf8(entity.CredentialSecret, _kmc);
	}

	private void EncryptAndAttachCredential(
		AlreLioDbContext db,
		RegistrarProviderEntity entity,
		string apiKey)
	{
		// A new secret id is generated, and both the foreign key and the navigation property on
		// the provider are set to it. The key is encrypted as UTF-8 bytes and decrypted as UTF-8
		// when read.
		Guid encryptedSecretId = Guid.NewGuid();
		EncryptedSecretEntity secret = EncryptedSecretFactory.CreateSecret(
			_kmc,
			"default",
			"registrar-provider-credential",
			encryptedSecretId,
			Encoding.UTF8.GetBytes(apiKey));

		db.EncryptedSecrets.Add(secret);
		entity.IdEncryptedSecret = encryptedSecretId;
		entity.CredentialSecret  = secret;
	}

	/// <summary>
	/// The foreign key and the navigation property are cleared even when no secret was loaded,
	/// leaving the provider with no credential.
	/// </summary>
	private static void RemoveCredentialSecretRow(AlreLioDbContext db, RegistrarProviderEntity provider)
	{
		if (provider.CredentialSecret is not null)
			db.EncryptedSecrets.Remove(provider.CredentialSecret);

		provider.CredentialSecret     = null;
		provider.IdEncryptedSecret      = null;
	}
}
