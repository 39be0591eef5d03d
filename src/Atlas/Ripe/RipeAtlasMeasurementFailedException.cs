/*
 * Signals that a RIPE Atlas request or measurement failed, carrying an operator-readable message
 * and optionally its cause.
 */
namespace AlreLio.Atlas.Ripe;

public class RipeAtlasMeasurementFailedException : Exception
{
    public RipeAtlasMeasurementFailedException(string message)
        : base(message)
    {
    }

    public RipeAtlasMeasurementFailedException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
