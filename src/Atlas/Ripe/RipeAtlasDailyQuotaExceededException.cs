namespace AlreLio.Atlas.Ripe;

/// <summary>
/// RIPE Atlas account-level daily measurement quota is exhausted (not a transient target/network error).
/// </summary>
public sealed class RipeAtlasDailyQuotaExceededException : RipeAtlasMeasurementFailedException
{
    public const string OperatorMessage =
        "RIPE Atlas daily measurement quota was reached. Try again after the daily limit resets.";

    public RipeAtlasDailyQuotaExceededException(string message)
        : base(message)
    {
    }
}
