namespace AlreLio.Atlas.Ripe;

/// <summary>Latest ping sample attributed to an Atlas probe from Measurement Results.</summary>
public sealed class RipeAtlasProbePingSample
{
    /// <summary>
    /// This is the only required member. Location and host fields stay null when the result gives
    /// no probe metadata.
    /// </summary>
    public required int ProbeId { get; init; }

    public double? Latitude { get; init; }

    public double? Longitude { get; init; }

    public string? CountryCode { get; init; }

    public string? Hostname { get; init; }

    public string? Ipv4 { get; init; }

    public string? City { get; init; }

    /// <summary>
    /// This is null when no reply time was measured. Check Success rather than inferring failure
    /// from a null RTT.
    /// </summary>
    public double? RttMs { get; init; }

    public bool Success { get; init; }
}
