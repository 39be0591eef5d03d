namespace AlreLio.Atlas.Ripe;

/// <summary>
/// Options for reading the latest samples of a measurement; null options mean the defaults.
/// </summary>
public sealed class RipeAtlasLatestSamplesOptions
{
    /// <summary>
    /// When true, samples missing location or country are filled from the probe records.
    /// </summary>
    public bool EnrichMissingProbeDetails { get; init; } = true;
}
