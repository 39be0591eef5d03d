/*
 * Builds unstarted, named, below-normal-priority foreground threads, which keep the process alive
 * until their body returns.
 */
namespace AlreLio.Shared.Hosting;

public static class WorkerThreadFactory
{
    public static ThreadPriority Priority => ThreadPriority.BelowNormal;

    public static Thread Create(Action body, string name)
    {
        return new Thread(() => body())
        {
            IsBackground = false,
            Name = name,
            Priority = Priority
        };
    }
}
