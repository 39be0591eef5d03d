namespace AlreLio.Hosting;

/// <summary>
/// One instance for the host: the start sets the phases and calls MarkReady once the workers run.
/// </summary>
public sealed class StartupReadiness : IStartupReadiness
{
    private readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile int _phase = (int)StartupReadinessPhase.Starting;

    public bool IsReady => _ready.Task.IsCompleted;

    public StartupReadinessPhase Phase => (StartupReadinessPhase)_phase;

    public Task WaitUntilReadyAsync(CancellationToken cancellationToken = default) =>
        _ready.Task.WaitAsync(cancellationToken);

    public void SetPhase(StartupReadinessPhase phase) => _phase = (int)phase;

    public void MarkReady()
    {
        _phase = (int)StartupReadinessPhase.Ready;
        _ready.TrySetResult();
    }
}
