namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>Shared revoke + reissue constants for operator rekey and replace-only renew actions.</summary>
public static class CertificateRekeyConstants
{
    /// <summary>
    /// Used when an operator rekey supplies no reason of its own.
    /// </summary>
    public const string DefaultRevocationReason = "key_compromise";
    /// <summary>
    /// How long the old certificate stays valid after its replacement is issued, so clients have
    /// time to switch.
    /// </summary>
    public static readonly TimeSpan RekeyRevokeGracePeriod = TimeSpan.FromHours(1);
    /// <summary>
    /// Upper bound on revoke retries for one certificate before the task stops retrying.
    /// </summary>
    public const int MaxRevokeAttempts = 10;
}

/// <summary>
/// Starts revoke + reissue as one durable operation: revoke on the client, then a new CSR issuance keyed to the same client.
/// </summary>
public sealed record StartCertificateRekeyResult(
    Guid CertificateId,
    Guid TaskId,
    string OperationalStatusKind);

/// <summary>
/// Also handles issuance completion, because a rekey or renewal only advances once its new
/// certificate is issued.
/// </summary>
public interface ICertificateRekeyService : ICertificateIssuanceCompletionHandler
{
    /// <summary>
    /// Rekey revokes first and then reissues, while renew succession issues first and revokes
    /// later.
    /// </summary>
    Task<StartCertificateRekeyResult> StartRekeyAsync(
        Guid certificateId,
        string revocationReason,
        string requestedBy,
        string correlationId,
        CancellationToken ct = default);

    /// <summary>Replace-only renewal: queue a new issue immediately, then revoke the old certificate after a grace period.</summary>
    Task<StartCertificateRekeyResult> StartRenewSuccessionAsync(
        Guid certificateId,
        string requestedBy,
        string correlationId,
        CancellationToken ct = default);

    /// <summary>Successful management issuance tied to a rekey workflow; queues deferred revoke when needed.</summary>
    Task OnCertificateIssuedAsync(
        Guid certificateId,
        Guid requestId,
        CancellationToken ct = default);

    /// <summary>Pick up pending rekey and renew-succession tasks (startup reconcile and drain safety net).</summary>
    Task<bool> TryExecuteNextPendingRekeyTaskAsync(CancellationToken ct = default);

    /// <summary>Synchronous bridge for background workers. Prefer <see cref="TryExecuteNextPendingRekeyTaskAsync"/> in async code.</summary>
    public bool TryExecuteNextPendingRekeyTask(CancellationToken ct = default) =>
        Hosting.SyncOverAsync.Run(() => TryExecuteNextPendingRekeyTaskAsync(ct));
}

/// <summary>
/// Starts server-side revoke for a certificate lineage (and invalidates work on prior revoke rows for that lineage).
/// </summary>
public sealed record StartCertificateRevokeResult(
    Guid CertificateId,
    Guid TaskId,
    string OperationalStatusKind);
