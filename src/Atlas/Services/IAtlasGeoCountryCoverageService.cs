namespace AlreLio.Atlas.Services;

public interface IAtlasGeoCountryCoverageService
{
    Task<int> CountCoveredCountriesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Country codes with no geo reference target yet.
    /// </summary>
    Task<IReadOnlyList<string>> ListUncoveredCountriesAsync(CancellationToken cancellationToken = default);
}
