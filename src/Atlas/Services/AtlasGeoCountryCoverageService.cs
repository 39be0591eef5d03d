/*
 * Finds which catalog countries lack an active geo reference target that has both an IPv4 address
 * and a hostname, and counts the rest as covered. CountCoveredCountriesAsync derives its number
 * from ListUncoveredCountriesAsync, so both share one definition of coverage. Codes in
 * DocumentedExceptions are never reported as uncovered.
 */
using AlreLio.Atlas.Seed;
using AlreLio.Data;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <inheritdoc />
public sealed class AtlasGeoCountryCoverageService : IAtlasGeoCountryCoverageService
{
    /// <remarks>Documented registry exceptions (for example Vatican City).</remarks>
    private static readonly HashSet<string> DocumentedExceptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "VA"
    };

    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;

    /// <summary>
    /// Creates a coverage service.
    /// </summary>
    /// <param name="dbFactory">EF Core context factory.</param>
    public AtlasGeoCountryCoverageService(IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <inheritdoc />
    public async Task<int> CountCoveredCountriesAsync(CancellationToken cancellationToken = default)
    {
        var uncovered = await ListUncoveredCountriesAsync(cancellationToken).ConfigureAwait(false);
        // The count is the catalog size minus the uncovered codes, so covered codes outside the
        // catalog add nothing and excepted codes count as covered: 10 catalog codes with 3
        // uncovered gives 7, even if one of those 7 is an excepted code with no target.
        return AtlasIsoCountryCatalog.All.Count - uncovered.Count;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> ListUncoveredCountriesAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // A target counts only when it is active and its IPv4, hostname and country code are all
        // set; Distinct keeps one entry per stored code string.
        var coveredCodes = await db.AtlasGeoReferenceTargets.AsNoTracking()
            .Where(x => x.IsActive && x.Ipv4 != null && x.Hostname != null && x.CountryCode != null)
            .Select(x => x.CountryCode!)
            .Distinct()
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // The set ignores case, so stored codes that differ from catalog codes only in letter case
        // still match; the ordinal sort gives callers a stable order.
        var coveredSet = new HashSet<string>(coveredCodes, StringComparer.OrdinalIgnoreCase);
        return AtlasIsoCountryCatalog.All
            .Select(x => x.CountryCode)
            .Where(cc => !coveredSet.Contains(cc) && !DocumentedExceptions.Contains(cc))
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToList();
    }
}
