/*
 * Creates, reads, renames and soft-deletes CA profiles and the prioritised system CA backends
 * attached to them; each public method opens its own short-lived context from the factory. A
 * profile counts only while its DeletedAt is null, so a soft-deleted profile behaves as missing in
 * every profile lookup. Read methods return untracked entities, while mutations load tracked rows,
 * change them and save once. Rows that cannot be found surface as InvalidOperationException, and
 * system CA kind strings are resolved through SystemCaCatalog.GetRequired before they are stored.
 */
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>CA profile and backend mutations for managed certificate issuance settings.</summary>
public sealed class CaProfileMutationService(
    IDbContextFactory<AlreLioDbContext> dbFactory) : ICaProfileMutationService
{
    /// <summary>List non-deleted CA profiles ordered by name.</summary>
    public async Task<IReadOnlyList<CaProfileEntity>> ListProfilesAsync(CancellationToken ct = default)
    {
        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Soft-deleted profiles are filtered out explicitly, and sorting by name gives callers a
        // stable order.
        return await db.CaProfiles
            .AsNoTracking()
            .Where(p => p.DeletedAt == null)
            .OrderBy(p => p.Name)
            .ToListAsync(ct)
            .ConfigureAwait(false);
    }

    /// <summary>Load a non-deleted CA profile by id.</summary>
    public async Task<CaProfileEntity> GetProfileAsync(Guid id, CancellationToken ct = default)
    {
        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var profile = await db.CaProfiles
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == id && p.DeletedAt == null, ct)
            .ConfigureAwait(false);

        // Missing and soft-deleted profiles raise the same exception, so callers cannot tell the
        // two apart.
        return profile ?? throw new InvalidOperationException("CA profile was not found.");
    }

    /// <summary>Create a CA profile with unique name.</summary>
    public async Task<CaProfileEntity> AddProfileAsync(string name, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Name is required.", nameof(name));
        }

        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Uniqueness is checked on the trimmed name, so " Root " and "Root" collide; whether
        // "root" and "Root" collide depends on the database collation.
        string trimmed = name.Trim();
        // Only non-deleted profiles count, so a name freed by a soft delete can be used again.
        bool exists = await db.CaProfiles.AnyAsync(
                p => p.Name == trimmed && p.DeletedAt == null,
                ct)
            .ConfigureAwait(false);

        if (exists)
        {
            throw new InvalidOperationException("A CA profile with this name already exists.");
        }

        var entity = new CaProfileEntity
        {
            Id = Guid.NewGuid(),
            Name = trimmed,
        };
        db.CaProfiles.Add(entity);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return entity;
    }

    /// <summary>Rename an existing CA profile.</summary>
    public async Task<CaProfileEntity> UpdateProfileAsync(Guid id, string name, CancellationToken ct = default)
    {
        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var entity = await db.CaProfiles.FirstOrDefaultAsync(p => p.Id == id && p.DeletedAt == null, ct)
            .ConfigureAwait(false);

        if (entity is null)
        {
            throw new InvalidOperationException("CA profile was not found.");
        }

        // A blank name leaves the current name unchanged. Renaming does not check other profiles
        // for the same name.
        if (!string.IsNullOrWhiteSpace(name))
        {
            entity.Name = name.Trim();
        }

        // This save runs even when nothing changed; EF Core then sends no update.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return entity;
    }

    /// <summary>Soft-delete a CA profile.</summary>
    public async Task DeleteProfileAsync(Guid id, CancellationToken ct = default)
    {
        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var entity = await db.CaProfiles.FirstOrDefaultAsync(p => p.Id == id && p.DeletedAt == null, ct)
            .ConfigureAwait(false);

        if (entity is null)
        {
            throw new InvalidOperationException("CA profile was not found.");
        }

        // The row stays in the table with a timestamp, which hides it from every profile lookup
        // here. Its backends are not changed.
        entity.DeletedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>List backends for a profile ordered by priority.</summary>
    public async Task<IReadOnlyList<CaProfileBackendEntity>> ListBackendsAsync(
        Guid profileId,
        CancellationToken ct = default)
    {
        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Checking the profile first turns an unknown or deleted profile into an error instead of
        // an empty list.
        await EnsureProfileExistsAsync(db, profileId, ct).ConfigureAwait(false);

        // Backends with DeletedAt set are left out by the entity's query filter, so removed rows
        // do not appear in this list.
        return await db.CaProfileBackends
            .AsNoTracking()
            .Where(b => b.IdCaProfile == profileId)
            .OrderBy(b => b.Priority)
            .ToListAsync(ct)
            .ConfigureAwait(false);
    }

    /// <summary>Load a backend row scoped to the profile.</summary>
    public async Task<CaProfileBackendEntity> GetBackendAsync(
        Guid profileId,
        Guid backendId,
        CancellationToken ct = default)
    {
        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Unlike ListBackendsAsync, this does not check that the parent profile is still live, so
        // a backend of a soft-deleted profile can still be loaded by its id.
        var row = await db.CaProfileBackends
            .AsNoTracking()
            .FirstOrDefaultAsync(b => b.Id == backendId && b.IdCaProfile == profileId, ct)
            .ConfigureAwait(false);

        return row ?? throw new InvalidOperationException("CA profile backend was not found.");
    }

    /// <summary>Add a system CA backend.</summary>
    public async Task<CaProfileBackendEntity> AddBackendAsync(
        Guid profileId,
        string systemCaKind,
        int priority,
        Guid? idCredentialSecret,
        CancellationToken ct = default)
    {
        // The kind is resolved before any context is opened, and the definition's Kind is what
        // gets stored, not the caller's string.
        SystemCaDefinition definition = SystemCaCatalog.GetRequired(systemCaKind);

        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        await EnsureProfileExistsAsync(db, profileId, ct).ConfigureAwait(false);

        // Priority is stored as given; nothing here stops two backends of one profile from sharing
        // a value. ListBackendsAsync sorts by it ascending.
        var entity = new CaProfileBackendEntity
        {
            Id = Guid.NewGuid(),
            IdCaProfile = profileId,
            Priority = priority,
            SystemCaKind = definition.Kind,
            IdCredentialSecret = idCredentialSecret,
        };
        db.CaProfileBackends.Add(entity);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return entity;
    }

    /// <summary>Update an existing backend row.</summary>
    public async Task<CaProfileBackendEntity> UpdateBackendAsync(
        Guid profileId,
        Guid backendId,
        string? systemCaKind,
        int? priority,
        Guid? idCredentialSecret,
        bool clearCredentialSecret,
        CancellationToken ct = default)
    {
        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var entity = await db.CaProfileBackends
            .FirstOrDefaultAsync(b => b.Id == backendId && b.IdCaProfile == profileId, ct)
            .ConfigureAwait(false);

        if (entity is null)
        {
            throw new InvalidOperationException("CA profile backend was not found.");
        }

        // A null argument means the field is left unchanged; a non-null kind goes through the
        // catalogue as in AddBackendAsync.
        if (systemCaKind is not null)
        {
            entity.SystemCaKind = SystemCaCatalog.GetRequired(systemCaKind).Kind;
        }

        if (priority.HasValue)
        {
            entity.Priority = priority.Value;
        }

        // Null cannot clear the credential because null means unchanged, so clearCredentialSecret
        // does that and wins over any id passed with it. Example: id X with clear true leaves
        // IdCredentialSecret null.
        if (clearCredentialSecret)
        {
            entity.IdCredentialSecret = null;
        }
        else if (idCredentialSecret.HasValue)
        {
            entity.IdCredentialSecret = idCredentialSecret;
        }

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return entity;
    }

    /// <summary>Remove a backend row.</summary>
    public async Task DeleteBackendAsync(Guid profileId, Guid backendId, CancellationToken ct = default)
    {
        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var entity = await db.CaProfileBackends
            .FirstOrDefaultAsync(b => b.Id == backendId && b.IdCaProfile == profileId, ct)
            .ConfigureAwait(false);

        if (entity is null)
        {
            throw new InvalidOperationException("CA profile backend was not found.");
        }

        // A backend that is already soft-deleted is reported the same way as a missing one, so a
        // second delete of the same backend fails.
        if (entity.DeletedAt.HasValue)
        {
            throw new InvalidOperationException("CA profile backend was not found.");
        }

        // Backends are soft-deleted like profiles: the row stays with a timestamp.
        entity.DeletedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared guard that throws when the profile id is unknown or soft-deleted; it runs on the
    /// caller's context, so the check and the later write share one context.
    /// </summary>
    private static async Task EnsureProfileExistsAsync(
        AlreLioDbContext db,
        Guid profileId,
        CancellationToken ct)
    {
        bool exists = await db.CaProfiles.AnyAsync(p => p.Id == profileId && p.DeletedAt == null, ct)
            .ConfigureAwait(false);

        if (!exists)
        {
            throw new InvalidOperationException("CA profile was not found.");
        }
    }
}
