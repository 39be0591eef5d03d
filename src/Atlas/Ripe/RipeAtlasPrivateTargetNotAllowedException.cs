namespace AlreLio.Atlas.Ripe;

/// <summary>
/// Thrown when a public Atlas API call is attempted for a private or non-routable IPv4 target.
/// </summary>
public sealed class RipeAtlasPrivateTargetNotAllowedException : RipeAtlasMeasurementFailedException
{
    /// <summary>
    /// Public constant so callers can show the same operator text without constructing the
    /// exception.
    /// </summary>
    public const string OperatorMessage =
        "RIPE Atlas measurements cannot target private or non-routable IPv4 addresses.";

    public RipeAtlasPrivateTargetNotAllowedException()
        : base(OperatorMessage)
    {
    }
}
