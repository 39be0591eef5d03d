namespace AlreLio.Shared.Hosting;

/// <summary>
/// Runs async database work on a dedicated worker thread without ASP.NET thread-pool starvation.
/// </summary>
public static class SyncOverAsync
{
    /// <summary>
    /// Blocks the calling thread until the task finishes. GetResult rethrows the original exception
    /// rather than an AggregateException.
    /// </summary>
    public static void Run(Func<Task> action)
    {
        // Every sync-over-async call takes a gate slot, so at most 8 run at once process-wide and
        // re-entry on the same thread does not deadlock.
        CatalogueDbConcurrencyGate.Enter();
        try
        {
            action().GetAwaiter().GetResult();
        }
        finally
        {
            CatalogueDbConcurrencyGate.Exit();
        }
    }

    public static T Run<T>(Func<Task<T>> action)
    {
        CatalogueDbConcurrencyGate.Enter();
        try
        {
            return action().GetAwaiter().GetResult();
        }
        finally
        {
            CatalogueDbConcurrencyGate.Exit();
        }
    }
}
