namespace AlreLio.Hosting;

/// <summary>
/// Signals when background hosted services have finished starting so the HTTP surface
/// can answer readiness probes and gate management APIs.
/// </summary>
public interface IStartupReadiness
{
    bool IsReady { get; }

    StartupReadinessPhase Phase { get; }

    /// <summary>Block until startup completes. Prefer the async overload in request paths.</summary>
    void WaitUntilReady(CancellationToken cancellationToken = default) =>
        AlreLio.Shared.Hosting.SyncOverAsync.Run(() => WaitUntilReadyAsync(cancellationToken));

    Task WaitUntilReadyAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Phase is reported in the 503 body through its ToString name, so renaming enum members
    /// changes client-visible text.
    /// </summary>
    void SetPhase(StartupReadinessPhase phase);

    void MarkReady();
}
