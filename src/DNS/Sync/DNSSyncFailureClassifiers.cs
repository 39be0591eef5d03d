/*
 * Maps an exception to a short failure label: stale snapshot, validation plus its code, or
 * internal.
 */
namespace AlreLio.DNS.Sync;

internal static class DNSSyncFailureClassifiers
{
    public static string Classify(Exception ex)
    {
        // Any other exception type falls through to "Internal".
        return ex switch
        {
            SnapshotStaleException => "SnapshotStale",
            DNSSyncApplyValidationException v => $"Validation:{v.Code}",
            _ => "Internal"
        };
    }
}
