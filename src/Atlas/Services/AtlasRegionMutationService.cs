/*
 * Lists, creates, renames and soft-deletes Atlas regions. Each call opens its own short-lived
 * database context from the factory, so no tracked entities are shared between calls. Update and
 * delete look the row up by id and throw KeyNotFoundException when it is absent. Every result is
 * mapped to a response that carries only id, name and code.
 */
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

public sealed class AtlasRegionMutationService(IDbContextFactory<AlreLioDbContext> dbFactory) : IAtlasRegionMutationService
{
    /// <inheritdoc />
    public async Task<IReadOnlyList<AtlasRegionResponse>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Reads without change tracking and sorts alphabetically by name.
        return await db.AtlasRegions
            .AsNoTracking()
            .OrderBy(x => x.Name)
            .Select(x => Map(x))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<AtlasRegionResponse> AddAsync(CreateAtlasRegionRequest request, CancellationToken cancellationToken = default)
    {
        // A whitespace-only name is rejected before any database context is opened.
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new ArgumentException("Name is required.", nameof(request));
        }

        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The id is generated here rather than by the database, so the mapped response already has
        // it. A null code stays null.
        var row = new AtlasRegionEntity
        {
            Id = Guid.NewGuid(),
            Name = request.Name.Trim(),
            Code = request.Code?.Trim(),
            CreatedAtUtc = DateTime.UtcNow
        };

        db.AtlasRegions.Add(row);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Map(row);
    }

    /// <inheritdoc />
    public async Task<AtlasRegionResponse> UpdateAsync(Guid id, UpdateAtlasRegionRequest request, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await db.AtlasRegions.FirstOrDefaultAsync(x => x.Id == id, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("Region not found.");

        // A null field means "leave unchanged". A non-null value is trimmed and stored, so a code
        // of "  " becomes an empty string rather than being cleared.
        if (request.Name is not null)
        {
            row.Name = request.Name.Trim();
        }

        if (request.Code is not null)
        {
            row.Code = request.Code.Trim();
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Map(row);
    }

    /// <inheritdoc />
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await db.AtlasRegions.FirstOrDefaultAsync(x => x.Id == id, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("Region not found.");

        // This is a soft delete: the row stays and only DeletedAt is stamped. Deleting the same id
        // twice just overwrites the timestamp.
        row.DeletedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private static AtlasRegionResponse Map(AtlasRegionEntity x) =>
        new()
        {
            Id = x.Id,
            Name = x.Name,
            Code = x.Code
        };
}
