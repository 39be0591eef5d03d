namespace AlreLio.Atlas.Ripe;

/// <summary>How probes are chosen for a RIPE Atlas measurement.</summary>
public enum RipeAtlasProbeSelectionKind
{
    /// <summary>
    /// Explicit values keep the numbers stable if members are reordered or stored.
    /// </summary>
    Area = 0,

    Countries = 1,

    Probes = 2,

    /// <summary>Names the Atlas callers use for the same selections.</summary>
    CountryCodes = Countries,

    ProbeIds = Probes,

    RequestedProbeIds = Probes,
}

/// <summary>Lists online probes from the RIPE Atlas public catalogue.</summary>
public interface IRipeAtlasProbeCatalogClient
{
    /// <summary>
    /// maxCount must be positive. A null or empty countryFilter means no filtering, and probes
    /// without a country code never match a non-empty filter.
    /// </summary>
    Task<IReadOnlyList<RipeAtlasProbeRecord>> ListConnectedProbesAsync(
        RipeAtlasCredentials credentials,
        IReadOnlySet<string> countryFilter,
        int maxCount,
        CancellationToken cancellationToken = default);

    /// <summary>Loads every connected probe that matches the country filter (no count cap).</summary>
    Task<IReadOnlyList<RipeAtlasProbeRecord>> ListAllConnectedProbesAsync(
        RipeAtlasCredentials credentials,
        IReadOnlySet<string> countryFilter,
        CancellationToken cancellationToken = default);
}
