/*
 * Exceptions for DNS sync apply failures: one for a snapshot that is out of date, one carrying a
 * code.
 */
namespace AlreLio.DNS.Sync;

public sealed class SnapshotStaleException : Exception
{
    public SnapshotStaleException() : base("DNS sync snapshot does not match the domain desired-state revision; run GET sync/diff again.")
    {
    }
}

public sealed class DNSSyncApplyValidationException(string code, string message) : Exception(message)
{
    /// <summary>
    /// The failure classifier reads this code to build its "Validation:{Code}" label.
    /// </summary>
    public string Code { get; } = code;
}
