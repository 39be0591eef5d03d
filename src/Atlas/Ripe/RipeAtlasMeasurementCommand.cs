/*
 * Holds validated, normalised parameters for one IPv4 ping measurement, which the measurement
 * client reads to build its create payload. The main constructor rejects blank strings,
 * non-positive probe or packet counts, null credentials, and targets the routability policy
 * refuses. It then trims text and, for country selection, keeps only recognised country codes. The
 * second constructor derives the requested probe count from the probe list and forwards to the
 * first, leaving public and one-off at their defaults.
 */
namespace AlreLio.Atlas.Ripe;

public sealed class RipeAtlasMeasurementCommand
{
    /// <summary>
    /// Defaults to 25 probes from area "WW", 3 packets per probe, not public, and one-off. Checks
    /// run in this order: target, description, probe count, selection value, routability policy,
    /// credentials, then packets, so the first failing check decides the exception.
    /// </summary>
    public RipeAtlasMeasurementCommand(
        RipeAtlasCredentials credentials,
        string targetIpv4,
        string description,
        int requestedProbeCount = 25,
        RipeAtlasProbeSelectionKind probeSelectionKind = RipeAtlasProbeSelectionKind.Area,
        string probeSelectionValue = "WW",
        bool isPublic = false,
        bool isOneOff = true,
        bool CountrySpread = false,
        bool IncludeHrtData = false,
        bool KeepProbesAfterCompletion = false,
        int packets = 3)
    {
        if (string.IsNullOrWhiteSpace(targetIpv4))
        {
            throw new ArgumentException("Target IPv4 is required.", nameof(targetIpv4));
        }

        if (string.IsNullOrWhiteSpace(description))
        {
            throw new ArgumentException("Description is required.", nameof(description));
        }

        if (requestedProbeCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(requestedProbeCount));
        }

        if (string.IsNullOrWhiteSpace(probeSelectionValue))
        {
            throw new ArgumentException("Probe selection value is required.", nameof(probeSelectionValue));
        }

        // The routability policy sees the untrimmed target; the stored value is trimmed
        // afterwards.
        RipeAtlasTargetIpv4Policy.EnsurePublicRoutable(targetIpv4);

        Credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        TargetIpv4 = targetIpv4.Trim();
        Description = description.Trim();
        RequestedProbeCount = requestedProbeCount;
        ProbeSelectionKind = probeSelectionKind;
        // For Countries the stored value is the rejoined list of recognised codes; other kinds
        // keep the trimmed input.
        ProbeSelectionValue = NormalizeProbeSelectionValue(probeSelectionKind, probeSelectionValue);
        IsPublic = isPublic;
        IsOneOff = isOneOff;
        this.CountrySpread = CountrySpread;
        this.IncludeHrtData = IncludeHrtData;
        this.KeepProbesAfterCompletion = KeepProbesAfterCompletion;
        // IncludeHrtData and KeepProbesAfterCompletion are kept for the callers; the create call
        // has no field for them.
        PacketsPerProbe = packets > 0 ? packets : throw new ArgumentOutOfRangeException(nameof(packets));
    }

    /// <summary>
    /// Form for measuring from the probes listed in probeSelectionValue, one requested probe per
    /// listed id. Geo-diverse selection maps to country spread; address-family fallback and
    /// on-demand scheduling have no field in the create call.
    /// </summary>
    public RipeAtlasMeasurementCommand(
        RipeAtlasCredentials credentials,
        string targetIpv4,
        string description,
        int packetsPerProbe,
        RipeAtlasProbeSelectionKind probeSelectionKind,
        string probeSelectionValue,
        bool allowAddressFamilyFallback,
        bool geoDiverseProbeSelection,
        bool onDemandScheduling)
        : this(
            credentials,
            targetIpv4,
            description,
            probeSelectionValue?.Split(',', StringSplitOptions.RemoveEmptyEntries).Length ?? 0,
            probeSelectionKind,
            probeSelectionValue!,
            CountrySpread: geoDiverseProbeSelection,
            packets: packetsPerProbe)
    {
    }

    public RipeAtlasCredentials Credentials { get; }
    public string TargetIpv4 { get; }
    public string Description { get; }
    /// <summary>
    /// Always positive. The probe-list constructor counts non-empty comma entries:
    /// "1001,1002,,1003" gives 3, and "1001, ,1002" also gives 3 because whitespace entries are
    /// kept. A null or empty list gives 0, which throws for requestedProbeCount before the
    /// selection value is checked.
    /// </summary>
    public int RequestedProbeCount { get; }
    public RipeAtlasProbeSelectionKind ProbeSelectionKind { get; }
    public string ProbeSelectionValue { get; }
    public bool IsPublic { get; }
    public bool IsOneOff { get; }
    /// <summary>
    /// Takes effect in the payload only together with Countries selection.
    /// </summary>
    public bool CountrySpread { get; }
    public bool IncludeHrtData { get; }
    public bool KeepProbesAfterCompletion { get; }
    /// <summary>
    /// Always greater than zero and sent as the packet count per probe.
    /// </summary>
    public int PacketsPerProbe { get; }

    /// <summary>
    /// Trims the value and, for country selection only, filters it through the country code policy,
    /// joining the recognised codes with commas and no spaces.
    /// </summary>
    private static string NormalizeProbeSelectionValue(
        RipeAtlasProbeSelectionKind probeSelectionKind,
        string probeSelectionValue)
    {
        var trimmed = probeSelectionValue.Trim();
        if (probeSelectionKind != RipeAtlasProbeSelectionKind.Countries)
        {
            return trimmed;
        }

        var codes = RipeAtlasCountryCodePolicy.ListRecognisedFromCsv(trimmed);
        // A list with no recognised codes, such as one whose entries are all unknown, throws
        // instead of sending an empty selection.
        if (codes.Count == 0)
        {
            throw new ArgumentException(
                "At least one recognised ISO country code is required for country probe selection.",
                nameof(probeSelectionValue));
        }

        return string.Join(',', codes);
    }
}
