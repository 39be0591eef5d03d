/*
 * Lists, creates and soft-deletes subnet rows, each tied to a POP id and holding a prefix string,
 * and returns them as AtlasSubnetResponse. Every method opens its own context from the factory.
 * Create and list share Map for the response shape. Missing ids raise KeyNotFoundException, and a
 * blank prefix raises ArgumentException.
 */
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <summary>
/// CRUD operations for <see cref="AtlasSubnetEntity"/> rows.
/// </summary>
public sealed class AtlasSubnetMutationService : IAtlasSubnetMutationService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;

    /// <summary>
    /// Creates a mutation service for subnet persistence.
    /// </summary>
    /// <param name="dbFactory">EF Core context factory.</param>
    public AtlasSubnetMutationService(IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AtlasSubnetResponse>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Rows are sorted by the Prefix text in the database, not by address value. Map is the
        // final projection, so EF Core runs it on each fetched row.
        return await db.AtlasSubnets.AsNoTracking()
            .OrderBy(x => x.Prefix)
            .Select(x => Map(x))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<AtlasSubnetResponse> AddAsync(CreateAtlasSubnetRequest request, CancellationToken cancellationToken = default)
    {
        // The prefix is only checked for being non-blank and then trimmed; its format is not
        // validated here.
        if (string.IsNullOrWhiteSpace(request.Prefix))
        {
            throw new ArgumentException("Prefix is required.", nameof(request));
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The POP id is copied as given and is not looked up before saving.
        var row = new AtlasSubnetEntity
        {
            Id = Guid.NewGuid(),
            IdAtlasPop = request.IdAtlasPop,
            Prefix = request.Prefix.Trim(),
            CreatedAtUtc = DateTime.UtcNow
        };
        db.AtlasSubnets.Add(row);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Map(row);
    }

    /// <inheritdoc />
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await db.AtlasSubnets.FirstOrDefaultAsync(x => x.Id == id, cancellationToken).ConfigureAwait(false)
                  ?? throw new KeyNotFoundException("Subnet not found.");
        // Soft delete: the row stays and only DeletedAt is set on the tracked entity.
        row.DeletedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private static AtlasSubnetResponse Map(AtlasSubnetEntity x)
    {
        return new AtlasSubnetResponse { Id = x.Id, IdAtlasPop = x.IdAtlasPop, Prefix = x.Prefix };
    }
}
