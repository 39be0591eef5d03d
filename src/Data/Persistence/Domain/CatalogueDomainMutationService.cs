/*
 * Creates, updates and deletes DNS domain rows, and each call opens its own short-lived context
 * from the factory. Domain names are matched without regard to case by lowering both sides of the
 * comparison. Create and restore both insert a row and then pass the new id, along with the
 * refresh services (which may be null), to the registration and DNSSEC monitoring provisioners.
 * Delete first soft-deletes that monitoring state, then removes provider links, stamps
 * certificates as deleted, and removes records and the domain in three separate saves. The
 * snapshot methods write name, email and desired-state revision as JSON, and the restore method
 * reads that JSON back to re-insert a missing row.
 */
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Domain;
using AlreLio.Shared.Persistence.Requests;

using Microsoft.EntityFrameworkCore;

using Npgsql;

using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace AlreLio.Data.Persistence.Domain;

/// <summary>
/// Service methods for catalogue domains mutation. 
/// </summary>
public sealed class CatalogueDomainMutationService(
		IDbContextFactory<AlreLioDbContext> dbFactory,
		IDomainRegistrationRefreshService? registrationRefresh = null,
		IDomainDnssecRefreshService? dnssecRefresh = null
	)
	: ICatalogueDomainMutationService
{
	private readonly IDbContextFactory<AlreLioDbContext> _dbFactory = dbFactory;
	/// <summary>
	/// Both refresh services are optional: when they are null, DeleteAsync skips their soft-delete
	/// step and the provisioning helpers receive null.
	/// </summary>
	private readonly IDomainRegistrationRefreshService? _registrationRefresh = registrationRefresh;
	private readonly IDomainDnssecRefreshService? _dnssecRefresh = dnssecRefresh;

	public async Task CreateAsync(CreateDomainRequest request, CancellationToken ct = default)
	{
		// Null or whitespace-only names are rejected before trimming, so the trimmed name is never
		// empty.
		if (string.IsNullOrWhiteSpace(request.DNSName))
			throw new ArgumentException("DNSName is required.");

		string name = request.DNSName.Trim();

		await using AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

		// Lowering both sides makes "Example.com" count as taken when "example.com" exists.
		bool taken = await db.DNSDomains.AnyAsync(d => d.DNSName.ToLower() == name.ToLower(), ct).ConfigureAwait(false);
		if (taken)
			throw new InvalidOperationException($"A domain named \"{name}\" already exists.");

		// Each domain gets a fresh Id, and a blank Email is stored as null rather than as
		// whitespace.
		DNSDomainEntity entity = new()
		{
			Id   = Guid.NewGuid(),
			DNSName  = name,
			Email      = string.IsNullOrWhiteSpace(request.Email) ? null : request.Email.Trim(),
		};
		db.DNSDomains.Add(entity);

		try
		{
			await db.SaveChangesAsync(ct).ConfigureAwait(false);
		}
		catch (DbUpdateException ex) when (ex.InnerException is PostgresException { SqlState: "23505" })
		{
			throw new InvalidOperationException($"A domain named \"{name}\" already exists.", ex);
		}

		// Monitoring is provisioned only after the row is saved, because it needs the generated
		// Id. If provisioning fails, the domain row stays committed.
		await ProvisionRegistrationMonitoringAsync(entity.Id, ct).ConfigureAwait(false);
		await ProvisionDnssecMonitoringAsync(entity.Id, ct).ConfigureAwait(false);
	}

	public async Task UpdateAsync(string DNSName, UpdateDomainRequest request, CancellationToken ct = default)
	{
		await using AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

		// The DNSName argument is compared untrimmed, but without regard to case.
		DNSDomainEntity entity = await db.DNSDomains
			.FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct).ConfigureAwait(false)
			?? throw new InvalidOperationException($"Domain \"{DNSName}\" was not found.");

		// Only Email changes here, and a blank value clears it to null.
		entity.Email      = string.IsNullOrWhiteSpace(request.Email) ? null : request.Email.Trim();

		await db.SaveChangesAsync(ct).ConfigureAwait(false);
	}

	public async Task DeleteAsync(string DNSName, CancellationToken ct = default)
	{
		await using AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

		// The includes load the three collections so they can be removed or updated in memory
		// below.
		DNSDomainEntity domain = await db.DNSDomains
			.Include(d => d.ProviderLinks)
			.Include(d => d.Certificates)
			.Include(d => d.Records)
			.FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct).ConfigureAwait(false)
			?? throw new InvalidOperationException($"Domain \"{DNSName}\" was not found.");

		// Monitoring state is soft-deleted before any row changes, using the domain Id that is
		// still present.
		if (_registrationRefresh is not null)
			await _registrationRefresh.SoftDeleteStateForDomainAsync(domain.Id, ct).ConfigureAwait(false);

		if (_dnssecRefresh is not null)
			await _dnssecRefresh.SoftDeleteStateForDomainAsync(domain.Id, ct).ConfigureAwait(false);

		db.DNSDomainProviderLinks.RemoveRange(domain.ProviderLinks);

		// Each of the three saves commits on its own, so a failure in a later step leaves the
		// earlier steps applied.
		await db.SaveChangesAsync(ct).ConfigureAwait(false);

		// Certificates are kept and only stamped with DeletedAt. The time is read again for each
		// certificate.
		foreach (ManagedCertificateEntity certificate in domain.Certificates)
			certificate.DeletedAt = DateTime.UtcNow;

		await db.SaveChangesAsync(ct).ConfigureAwait(false);

		// Records and the domain row are removed together in the final save.
		db.DNSRecords.RemoveRange(domain.Records);
		db.DNSDomains.Remove(domain);
		await db.SaveChangesAsync(ct).ConfigureAwait(false);
	}


	/// <summary>Snapshot domain row before DNS delete; null if nothing to restore.</summary>
	public async Task<string?> BuildDeleteRollbackPayloadJsonAsync(string DNSName, CancellationToken ct = default)
	{
		await using AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
		DNSDomainEntity? entity = await db.DNSDomains.AsNoTracking()
			.FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct)
			.ConfigureAwait(false);

		if (entity is null)
			return null;

		// The Id is not captured, so a restore from this payload creates a row with a new Id.
		DomainRowRollbackDto dto = new(entity.DNSName, entity.Email, entity.DesiredStateRevision);

		return JsonSerializer.Serialize(dto);
	}

	/// <summary>Snapshot domain row before update; used as compensation after an infrastructure failure.</summary>
	public async Task<string?> BuildUpdateRollbackPayloadJsonAsync(string DNSName, CancellationToken ct = default)
	{
		await using AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
		DNSDomainEntity? entity = await db.DNSDomains.AsNoTracking()
			.FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct)
			.ConfigureAwait(false);

		if (entity is null)
			return null;

		DomainRowRollbackDto dto = new(entity.DNSName, entity.Email, entity.DesiredStateRevision);

		return JsonSerializer.Serialize(dto);
	}

	/// <summary>Re-inserts domain row from <see cref="BuildDeleteRollbackPayloadJsonAsync"/> payload if it is missing (DNS compensation).</summary>
	public async Task RestoreDomainRowFromRollbackJsonAsync(string previousStateJson, CancellationToken ct = default)
	{
		// The literal JSON "null" deserializes to null and is rejected below, as is a payload with
		// a blank name.
		DomainRowRollbackDto? dto = JsonSerializer.Deserialize<DomainRowRollbackDto>(previousStateJson);
		if (dto is null || string.IsNullOrWhiteSpace(dto.DNSName))
			throw new InvalidOperationException("Invalid rollback payload for domain restore.");

		string name = dto.DNSName.Trim();
		await using AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

		bool exists = await db.DNSDomains.AnyAsync(d => d.DNSName.ToLower() == name.ToLower(), ct)
			.ConfigureAwait(false);

		// If a row with this name already exists, nothing is inserted or provisioned, so repeated
		// restores are harmless.
		if (exists)
			return;

		// The desired-state revision is taken from the snapshot instead of keeping its default.
		DNSDomainEntity restored = new()
		{
			Id                   = Guid.NewGuid(),
			DNSName                  = name,
			Email                      = string.IsNullOrWhiteSpace(dto.Email) ? null : dto.Email.Trim(),
			DesiredStateRevision = dto.DesiredStateRevision,
		};
		db.DNSDomains.Add(restored);
		await db.SaveChangesAsync(ct).ConfigureAwait(false);

		await ProvisionRegistrationMonitoringAsync(restored.Id, ct).ConfigureAwait(false);
		await ProvisionDnssecMonitoringAsync(restored.Id, ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Passes the possibly-null service on to the static provisioner.
	/// </summary>
	private Task ProvisionRegistrationMonitoringAsync(Guid domainId, CancellationToken ct)
	{
		return DomainMonitoringProvisioner.ProvisionRegistrationMonitoringAsync(_registrationRefresh, domainId, ct);
	}

	private Task ProvisionDnssecMonitoringAsync(Guid domainId, CancellationToken ct)
	{
		return DomainMonitoringProvisioner.ProvisionDnssecMonitoringAsync(_dnssecRefresh, domainId, ct);
	}
}
