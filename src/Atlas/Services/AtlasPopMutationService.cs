/*
 * Lists, reads, creates, edits and soft-deletes POP rows, and returns each as an AtlasPopResponse
 * that carries declared, estimated and effective coordinates. Every method opens its own
 * short-lived context from the factory, so no tracked state is shared between calls. Reads use
 * no-tracking queries, while UpdateAsync and DeleteAsync load tracked rows so that
 * SaveChangesAsync writes their edits. Missing ids raise KeyNotFoundException, and invalid input
 * raises ArgumentException before any database work.
 */
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <summary>
/// CRUD operations for <see cref="AtlasPopEntity"/> rows.
/// </summary>
public sealed class AtlasPopMutationService : IAtlasPopMutationService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;

    /// <summary>
    /// Creates a mutation service for POP persistence.
    /// </summary>
    /// <param name="dbFactory">EF Core context factory.</param>
    public AtlasPopMutationService(IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AtlasPopResponse>> ListAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The effective pair is computed inside the query: declared coordinates win only when both
        // are set, else estimated ones when both are set, else null. With declared latitude set,
        // declared longitude null and both estimates set, the estimated pair is returned, so
        // latitude and longitude always come from the same source.
        return await db.AtlasPops.AsNoTracking()
            .OrderBy(x => x.Name)
            .Select(x => new AtlasPopResponse
            {
                Id = x.Id,
                IdAtlasRegion = x.IdAtlasRegion,
                Name = x.Name,
                City = x.City,
                CountryCode = x.CountryCode,
                PopConfidenceKind = x.PopConfidenceKind,
                GeoTriangulationStatusKind = x.GeoTriangulationStatusKind,
                DeclaredLatitude = x.DeclaredLatitude,
                DeclaredLongitude = x.DeclaredLongitude,
                EstimatedLatitude = x.EstimatedLatitude,
                EstimatedLongitude = x.EstimatedLongitude,
                EffectiveLatitude = x.DeclaredLatitude != null && x.DeclaredLongitude != null ? x.DeclaredLatitude
                    : x.EstimatedLatitude != null && x.EstimatedLongitude != null ? x.EstimatedLatitude : null,
                EffectiveLongitude = x.DeclaredLatitude != null && x.DeclaredLongitude != null ? x.DeclaredLongitude
                    : x.EstimatedLatitude != null && x.EstimatedLongitude != null ? x.EstimatedLongitude : null
            })
            .ToListAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<AtlasPopResponse> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // No-tracking load because the row is only mapped and never saved.
        var row = await db.AtlasPops.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken).ConfigureAwait(false)
                  ?? throw new KeyNotFoundException("POP not found.");
        return Map(row);
    }

    /// <inheritdoc />
    public async Task<AtlasPopResponse> AddAsync(CreateAtlasPopRequest request, CancellationToken cancellationToken = default)
    {
        // Whitespace-only names are rejected here, before a context is opened.
        if (string.IsNullOrWhiteSpace(request.Name))
        {
            throw new ArgumentException("Name is required.", nameof(request));
        }

        // Coordinates must come as a pair: latitude 10 with no longitude throws, and both empty is
        // allowed and leads to Pending status below.
        if (request.DeclaredLatitude.HasValue != request.DeclaredLongitude.HasValue)
        {
            throw new ArgumentException("Provide both latitude and longitude, or leave both empty.");
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // A POP created with declared coordinates starts as Complete, otherwise Pending;
        // confidence always starts Unknown.
        var row = new AtlasPopEntity
        {
            Id = Guid.NewGuid(),
            Name = request.Name.Trim(),
            IdAtlasRegion = request.IdAtlasRegion,
            City = request.City?.Trim(),
            CountryCode = request.CountryCode?.Trim(),
            DeclaredLatitude = request.DeclaredLatitude,
            DeclaredLongitude = request.DeclaredLongitude,
            GeoTriangulationStatusKind = request.DeclaredLatitude != null && request.DeclaredLongitude != null
                ? AtlasGeoTriangulationStatusKind.Complete
                : AtlasGeoTriangulationStatusKind.Pending,
            PopConfidenceKind = AtlasPopConfidenceKind.Unknown,
            CreatedAtUtc = DateTime.UtcNow
        };
        db.AtlasPops.Add(row);
        // The response is mapped from the in-memory row just saved, so it reflects the generated
        // Id and trimmed text.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Map(row);
    }

    /// <inheritdoc />
    public async Task<AtlasPopResponse> UpdateAsync(Guid id, UpdateAtlasPopRequest request, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Tracked load, so the property changes below are detected and written by
        // SaveChangesAsync.
        var row = await db.AtlasPops.FirstOrDefaultAsync(x => x.Id == id, cancellationToken).ConfigureAwait(false)
                  ?? throw new KeyNotFoundException("POP not found.");

        // A null request field means leave unchanged, so none of these fields can be cleared
        // through this method. A non-null name is still trimmed and must not be blank. Confidence
        // and triangulation status keep their stored values.
        if (request.Name != null)
        {
            if (string.IsNullOrWhiteSpace(request.Name))
            {
                throw new ArgumentException("Name is required.", nameof(request));
            }

            row.Name = request.Name.Trim();
        }

        if (request.IdAtlasRegion.HasValue)
        {
            row.IdAtlasRegion = request.IdAtlasRegion;
        }

        if (request.City != null)
        {
            row.City = request.City.Trim();
        }

        if (request.CountryCode != null)
        {
            row.CountryCode = request.CountryCode.Trim();
        }

        // Latitude and longitude are applied independently, unlike AddAsync, so a request carrying
        // only one of them changes just that one.
        if (request.DeclaredLatitude.HasValue)
        {
            row.DeclaredLatitude = request.DeclaredLatitude;
        }

        if (request.DeclaredLongitude.HasValue)
        {
            row.DeclaredLongitude = request.DeclaredLongitude;
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Map(row);
    }

    /// <inheritdoc />
    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await db.AtlasPops.FirstOrDefaultAsync(x => x.Id == id, cancellationToken).ConfigureAwait(false)
                  ?? throw new KeyNotFoundException("POP not found.");
        // The row is kept and only stamped with a deletion time.
        row.DeletedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private static AtlasPopResponse Map(AtlasPopEntity x)
    {
        // Single-row results take their effective coordinates from
        // AtlasPopGeoCoordinates.Effective, whereas ListAsync computes them in its query
        // expression.
        var (lat, lon) = AtlasPopGeoCoordinates.Effective(x);
        return new AtlasPopResponse
        {
            Id = x.Id,
            IdAtlasRegion = x.IdAtlasRegion,
            Name = x.Name,
            City = x.City,
            CountryCode = x.CountryCode,
            PopConfidenceKind = x.PopConfidenceKind,
            GeoTriangulationStatusKind = x.GeoTriangulationStatusKind,
            DeclaredLatitude = x.DeclaredLatitude,
            DeclaredLongitude = x.DeclaredLongitude,
            EstimatedLatitude = x.EstimatedLatitude,
            EstimatedLongitude = x.EstimatedLongitude,
            EffectiveLatitude = lat,
            EffectiveLongitude = lon
        };
    }
}
