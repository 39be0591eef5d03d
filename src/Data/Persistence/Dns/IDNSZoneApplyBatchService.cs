namespace AlreLio.Data.Persistence.Dns;

/// <summary>Processes queued <c>DNSZoneApplyRequested</c> tasks (batch delete + ACL + per-file reload).</summary>
public interface IDNSZoneApplyBatchService
{
    /// <summary>
    /// Handles the batch delete, ACL step and per-file reload for queued apply tasks.
    /// </summary>
    System.Threading.Tasks.Task ProcessPendingBatchAsync(System.Threading.CancellationToken ct = default);

    /// <inheritdoc cref="ProcessPendingBatchAsync"/>
    void ProcessPendingBatch(System.Threading.CancellationToken ct = default);
}
