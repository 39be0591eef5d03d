namespace AlreLio.Shared.Hosting;

/// <summary>
/// Limits concurrent catalogue database operations across background workers and request handlers.
/// </summary>
public static class CatalogueDbConcurrencyGate
{
    /// <summary>
    /// The same value is used as both the initial and the maximum semaphore count.
    /// </summary>
    public const int DefaultMaxConcurrentWorkerCatalogueOps = 8;

    private static readonly SemaphoreSlim Semaphore = new(
        DefaultMaxConcurrentWorkerCatalogueOps,
        DefaultMaxConcurrentWorkerCatalogueOps);

    // Nested sync-over-async calls on the same thread must not take a second semaphore slot.
    private static readonly ThreadLocal<int> Depth = new(() => 0);

    /// <summary>
    /// Blocks until a slot is free. Only the outermost call on a thread takes a slot; nested calls
    /// just increase the depth.
    /// </summary>
    public static void Enter()
    {
        if (Depth.Value > 0)
        {
            Depth.Value++;
            return;
        }

        Semaphore.Wait();
        Depth.Value = 1;
    }

    /// <summary>
    /// Must be paired with Enter on the same thread, because Depth is per thread. Releasing when
    /// the depth is 0 or 1 means an unmatched Exit still releases a slot.
    /// </summary>
    public static void Exit()
    {
        if (Depth.Value <= 1)
        {
            Depth.Value = 0;
            Semaphore.Release();
            return;
        }

        Depth.Value--;
    }
}
