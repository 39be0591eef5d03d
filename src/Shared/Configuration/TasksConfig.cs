/*
 * Holds the task settings and rejects an event retention value that is missing or not positive.
 */
namespace AlreLio.Shared.Configuration;

public sealed class TasksConfig
{
    public int EventRetentionDays { get; set; }

    public void RequireForHost()
    {
        // The default of 0 means an unset value fails, and so does -1.
        if (EventRetentionDays <= 0)
            throw new InvalidOperationException(
                "<Tasks> EventRetentionDays is required and must be a positive integer. Add e.g. \"EventRetentionDays 30\" under <Tasks> in alrelio.conf.");
    }
}
