namespace AlreLio.DNS.Push;

/// <summary>
/// Pushes one approved record mutation (plus optional predecessor TTL removal) to an upstream TSIG DNS master.
/// Implementations must stay free of PostgreSQL access and secret logging.
/// </summary>
public interface IDNSRecordPushApplier
{
    /// <summary>
    /// Transmits an RFC 2136 dynamic-update sequence for the configured transport and TSIG selector.
    /// Timeouts must surface as non-OK results, never silent success.
    /// </summary>
    Task<DNSRecordPushResult> ApplyAsync(DNSZonePushOperationContext context, CancellationToken cancellationToken);
}
