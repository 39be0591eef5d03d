namespace AlreLio.Kmc;

/// <summary>
/// Structured audit entry for KMC encrypt/decrypt (never includes plaintext or keys).
/// </summary>
public readonly struct KmcAuditEntry
{
    /// <summary>
    /// Every property is required, so an entry cannot be built with any field left unset.
    /// </summary>
    public required DateTimeOffset TimestampUtc { get; init; }
    public required string RequestingService { get; init; }
    public required string TenantId { get; init; }
    public required string Operation { get; init; }
    public required string TargetObject { get; init; }
    public required string AuthorizationResult { get; init; }
    public required string CorrelationId { get; init; }
}

/// <summary>Destination for KMC security appendices (e.g. stderr NDJSON).</summary>
public interface IKmcAuditSink
{
    /// <summary>
    /// Passed by readonly reference to avoid copying the seven-field struct on each write.
    /// </summary>
    void Write(in KmcAuditEntry entry);
}
